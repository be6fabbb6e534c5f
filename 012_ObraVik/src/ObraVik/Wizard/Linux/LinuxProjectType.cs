/*
 * Linux project kinds and their target settings: building on Windows or remotely, build and deploy
 * hosts, the deployment directory, toolchain choice and flags, and whether deployment tests are
 * skipped. Toolchain test results and external build settings carry XmlIgnore, so XML
 * serialization leaves them out.
 */
using System.Xml.Serialization;
using BSPEngine;
using ZalmeZa;
using System.Windows.Forms;
using ZalmeZa.Commands;

namespace ObraVik.Wizard.Linux
{
	public enum LinuxProjectType
	{
		NewApp,
		NewStaticLibrary,
		NewDynamicLibrary,
		ImportExistingProject,
		ImportCMakeProject,
		Python,
		FromTemplate,
		NewUnitTest
	}

	public struct LinuxTargetSettings
	{
		public bool BuildOnWindows;
		[XmlIgnore]
		internal ObraVik.Wizard.Toolchains.ToolchainTestResults ToolchainTestResult;
		public ZalmeZa.Commands.RemoteHostSettings BuildHost;
		public ZalmeZa.Commands.RemoteHostSettings DeployHost;
		public string DeploymentDirectory;
		public string ToolchainAutoselectID;
		public ObraVik.Wizard.Toolchains.ToolchainDefinition Toolchain;
		public BSPEngine.ToolFlags ToolFlags;
		public bool SkipDeploymentTests;
		[XmlIgnore]
		internal cg ExternalBuildSettings;
	}
}
