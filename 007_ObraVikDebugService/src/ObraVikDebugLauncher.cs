/*
 * Tells Visual Studio's project system how to start debugging this project. QueryDebugTargets
 * reads the configured project's full path and its Platform dimension. It then asks the package's
 * debug service helper for an engine options string plus two GUIDs, and wraps them in a single
 * DebugLaunchSettings. That object holds only those three values and the caller's launch options;
 * every other property returns a fixed value. The debug engine gets its setup through the options
 * string rather than through an executable path or arguments.
 */
using Microsoft.VisualStudio.Project.Utilities.DebuggerProviders;
using Microsoft.VisualStudio.Project.VS.Debuggers;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project.Debuggers;
using System;
using System.Collections.Generic;

namespace ObraVikDebugService
{
    /// <summary>
    /// The export attribute makes this provider discoverable by the project system under the given
    /// debugger name.
    /// </summary>
    [ExportDebugger("ObraVikDebugger")]
    public class ObraVikDebugLauncher: DebugLaunchProviderBase
    {
        /// <summary>
        /// Returns true for every set of options, so no launch is refused at this stage.
        /// </summary>
        public override bool CanLaunch(DebugLaunchOptions launchOptions)
        {
            return true;
        }


        public override IDebugLaunchSettings[] QueryDebugTargets(DebugLaunchOptions launchOptions)
        {
            Guid engineGUID, serviceGUID;
            string extraOptions;
            ObraVik.Utils.DiagnosticsHelper.TraceInformation("QueryDebugTargets={0}", new object[] {this.ToString() });

            string projectPath = ConfiguredProject.UnconfiguredProject.FullPath;
            string projectPlatform = ConfiguredProject.ProjectConfiguration.Dimensions["Platform"];
            // The helper fills both GUIDs through out parameters and returns the engine options
            // string. The second GUID ends up as the port supplier because it is passed in the
            // constructor's portSupplierGuid position.
            extraOptions = ObraVik.VSPackage.DebugServiceHelper.GetEngineOptionsForProject(projectPath, projectPlatform, out engineGUID, out serviceGUID);

            // Exactly one target is returned, so a single engine is launched and
            // AdditionalDebugEngines stays null.
            return new IDebugLaunchSettings[] { new DebugLaunchSettings(engineGUID, serviceGUID, extraOptions, launchOptions) };
        }

        class DebugLaunchSettings : IDebugLaunchSettings
        {
            Guid debugEngineGuid;
            string engineOptions;
            Guid portSupplierGuid;
            /// <summary>
            /// Returned unchanged by LaunchOptions, so the caller's flags reach the debugger as
            /// given.
            /// </summary>
            DebugLaunchOptions _LaunchOptions;

            public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
            {
                this.debugEngineGuid = debugEngineGuid;
                this.portSupplierGuid = portSupplierGuid;
                this.engineOptions = engineOptions;
                _LaunchOptions = launchOptions;
            }

            public IList<Guid> AdditionalDebugEngines
            {
                get { return null; }
            }

            public string Arguments
            {
                get { return ""; }
            }

            public string CurrentDirectory
            {
                get { return ""; }
            }

            public IDictionary<string, string> Environment
            {
                get { return null; }
            }

            public string Executable
            {
                get { return "unused.exe"; }
            }

            public Guid LaunchDebugEngineGuid
            {
                get { return debugEngineGuid; }
            }

            /// <summary>
            /// Tells the debugger to launch without deploying the project first.
            /// </summary>
            public DebugLaunchOperation LaunchOperation
            {
                get { return DebugLaunchOperation.DebugWithoutDeployment ; }
            }

            public DebugLaunchOptions LaunchOptions
            {
                get { return _LaunchOptions; }
            }

            public string Options
            {
                get { return engineOptions; }
            }

            /// <summary>
            /// Selects the default port of the supplier named by PortSupplierGuid; RemoteMachine
            /// returns null alongside it.
            /// </summary>
            public string PortName
            {
                get { return "$default"; }
            }

            public Guid PortSupplierGuid
            {
                get { return portSupplierGuid; }
            }

            public int ProcessId
            {
                get { return 0; }
            }

            public Guid ProcessLanguageGuid
            {
                get { return Guid.Empty; }
            }

            public string RemoteMachine
            {
                get { return null; }
            }

            public bool SendToOutputWindow
            {
                get { return false; }
            }

            public IntPtr StandardErrorHandle
            {
                get { return IntPtr.Zero; }
            }

            public IntPtr StandardInputHandle
            {
                get { return IntPtr.Zero; }
            }

            public IntPtr StandardOutputHandle
            {
                get { return IntPtr.Zero; }
            }

            public Object Unknown
            {
                get { return null; }
            }

            /// <summary>
            /// A new default-constructed value is created on every read, and no app package details
            /// are filled in.
            /// </summary>
            public VsAppPackageLaunchInfo AppPackageLaunchInfo
            {
                get { return new VsAppPackageLaunchInfo(); }
            }

            public IVsHierarchy Project
            {
                get { return null; }
            }
        }
    }
}
