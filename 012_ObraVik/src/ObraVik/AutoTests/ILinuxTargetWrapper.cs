/*
 * Test access to a Linux target: running commands, optionally with sudo or with collected output
 * and exit code, moving files in either direction, and starting processes asynchronously.
 */
using ObraVik.Builder;
using ObraVik.Backend;
using GalleRio.CppEngine;
using ZalmeZa;

namespace ObraVik.AutoTests
{
	public interface ILinuxTargetWrapper
	{
		bool RunCommand(string cmd, string args, string dir = null, bool sudo = false);
		string[] RunAndGetOutput(out int exitCode, string cmd, string args, string dir = null, bool failOnBadExitCode = true);
		string RetreiveFile(string fileName);
		void UploadFile(string file, string contents);
		IAsyncProcess LaunchProcessAsync(string exe, string dir);
		IAsyncProcess LaunchProcessAsyncEx(string exe, string args, string dir, string env);
	}
}
