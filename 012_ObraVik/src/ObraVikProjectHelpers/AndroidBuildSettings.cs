/*
 * Settings classes, saved with XmlSerializer, that describe how each kind of project is built,
 * deployed and debugged. BuilderDependentSettingsBase is the shared root, and its XmlInclude list
 * lets one field of that type hold any of the five concrete settings classes. Each subclass adds
 * its own fields and can override RegisterVariables to publish build variables through an
 * IVariableAdder. Each override calls the base first, so the user-defined AdditionalBuildVariables
 * are added before the fixed ones. Two write-only properties read LaunchGDBCommand,
 * GDBServerCommand and DelayAfterGDBServerCommand elements, which have no matching field, into
 * LaunchGDBSettings and set _V2SettingsUpgraded when they do.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace ObraVikProjectHelpers
{
  /// <summary>
  /// Android form of DirectoryTransferAction, with the same icon index 5 and text pattern. The
  /// source is named by AndroidDeviceName, and the destination is always shown as the local
  /// computer because null is passed as the host.
  /// </summary>
  public class AndroidDirectoryTransferAction : AndroidCustomAction
  {
    public string AndroidDirectory;
    public string LocalDirectory;

    public override int IconIndex { get { return 5; } }
    public override string ToString() { return string.Format("Copy directory {0} on {1} to {2} on {3}", AndroidDirectory, AndroidDeviceName, LocalDirectory, ZalmeZa.Commands.RemoteHostSettings.GetUserFriendlyComputerName(null)); }
  }

  /// <summary>
  /// Each XmlInclude names a subclass the serializer may write or read in place of this abstract
  /// type. A new settings class must be added here, or serializing it through a base-typed field
  /// fails.
  /// </summary>
  [XmlInclude(typeof(BasicBuildSettings))]
  [XmlInclude(typeof(RemoteBuildSettings))]
  [XmlInclude(typeof(RemoteKEXTBuildSettings))]
  [XmlInclude(typeof(AndroidBuildSettings))]
  [XmlInclude(typeof(CustomBuildSettings))]
  public abstract class BuilderDependentSettingsBase
  {
    public GDBLaunchParameters LaunchGDBSettings;
    /// <summary>
    /// XmlAnyElement sends an element named LaunchGDBCommand to this setter on load. The getter
    /// returns null, so nothing is written back on save.
    /// </summary>
    [XmlAnyElement("LaunchGDBCommand")]
    public XmlNode[] V2CompatibilityHelper_LaunchGDBCommand
    {
      get { return null; }
      set
      {
        // With no element there is nothing to convert, and the flag stays false.
        if (value == null || value.Length < 1)
          return;

        // The flag is set before parsing, so it is true even if the element then fails to
        // deserialize.
        _V2SettingsUpgraded = true;

        // Any deserialization error is ignored, which leaves LaunchGDBSettings as it was.
        try
        {
          XmlSerializer ser = new XmlSerializer(typeof(ImportHelpers.LaunchGDBCommand));
          ImportHelpers.LaunchGDBCommand cmd = (ImportHelpers.LaunchGDBCommand)ser.Deserialize(new XmlNodeReader(value[0]));
          // Converts the command into a GDBLaunchParametersCustom with the default UsingRun start
          // mode.
          if (cmd != null)
            LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(cmd);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Elements with either name end up in this one array and are handled in the order they appear.
    /// </summary>
    [XmlAnyElement("GDBServerCommand")]
    [XmlAnyElement("DelayAfterGDBServerCommand")]
    public XmlNode[] V2CompatibilityHelper_GDBServerSettings
    {
      get { return null; }
      set
      {
        // These elements only extend a custom launch setup. They are dropped unless
        // LaunchGDBSettings already holds a GDBLaunchParametersCustom when this setter runs, for
        // example one built from LaunchGDBCommand.
        GDBLaunchParametersCustom custom = LaunchGDBSettings as GDBLaunchParametersCustom;
        if (value == null || value.Length < 1 || custom == null)
          return;

        foreach (XmlNode n in value)
        {
          if (n.Name == "DelayAfterGDBServerCommand")
          {
            int nDelay;
            // A non-numeric delay is ignored. A value such as 3000 becomes StartTimeout 3000,
            // replacing the default of 1000.
            if (int.TryParse(n.InnerText, out nDelay))
            {
              if (custom.GDBServerSettings == null)
                custom.GDBServerSettings = new CommonGDBServerSettings();
              custom.GDBServerSettings.StartTimeout = nDelay;
            }
          }
          else if (n.Name == "GDBServerCommand")
          {
            try
            {
              // Server settings are created before parsing, so they exist even if deserialization
              // then fails.
              if (custom.GDBServerSettings == null)
                custom.GDBServerSettings = new CommonGDBServerSettings();

              XmlSerializer ser = new XmlSerializer(typeof(ImportHelpers.GDBServerCommand));
              ImportHelpers.GDBServerCommand cmd = (ImportHelpers.GDBServerCommand)ser.Deserialize(new XmlNodeReader(n));
              if (cmd == null)
                return;
              custom.GDBServerCommand = cmd;
            }
            catch
            {
            }
          }
        }

        // Marks the object as filled from these elements, even if none of them parsed.
        _V2SettingsUpgraded = true;
      }
    }

    /// <summary>
    /// Runtime-only flag that is never serialized; only the two compatibility setters above set it.
    /// </summary>
    [XmlIgnore]
    internal bool _V2SettingsUpgraded;

    /// <summary>
    /// User-defined variables, which every RegisterVariables override publishes through its base
    /// call.
    /// </summary>
    public List<BuildVariable> AdditionalBuildVariables = new List<BuildVariable>();

    /// <summary>
    /// Adds each extra variable under its Name, passing its per-user value. A null list adds
    /// nothing.
    /// </summary>
    public virtual void RegisterVariables(IVariableAdder varAdder)
    {
      if (AdditionalBuildVariables != null)
        foreach (BuildVariable bv in AdditionalBuildVariables)
          varAdder.AddBuildVariable(bv.Name, bv.PerUserValue);
    }
  }

  public abstract class BasicBuildSettingsBase : BuilderDependentSettingsBase
  {
    public ZalmeZa.Commands.CommandLineAction BuildCommand;
    public ZalmeZa.Commands.CommandLineAction CleanCommand;
  }

  public class BasicBuildSettings : BasicBuildSettingsBase
  {
    public EmbeddedDebuggerExtension DebugExtension;
    public bool GenerateCtrlBreakInsteadOfCtrlC;

    public override void RegisterVariables(IVariableAdder varAdder)
    {
      base.RegisterVariables(varAdder);
      // SourceDir points at LocalSourceDir, which is the project directory, so both name the same
      // place.
      varAdder.AddBuildVariable("LocalSourceDir", "$(ProjectDir)");
      varAdder.AddBuildVariable("SourceDir", "$(LocalSourceDir)");
    }
  }

  /// <summary>
  /// A local directory paired with its path on a remote host. LocalDirectory defaults to the
  /// project directory.
  /// </summary>
  public class MountedDirectoryEntry
  {
    public MountMode Mode = MountMode.UserProvidedMount;
    public ZalmeZa.Commands.RemoteHostSettings RemoteHost;
    public string LocalDirectory = "$(ProjectDir)";
    public string RemoteDirectory;
  }

  public class RemoteBuildSettings : BasicBuildSettingsBase
  {
    public ZalmeZa.Commands.RemoteHostSettings RemoteHost;
    public ZalmeZa.Commands.RemoteHostSettings DeploymentHost;
    public string DeploymentTargetPath;
    public SourceTransferAction MainSourceTransferCommand;
    public MountedDirectoryEntry MountInfo;
    public string CustomTerminalProgram;
    public X11Mode X11WindowMode;

    /// <summary>
    /// Chooses the source directory pair by priority. With no valid RemoteHost, both point at the
    /// project directory; otherwise MountInfo wins over MainSourceTransferCommand. If neither is
    /// set, only SourceDir is added, still pointing at $(RemoteSourceDir).
    /// </summary>
    public override void RegisterVariables(IVariableAdder varAdder)
    {
      base.RegisterVariables(varAdder);
      if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(RemoteHost))
      {
        varAdder.AddBuildVariable("LocalSourceDir", "$(ProjectDir)");
        varAdder.AddBuildVariable("RemoteSourceDir", "$(ProjectDir)");
      }
      else if (MountInfo != null)
      {
        varAdder.AddBuildVariable("LocalSourceDir", MountInfo.LocalDirectory);
        varAdder.AddBuildVariable("RemoteSourceDir", MountInfo.RemoteDirectory);
      }
      else if (MainSourceTransferCommand != null)
      {
        varAdder.AddBuildVariable("LocalSourceDir", MainSourceTransferCommand.LocalDirectory);
        varAdder.AddBuildVariable("RemoteSourceDir", MainSourceTransferCommand.RemoteDirectory);
      }

      varAdder.AddBuildVariable("SourceDir", "$(RemoteSourceDir)");
    }
  }

  /// <summary>
  /// Value is the stored default, and PerUserValue is a runtime override kept out of the XML.
  /// </summary>
  public class BuildVariable
  {
    public string Label;
    public string Description;
    public string Value;

    public string Name;
    public bool PromoteToEnvironment;

    [XmlIgnore]
    public string PerUserValue;

    /// <summary>
    /// True only when an override exists and differs from Value. With Value "a", a PerUserValue of
    /// "b" gives true, while "a" or null gives false.
    /// </summary>
    [XmlIgnore]
    public bool IsRedefinedForCurrentUser { get { return PerUserValue != null && PerUserValue != Value; } }

    /// <summary>
    /// Falls back to Value when no per-user override is set.
    /// </summary>
    [XmlIgnore]
    public string EffectiveValue { get { return PerUserValue ?? Value; } }
  }

  public class CustomBuildSettings : BuilderDependentSettingsBase
  {
    public CustomActionList BuildActions = new CustomActionList();
    public CustomActionList CleanActions = new CustomActionList();
    public List<MountedDirectoryEntry> MountedDirectories = new List<MountedDirectoryEntry>();

    public CustomActionList PreDebugActions = new CustomActionList();
    public CustomActionList PostDebugActions = new CustomActionList();

    public ZalmeZa.Commands.CommandLineAction RemoteConsoleCommand;
    public InferiorBreakMode BreakMode = InferiorBreakMode.CtrlC;
    public bool GenerateCtrlBreakInsteadOfCtrlC;
    public ZalmeZa.Commands.CommandLineAction CustomBreakCommand;

    public bool UseImplicitPathMapping = true;
  }

  public class KDPSettings
  {
    public string KernelDebugVolumeLocation;
    public string Architecture;
    public string GDBPath;
    public bool UseDebugKernel;
    public string CustomKernel;
    public string GDBServerTarget;
    public bool LoadAppleSymbolsOnStart;
    public bool FallbackToBreakpointsWithFileNameOnly = true;
    public bool TrackModuleLoading = true;
    public bool StopOnKernelPanic = true;

    [XmlIgnore]
    public string KernelPath
    {
      // A non-null CustomKernel wins outright. Otherwise the path is built under
      // KernelDebugVolumeLocation: "/Volumes/KDK" gives "/Volumes/KDK/DEBUG_Kernel/mach_kernel"
      // with UseDebugKernel and "/Volumes/KDK/mach_kernel" without it.
      get
      {
        if (CustomKernel != null)
          return CustomKernel;

        return KernelDebugVolumeLocation + (UseDebugKernel ? "/DEBUG_Kernel/mach_kernel" : "/mach_kernel");
      }
    }

  }

  public class RemoteKEXTBuildSettings : RemoteBuildSettings
  {
    public ZalmeZa.Commands.RemoteHostSettings HostWithKernelGDB = new ZalmeZa.Commands.RemoteHostSettings();
    public ZalmeZa.Commands.RemoteHostSettings TargetHost = new ZalmeZa.Commands.RemoteHostSettings();
    public string TargetKEXTLocation = "/tmp";
    /// <summary>
    /// Refers to $(XCodeConfig), which RegisterVariables below fills from BuildConfiguration.
    /// </summary>
    public string BuildSubdirectory = "build/$(XCodeConfig)";
    public string BuildConfiguration;
    public string KEXTBundleName;

    public KDPSettings KDPSettings = new KDPSettings();

    public override void RegisterVariables(IVariableAdder varAdder)
    {
      base.RegisterVariables(varAdder);
      // Added after the base class's variables, and a null BuildConfiguration is passed through as
      // is.
      varAdder.AddBuildVariable("XCodeConfig", BuildConfiguration);
    }
  }

  /// <summary>
  /// Android build and debug options; the ports default to 5039 on both ends.
  /// </summary>
  public class AndroidBuildSettings : BuilderDependentSettingsBase
  {
    public string AndroidProjectPath = "$(ProjectDir)";
    public bool IsDebugConfiguration;
    public string PreferredDevice;
    public int RemotePort = 5039;
    public int LocalPort = 5039;
    public bool UseDefaultInstallDir;
    public bool DoubleSlashWorkaround = true;
    public int GDBServerStartupTimeout = 10000;
    public int AdditionalGDBServerStartupDelay;
    public AlreadyRunningDecision AlreadyRunningDecision;
    public string AdditionalBuildArguments;
    public string AndroidPlatform;
    public string ToolchainWithGDB;
    public bool ShowLogCat = true;
    public string AdditionalDirectoriesToDeleteOnClean;
    public bool DeleteANTFilesOnClean;
    public bool JNIOnlyBuild;
    public AndroidCustomActions CustomActions;
    public bool EnableThreadNameWatcher = true;

    /// <summary>
    /// Kept only in memory and not saved with the settings.
    /// </summary>
    [XmlIgnore]
    public object CustomDebugPreset;
  }
}
