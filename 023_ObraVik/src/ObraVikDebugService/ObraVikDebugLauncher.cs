/*
 * Registers as the debug launch provider for the debugger scope "ObraVikDebugger" and accepts
 * every launch request. To prepare a launch, it reads the project path and platform from the
 * project properties, asks ObraVikAddIn for a settings XML string plus two GUIDs, and returns a
 * single custom-launch settings object built from them.
 */
using Microsoft.VisualStudio.Project.Contracts.VS2010ONLY;
using Microsoft.VisualStudio.Project.Framework;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace ObraVikDebugService
{
    [Export(typeof(IDebugLaunchProvider))]
    [ProjectScope(ProjectScopeRequired.Any)]
    [DebuggerScope("ObraVikDebugger")]
    public class ObraVikDebugLauncher : IDebugLaunchProvider
    {
        public bool CanLaunch(DebugLaunchOptions launchOptions, IDictionary<string, string> projectProperties)
        {
            return true;
        }

        public IEnumerable<IDebugLaunchSettings> PrepareLaunch(DebugLaunchOptions options, IDictionary<string, string> projectProperties)
        {
            // A missing key makes the dictionary indexer throw instead of returning null.
            string projPath = projectProperties["MSBuildProjectFullPath"];
            var platform = projectProperties["Platform"];

            Guid engineGuid, codeModelGuid;
            // The second GUID, named codeModelGuid here, is passed on as the port supplier GUID.
            string text = ObraVikAddIn.GetProjectSettingsXml(projPath,platform,out engineGuid,out codeModelGuid);

            return new[] {
                new DebugLaunchSettings(engineGuid, codeModelGuid, text, options)
            };
        }
        
        /// <summary>
        /// Only the engine GUID, port supplier GUID, Options text and launch options come from the
        /// caller. Every other setting is a fixed value: empty arguments and directory, a
        /// placeholder executable name, no environment, and zero process id and handles.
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

            private Guid debugEngineGuid;
            private string engineOptions;
            private Guid portSupplierGuid;
            private DebugLaunchOptions _LaunchOptions;
            #region IDebugLaunchSettings Members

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

            public DebugLaunchOperation LaunchOperation
            {
                get { return DebugLaunchOperation.Custom; }
            }

            public DebugLaunchOptions LaunchOptions
            {
                get { return _LaunchOptions; }
            }

            public string Options
            {
                get { return engineOptions; }
            }

            public string PortName
            {
                // "$default" is passed as the port name together with the supplied port supplier
                // GUID.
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

            public object Unknown
            {
                get { return null; }
            }

            #endregion
        }
    }
}
