/*
 * Supplies a project debugger, exported under the name ObraVikDebugger, that always reports it can
 * launch. Each launch produces exactly one custom launch target. Settings come from the project's
 * file path and Platform configuration dimension. DebugServiceHelper turns these into an engine
 * GUID, a port supplier GUID and an engine option string. A private settings class packages these
 * values and leaves every other launch field empty or default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Debuggers;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Microsoft.VisualStudio.ProjectSystem.Utilities;
using Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders;
using Microsoft.VisualStudio.ProjectSystem.VS.Debuggers;
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.Immutable;

using ObraVik;
using ObraVik.VSPackage;

namespace ObraVikDebugService
{
    [ExportDebugger("ObraVikDebugger")]
    public class ObraVikDebugLauncher : DebugLaunchProviderBase
    {

        /// <summary>
        /// Immutable holder that hands the debugger the values picked in QueryDebugTargetsAsync. It
        /// fills the remaining members with fixed values.
        /// </summary>
        private class DebugLaunchSettings : IDebugLaunchSettings
        {
            private Guid debugEngineGuid, portSupplierGuid;
            private string engineOptions;
            private DebugLaunchOptions _LaunchOptions;

            public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
            {
                this.debugEngineGuid = debugEngineGuid;
                this.portSupplierGuid = portSupplierGuid;
                this.engineOptions = engineOptions;
                this._LaunchOptions = launchOptions;
            }

            /// <summary>
            /// No extra engines, environment, project or remote machine are given, so only the one
            /// engine named by LaunchDebugEngineGuid takes part.
            /// </summary>
            public IList<Guid> AdditionalDebugEngines => null;
            public string Arguments => "";
            public string CurrentDirectory => "";
            public IDictionary<string, string> Environment => null;
            public string Executable => "unused.exe";
            public VsAppPackageLaunchInfo AppPackageLaunchInfo => default(VsAppPackageLaunchInfo);

            public IVsHierarchy Project => null;
            public Guid LaunchDebugEngineGuid => debugEngineGuid;
            /// <summary>
            /// A custom launch operation gives the launch to the chosen engine with Options. The
            /// placeholder Executable and empty Arguments are not used to start a process.
            /// </summary>
            public DebugLaunchOperation LaunchOperation => DebugLaunchOperation.Custom;
            public DebugLaunchOptions LaunchOptions => _LaunchOptions;
            public string Options => engineOptions;
            public string PortName => "$default";
            public Guid PortSupplierGuid => portSupplierGuid;
            public int ProcessId => 0;
            public Guid ProcessLanguageGuid => System.Guid.Empty;
            public string RemoteMachine => null;
            public bool SendToOutputWindow => false;
            public IntPtr StandardErrorHandle => IntPtr.Zero;
            public IntPtr StandardInputHandle => IntPtr.Zero;
            public IntPtr StandardOutputHandle => IntPtr.Zero;
            public object Unknown => null;
        }

        /// <summary>
        /// No project or option checks are made; the debugger is offered for every launch request.
        /// </summary>
        public async override Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions)
        {
            return true;
        }

        public async override Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            var projectFile = base.ConfiguredProject.UnconfiguredProject.FullPath;
            // The configured project is cast to dynamic so its configuration dimensions are bound
            // at run time.
            var platform = (string)((dynamic)base.ConfiguredProject).ProjectConfiguration.Dimensions["Platform"];

            Guid debugEngine, portSupplier;
            // The helper returns the option string and fills both GUIDs through out parameters.
            // These three values are the only project-specific data in the settings.
            string engineOptions = DebugServiceHelper.GetEngineOptionsForProject(projectFile, platform, out debugEngine, out portSupplier);

            // One-element array, so each query yields a single launch target carrying the caller's
            // launch options unchanged.
            return new IDebugLaunchSettings[] { new DebugLaunchSettings(debugEngine, portSupplier, engineOptions, launchOptions) };
        }
    }
}
