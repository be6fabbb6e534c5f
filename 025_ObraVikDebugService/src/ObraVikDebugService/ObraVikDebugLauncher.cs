/*
 * Supplies a debug launch provider that accepts every launch request and returns a single launch
 * target for the configured project. QueryDebugTargetsAsync passes the project file path and the
 * configuration's "Platform" dimension to DebugOptionsBuilder.BuildEngineOptions, which returns an
 * engine option string and fills in the debug engine and port supplier GUIDs. The private
 * DebugLaunchSettings class holds those three values and the caller's launch options. It reports
 * them with a custom launch operation, and every other launch property has a fixed empty, zero or
 * null value.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IOPath = System.IO.Path;
using Directory = System.IO.Directory;
using Microsoft.VisualStudio.ProjectSystem.VS.Debuggers;
using Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders;

namespace ObraVikDebugService
{
	[ExportDebugger("ObraVikDebugger")]
	public class ObraVikDebugLauncher : DebugLaunchProviderBase
	{
		/// <summary>
		/// Returns true whatever launchOptions holds, so this provider never refuses a launch.
		/// </summary>
		public override async Task<bool> CanLaunchAsync(Microsoft.VisualStudio.ProjectSystem.Debuggers.DebugLaunchOptions launchOptions)
		{
			return true;
		}

		public override async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(Microsoft.VisualStudio.ProjectSystem.Debuggers.DebugLaunchOptions launchOptions)
		{
			string projectFile = ConfiguredProject.UnconfiguredProject.FullPath;
			// The configuration is read through dynamic, so the property chain and the "Platform"
			// key are resolved only at run time; if either is missing, the call throws here
			// instead of failing to compile.
			string activeConfiguration = ((dynamic)ConfiguredProject).ProjectConfiguration.Dimensions["Platform"];
			Guid debugEngineGuid, portSupplierGuid;
			// The returned string is the engine option text, and both GUIDs come back through out
			// parameters; all three go into the one DebugLaunchSettings below.
			var engineOptions = DebugOptionsBuilder.BuildEngineOptions(projectFile, activeConfiguration, out debugEngineGuid, out portSupplierGuid);

			return new[] { new DebugLaunchSettings(debugEngineGuid, portSupplierGuid, engineOptions, launchOptions) };
		}

		/// <summary>
		/// With DebugLaunchOperation.Custom, the engine named by LaunchDebugEngineGuid receives
		/// Options.
		/// </summary>
		private class DebugLaunchSettings : IDebugLaunchSettings
		{
			Guid debugEngineGuid;
			string engineOptions;
			Guid portSupplierGuid;
			Microsoft.VisualStudio.ProjectSystem.Debuggers.DebugLaunchOptions _LaunchOptions;
			public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, Microsoft.VisualStudio.ProjectSystem.Debuggers.DebugLaunchOptions launchOptions)
			{
				this.debugEngineGuid = debugEngineGuid;
				this.portSupplierGuid = portSupplierGuid;
				this.engineOptions = engineOptions;
				_LaunchOptions = launchOptions;
			}

			public IList<Guid> AdditionalDebugEngines => null;

			public string Arguments => "";

			public string CurrentDirectory => "";

			public IDictionary<string, string> Environment => null;

			public string Executable => "unused.exe";

			public Guid LaunchDebugEngineGuid => debugEngineGuid;

			public DebugLaunchOperation LaunchOperation => DebugLaunchOperation.Custom;

			public Microsoft.VisualStudio.ProjectSystem.Debuggers.DebugLaunchOptions LaunchOptions => _LaunchOptions;

			public string Options => engineOptions;

			public string PortName => "$default";

			public Guid PortSupplierGuid => portSupplierGuid;

			public int ProcessId => 0;

			public Guid ProcessLanguageGuid => Guid.Empty;

			public string RemoteMachine => null;

			public bool SendToOutputWindow => false;

			public IntPtr StandardErrorHandle => IntPtr.Zero;

			public IntPtr StandardInputHandle => IntPtr.Zero;

			public IntPtr StandardOutputHandle => IntPtr.Zero;

			public object Unknown => null;

			/// <summary>
			/// Each read builds a new, empty VsAppPackageLaunchInfo.
			/// </summary>
			public VsAppPackageLaunchInfo AppPackageLaunchInfo => new VsAppPackageLaunchInfo();

			public IVsHierarchy Project => null;
		}
	}
}
