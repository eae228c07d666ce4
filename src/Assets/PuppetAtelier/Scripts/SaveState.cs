/*
 * Enumerates save outcomes; Saved is zero and the default.
 */
namespace PuppetAtelier
{
	public enum SaveState
	{
		Saved,
		Unsaved,
		Failed
	}
}
