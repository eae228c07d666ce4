/*
 * Enumerates distribution channels; None is zero and the default.
 */
namespace PuppetAtelier
{
	public enum ReviewStore
	{
		None,
		Apple,
		Microsoft,
		GooglePlay,
		HuaweiAppGallery,
		SamsungGalaxyStore
	}
}
