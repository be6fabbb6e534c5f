/*
 * Remote control surface for automated tests. It reads GDB logs and console output and queries the
 * memory explorer and peripheral registers. It sets up packages, SSH, tool locations and port
 * redirection, opens Linux target wrappers, and checks debug, assembly and header discovery state.
 */
using GalleRio.IntelliSense;

namespace ObraVik.AutoTests
{
	public interface IRemoteControlServer
	{
		void RequestSignalsDialog();

		string[] GetGDBSessionLog();
		string GetProgramConsoleContents();

		string[] LookupMemoryExplorerNode(string path);
		string GetMemoryExplorerStatistics(string memName);
		IPeripheralRegisterController GetPeripheralRegisterWindow();

		void InstallLatestPackageVersions();
		void EnsureSSHConnectionExists(string hostName, string userName, string password);
		void ReloadBSPList();
		void SetXMingLocation(string location);
		void SetCMakeLocation(string location);
		ILinuxTargetWrapper ConnectToRemoteMachine(string hostName, string userName);

		void EnableGDBServerPortRedirection(int oldPort, int newPort);
		bool IsDebugSessionActive();
		bool AndroidStartupDebuggingEnabled { set; }

		string[] VerifyAssemblyIntegrity();
		void StartHeaderDiscoveryBarTesting();
		HeaderDiscoveryState GetHeaderDiscoveryState();
	}
}
