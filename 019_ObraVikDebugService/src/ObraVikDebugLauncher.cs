/*
 * Supplies the project system with debug launch settings for the ObraVik debugger. When a launch
 * is requested, the launcher reads the project's full path and its Platform configuration
 * dimension. It asks DebugServiceHelper for an engine GUID, a port supplier GUID and an engine
 * options string, and wraps these in a single settings object. That object requests a custom
 * launch, so the chosen engine receives the options string, while the process-related settings are
 * fixed empty or zero values.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.ProjectSystem.Debuggers;
using Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders;
using Microsoft.VisualStudio.ProjectSystem.VS.Debuggers;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System.Threading.Tasks;
using ObraVik.VSPackage;

namespace ObraVikDebugService
{
    [ExportDebugger("ObraVikDebugger")]
    public class ObraVikDebugLauncher : DebugLaunchProviderBase
    {
        /// <summary>
        /// Accepts every launch request; the options are not inspected.
        /// </summary>
        public override async Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions)
        {
            return true;
        }

        public override async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            var projectPath = this.ConfiguredProject.UnconfiguredProject.FullPath;
            // The Platform dimension is read by key, so the active configuration must define it.
            var platform = this.ConfiguredProject.ProjectConfiguration.Dimensions["Platform"];

            // Both GUIDs start empty and are passed by reference for the helper to set; if it
            // leaves them alone, the settings carry Guid.Empty.
            Guid debugEngine = Guid.Empty, port = Guid.Empty;
            var engineOptions = DebugServiceHelper.GetEngineOptionsForProject(projectPath, platform, ref debugEngine, ref port);
            // Exactly one target is returned, and it carries the caller's launch options
            // unchanged.
            return new IDebugLaunchSettings[] { new DebugLaunchSettings(debugEngine, port, engineOptions, launchOptions) };
        }

        /// <summary>
        /// Immutable holder whose only varying values are the engine, port supplier, options string
        /// and launch options given to the constructor.
        /// </summary>
        private class DebugLaunchSettings : IDebugLaunchSettings
        {
            private Guid debugEngineGuid;
            private string engineOptions;
            private Guid portSupplierGuid;
            private DebugLaunchOptions _LaunchOptions;

            public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
            {
                this.debugEngineGuid = debugEngineGuid;
                this.portSupplierGuid = portSupplierGuid;
                this.engineOptions = engineOptions;
                _LaunchOptions = launchOptions;
            }

            public System.Collections.Generic.IList<System.Guid> AdditionalDebugEngines { get { return null; } }
            public string Arguments { get { return ""; } }
            public string CurrentDirectory { get { return ""; } }
            public System.Collections.Generic.IDictionary<string, string> Environment { get { return null; } }
            public string Executable { get { return "unused.exe"; } }
            public System.Guid LaunchDebugEngineGuid { get { return debugEngineGuid; } }
            /// <summary>
            /// A custom launch means the engine identified by LaunchDebugEngineGuid performs the
            /// launch using Options.
            /// </summary>
            public DebugLaunchOperation LaunchOperation { get { return DebugLaunchOperation.Custom; } }
            public DebugLaunchOptions LaunchOptions { get { return _LaunchOptions; } }
            public string Options { get { return engineOptions; } }
            public string PortName { get { return "$default"; } }
            public Guid PortSupplierGuid { get { return portSupplierGuid; } }
            public int ProcessId { get { return 0; } }
            public Guid ProcessLanguageGuid { get { return Guid.Empty; } }
            public string RemoteMachine { get { return null; } }
            public bool SendToOutputWindow { get { return false; } }
            public IntPtr StandardErrorHandle { get { return IntPtr.Zero; } }
            public IntPtr StandardInputHandle { get { return IntPtr.Zero; } }
            public IntPtr StandardOutputHandle { get { return IntPtr.Zero; } }
            public object Unknown { get { return null; } }
            public Microsoft.VisualStudio.Shell.Interop.VsAppPackageLaunchInfo AppPackageLaunchInfo { get { return new Microsoft.VisualStudio.Shell.Interop.VsAppPackageLaunchInfo(); } }
            public Microsoft.VisualStudio.Shell.Interop.IVsHierarchy Project { get { return null; } }
        }
    }
}
