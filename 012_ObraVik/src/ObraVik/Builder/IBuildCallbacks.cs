/*
 * Callback that receives build output one line at a time.
 */
namespace ObraVik.Builder
{
	public interface IBuildCallbacks
	{
		void LineReceived(string line);
	}
}
