/*
 * A process started without waiting, which tests can kill or await.
 */
namespace ObraVik.AutoTests
{
	public interface IAsyncProcess
	{
		void Kill();
		bool WaitForExit(int timeout);

		int ExitCode { get; }
		bool HasExited { get; }
	}
}
