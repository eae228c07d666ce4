/*
 * Names the app's screens and the gallery's sort orders.
 */
namespace PuppetAtelier
{
	public enum AppScreen
	{
		Menu,
		Selection,
		Atelier,
		Gallery,
		Photo
	}

	public enum GallerySort
	{
		Recent,
		Name,
		Blank
	}
}
