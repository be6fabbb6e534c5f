// Stand-in for Visual Studio's project system (the Microsoft.VisualStudio.ProjectSystem contracts), which no package
// registry serves: the configured project, the debug-launch provider contract that the F5 launch provider
// (013 ObraVikDebugLauncher) fills, and the build and property contracts that the VC configuration adapter
// (025 MultiConfigurationAdapter) calls. Only the members they use. Visual Studio's project system creates and hands
// in every object behind these contracts (it finds launch providers through MEF by [ExportDebugger]); it is a host
// and is not rebuilt.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Debuggers;
using Microsoft.VisualStudio.ProjectSystem.VS.Debuggers;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.ProjectSystem
{
    /// <summary>A project file as the project system loaded it, before a configuration is chosen.</summary>
    public interface UnconfiguredProject
    {
        string FullPath { get; }
    }

    /// <summary>A project configuration: its dimensions ("Configuration", "Platform" ...) and their values.</summary>
    public interface ProjectConfiguration
    {
        IImmutableDictionary<string, string> Dimensions { get; }
    }

    /// <summary>A project in one of its configurations.</summary>
    public interface ConfiguredProject
    {
        UnconfiguredProject UnconfiguredProject { get; }
        ProjectConfiguration ProjectConfiguration { get; }
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Debuggers
{
    /// <summary>How the user asked to start the project (F5 debugs; NoDebug is "start without debugging").</summary>
    [Flags]
    public enum DebugLaunchOptions
    {
        None = 0,
        NoDebug = 1,
    }

    /// <summary>The MEF contract under which the project system looks up the launch provider that a project's
    /// debugger selection names.</summary>
    public interface IDebugLaunchProvider
    {
        Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions);
        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debuggers
{
    /// <summary>Who starts the debuggee: Custom hands the whole start to the debug engine named by the settings.</summary>
    public enum DebugLaunchOperation
    {
        Custom,
    }

    /// <summary>One debug target that a launch provider returns and the debugger starts.</summary>
    public interface IDebugLaunchSettings
    {
        DebugLaunchOperation LaunchOperation { get; }
        DebugLaunchOptions LaunchOptions { get; }
        Guid LaunchDebugEngineGuid { get; }
        IList<Guid> AdditionalDebugEngines { get; }
        string Options { get; }
        Guid PortSupplierGuid { get; }
        string PortName { get; }
        string RemoteMachine { get; }
        string Executable { get; }
        string Arguments { get; }
        string CurrentDirectory { get; }
        IDictionary<string, string> Environment { get; }
        int ProcessId { get; }
        Guid ProcessLanguageGuid { get; }
        bool SendToOutputWindow { get; }
        IntPtr StandardInputHandle { get; }
        IntPtr StandardOutputHandle { get; }
        IntPtr StandardErrorHandle { get; }
        object Unknown { get; }
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders
{
    /// <summary>Exports a launch provider under the debugger name that a project's settings select.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ExportDebuggerAttribute : ExportAttribute
    {
        public ExportDebuggerAttribute(string debuggerName)
            : base(typeof(IDebugLaunchProvider))
        {
            DebuggerName = debuggerName;
        }

        public string DebuggerName { get; private set; }
    }

    /// <summary>Base of the launch providers; the project system imports the configured project it serves.</summary>
    public abstract class DebugLaunchProviderBase : IDebugLaunchProvider
    {
        [Import]
        public ConfiguredProject ConfiguredProject { get; set; }

        public abstract Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions);
        public abstract Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Build
{
    public enum BuildRequestPriority
    {
        High,
    }

    /// <summary>The result of a build that the project system ran: MSBuild's own result.</summary>
    public interface IBuildResult
    {
        Microsoft.Build.Execution.BuildResult MSBuildResult { get; }
    }

    /// <summary>Builds targets of a configured project (design-time builds run without writing outputs).</summary>
    public interface IBuildProject
    {
        Task<IBuildResult> BuildAsync(IEnumerable<string> targets, CancellationToken cancellationToken, bool designTime,
            IImmutableDictionary<string, string> globalProperties, IEnumerable<Microsoft.Build.Framework.ILogger> loggers,
            BuildRequestPriority priority, Microsoft.Build.Execution.HostServices hostServices, object state);
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    public class ProjectPropertyChangedEventArgs : EventArgs
    {
    }

    /// <summary>The properties of a configured project; raises ProjectPropertyChanged when one changes.</summary>
    public interface IProjectPropertiesProvider
    {
        event AsyncEventHandler<ProjectPropertyChangedEventArgs> ProjectPropertyChanged;
    }
}
