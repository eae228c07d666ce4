/*
 * Reads, or replaces as a whole, the stored array of unfinished fulfillments.
 */
namespace PuppetAtelier
{
	public interface IWindowsTipJournal
	{
		WindowsTipFulfillment[] Read();
		void Write(WindowsTipFulfillment[] entries);
	}
}
