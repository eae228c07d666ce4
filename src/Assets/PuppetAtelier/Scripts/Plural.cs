/*
 * Enumerates plural categories in order, from Zero (0) to Other.
 */
namespace PuppetAtelier
{
	public enum Plural
	{
		Zero,
		One,
		Two,
		Few,
		Many,
		Other
	}
}
