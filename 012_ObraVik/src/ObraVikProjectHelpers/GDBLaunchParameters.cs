/*
 * Serializable descriptions of how a GDB debug session is started, with one class per start style.
 * GDBLaunchParameters holds the GDB executable, environment and host override. The subclasses add
 * the debugged program, an optional gdbserver and the settings each style needs, and XmlInclude
 * lets one base-typed field store any of them. GDBLaunchParametersCustom converts to and from a
 * CommandLineAction, which is how LaunchGDBCommand elements in build settings become launch
 * parameters.
 */
using System;
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
  /// <summary>
  /// Shared gdbserver options. StartTimeout defaults to 1000 and is overwritten when a
  /// DelayAfterGDBServerCommand element is read into build settings.
  /// </summary>
  public class CommonGDBServerSettings
  {
    public bool SendCtrlCToGDBServer;
    public string SuccessfullyStartedRegex;
    public int PortGroupIndexInStartedRegex;
    public int ExitTimeout;
    public int StartTimeout = 1000;
    public bool TerminateGDBServerOnExit = true;
  }

  public struct GDBStartup
  {
    public string[] GDBPreStartupCommands;
    public string[] GDBStartupCommands;
    public string[] GDBFinalizationCommands;

    /// <summary>
    /// Empty only when all three arrays are null; an empty array still counts as content.
    /// </summary>
    [XmlIgnore]
    public bool IsEmpty { get { return GDBPreStartupCommands == null && GDBStartupCommands == null && GDBFinalizationCommands == null; } }
  }

  [XmlInclude(typeof(GDBLaunchParametersNewInstance))]
  [XmlInclude(typeof(GDBLaunchParametersAttach))]
  [XmlInclude(typeof(GDBLaunchParametersGDBStub))]
  [XmlInclude(typeof(GDBLaunchParametersCustom))]
  [XmlInclude(typeof(GDBLaunchParametersAndroid))]
  [XmlInclude(typeof(GDBLaunchParametersPython))]
  public abstract class GDBLaunchParameters
  {
    public string GDBExe;
    public ModifiedEnvirionment GDBEnvironment;
    public RemoteHostSettings RemoteHostOverride;

    /// <summary>
    /// Copies only GDBExe and GDBEnvironment, leaving RemoteHostOverride and subclass fields
    /// untouched. Does nothing if either side is null.
    /// </summary>
    public static void Copy(GDBLaunchParameters source, GDBLaunchParameters target)
    {
      if (target == null || source == null)
        return;

      target.GDBExe = source.GDBExe;
      target.GDBEnvironment = source.GDBEnvironment;
    }
  }

  public abstract class GDBLaunchParametersWithMainEXE : GDBLaunchParameters
  {
    public string DebuggedProgram;
  }

  public abstract class GDBLaunchParametersWithMainEXEAndOptionalGDBServer : GDBLaunchParametersWithMainEXE
  {
    public string GDBServerOverride;
    public int GDBServerPort = 2000;
  }

  public class GDBLaunchParametersNewInstanceBase : GDBLaunchParametersWithMainEXEAndOptionalGDBServer
  {
    public string ProgramArguments;
    public string WorkingDirectory;
    public string ProgramEnvironment;
  }

  public class GDBLaunchParametersNewInstance : GDBLaunchParametersNewInstanceBase
  {
    public string AlternateRemotePath;
  }

  public class GDBLaunchParametersAttach : GDBLaunchParametersWithMainEXEAndOptionalGDBServer
  {
    public AutoAttachMode AttachMode;
    public int AutoAttachPID;
    public string AutoAttachExecutable;
  }

  public class GDBLaunchParametersGDBStub : GDBLaunchParametersWithMainEXE
  {
    public CommandLineAction GDBStubCommand;
    /// <summary>
    /// Separate from GDBServerPort in the optional-gdbserver branch, and defaults to 0, not 2000.
    /// </summary>
    public int GDBServerPort;

    public CommonGDBServerSettings GDBServerSettings;
  }

  public class GDBLaunchParametersCustom : GDBLaunchParameters
  {
    public string GDBArguments;
    public string GDBDirectory;
    public SessionStartMode SessionStartMode;

    public CommonGDBServerSettings GDBServerSettings;
    public CommandLineAction GDBServerCommand;

    public string TargetSelectionCommand;
    public int AttachPID;

    /// <summary>
    /// A null action is replaced by a new CommandLineAction, so the result takes that class's
    /// defaults. Command, Arguments, WorkingDirectory and Environment map to GDBExe, GDBArguments,
    /// GDBDirectory and GDBEnvironment.
    /// </summary>
    public static GDBLaunchParametersCustom FromCommandLineAction(CommandLineAction action, SessionStartMode startMode = SessionStartMode.UsingRun)
    {
      if (action == null)
        action = new CommandLineAction();
      return new GDBLaunchParametersCustom()
      {
        GDBExe = action.Command, GDBArguments = action.Arguments, GDBDirectory = action.WorkingDirectory,
        GDBEnvironment = action.Environment, SessionStartMode = startMode
      };
    }

    /// <summary>
    /// Reverses FromCommandLineAction over the same four fields. SessionStartMode, server settings,
    /// TargetSelectionCommand and AttachPID are not carried over.
    /// </summary>
    public CommandLineAction BuildCommandLineAction()
    {
      return new CommandLineAction()
      {
        Command = GDBExe, Arguments = GDBArguments, WorkingDirectory = GDBDirectory, Environment = GDBEnvironment
      };
    }
  }

  /// <summary>
  /// Adds no fields to the base class; only its type differs.
  /// </summary>
  public class GDBLaunchParametersAndroid : GDBLaunchParameters { }

  public class GDBLaunchParametersPython : GDBLaunchParametersNewInstanceBase
  {
    public string PythonExecutable;
    public bool StepAndBreakpointSupport;
    public bool StopAtExceptions;

    public string DeployedScriptDirectory;
    public string PythonExeOnGDBMachine, PythonSymbolsOnGDBMachine;
    public string CoreDumpFile;
    public bool StopAtFirstPythonStatement = false;
  }
}
