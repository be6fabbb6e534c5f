/*
 * Exports a Visual Studio debug launcher that turns the project's debug settings into a single
 * custom launch request. When a launch starts, the project system first asks whether it can
 * launch, and the answer is always yes. It then gets the targets: the launcher reads the project
 * path and the configuration's Platform value, asks the add-in for the engine options and GUIDs,
 * and wraps them in one settings object. It also declares local copies of two shell interop types,
 * tied to the originals by type identity.
 */
using Microsoft.VisualStudio.ProjectSystem.Debuggers;
using Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders;
using Microsoft.VisualStudio.ProjectSystem.VS.Debuggers;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ObraVik.VSPackage;
using ObraVikDebugService;

namespace ObraVikDebugService
{
    /// <summary>
    /// The name given here is the key the project system uses to pick this launcher.
    /// </summary>
    [ExportDebugger("ObraVikDebugger")]
    public class ObraVikDebugLauncher : DebugLaunchProviderBase
    {
        /// <summary>
        /// Only the engine GUID, port supplier GUID, engine options and launch options come from
        /// the caller; every other property returns a constant.
        /// </summary>
        private class DebugLaunchSettings : IDebugLaunchSettings
        {
            public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
            {
                this.debugEngineGuid = debugEngineGuid;
                this.portSupplierGuid = portSupplierGuid;
                this.engineOptions = engineOptions;
                this._LaunchOptions = launchOptions;
            }

            public IList<Guid> AdditionalDebugEngines { get { return null; } }
            public string Arguments { get { return ""; } }
            public string CurrentDirectory { get { return ""; } }
            public System.Collections.Generic.IDictionary<string, string> Environment { get { return null; } }
            public string Executable { get { return "unused.exe"; } }
            public VsAppPackageLaunchInfo AppPackageLaunchInfo { get { return default(VsAppPackageLaunchInfo); } }
            public IntPtr StandardErrorHandle { get { return IntPtr.Zero; } }
            public IntPtr StandardInputHandle { get { return IntPtr.Zero; } }
            public IntPtr StandardOutputHandle { get { return IntPtr.Zero; } }
            public DebugLaunchOptions LaunchOptions { get { return _LaunchOptions; } }
            public Guid LaunchDebugEngineGuid { get { return debugEngineGuid; } }
            /// <summary>
            /// With a Custom operation the debugger hands Options to the engine named by
            /// LaunchDebugEngineGuid instead of starting a process itself, so the executable,
            /// arguments and handle properties carry no real data.
            /// </summary>
            public DebugLaunchOperation LaunchOperation { get { return DebugLaunchOperation.Custom; } }
            public string Options { get { return engineOptions; } }
            public string PortName { get { return "$default"; } }
            public Guid PortSupplierGuid { get { return portSupplierGuid; } }
            public int ProcessId { get { return 0; } }
            public Guid ProcessLanguageGuid { get { return Guid.Empty; } }
            public string RemoteMachine { get { return null; } }
            public bool SendToOutputWindow { get { return false; } }
            public object Unknown { get { return null; } }
            public IVsHierarchy Project { get { return null; } }

            private Guid debugEngineGuid;
            private string engineOptions;
            private Guid portSupplierGuid;
            private DebugLaunchOptions _LaunchOptions;
        }

        /// <summary>
        /// Every set of launch options is accepted, and the method never awaits, so its task is
        /// already complete when returned.
        /// </summary>
        public async override Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions)
        {
            return true;
        }

        public async override Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            var projectPath = this.ConfiguredProject.UnconfiguredProject.FullPath;
            // Read through dynamic, so a missing property fails only at run time, and the indexer
            // throws if the configuration has no "Platform" dimension; the value is the platform
            // name alone, such as "x64".
            string projectConfiguration = ((dynamic)this.ConfiguredProject).ProjectConfiguration.Dimensions["Platform"];

            // These defaults are always overwritten by the out arguments of the next call.
            Guid debugEngineGuid = default(Guid), portSupplierGuid = default(Guid);
            // The package gives the engine's options for the project (the same launch options a
            // normal launch uses) and fills in the GUIDs of the engine and the port supplier.
            var engineOptions = ObraVikAddIn.GetProjectSettingsXml(projectPath, projectConfiguration, out debugEngineGuid, out portSupplierGuid);
            // One target only, with the caller's launch options passed through unchanged.
            return new IDebugLaunchSettings[] { new ObraVikDebugLauncher.DebugLaunchSettings(debugEngineGuid, portSupplierGuid, engineOptions, launchOptions) };
        }
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    /// <summary>
    /// TypeIdentifier gives this enum the same scope GUID and name as the interop type, so the
    /// runtime treats the two as one type.
    /// </summary>
    [TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsAppPackagePlatform")]
    public enum VsAppPackagePlatform
    {
        APPPLAT_WindowsAppx = 0,
        APPPLAT_WindowsPhoneXAP = 1,
    }

	/// <summary>
	/// Sequential layout with 8-byte packing and BSTR string fields keeps the struct in the native
	/// shape.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsAppPackageLaunchInfo")]
	public struct VsAppPackageLaunchInfo
	{
		[MarshalAs(UnmanagedType.BStr)]
		public string PackageMoniker;
		[MarshalAs(UnmanagedType.BStr)]
		public string AppUserModelID;
		public VsAppPackagePlatform AppPlatform;
	}
}
