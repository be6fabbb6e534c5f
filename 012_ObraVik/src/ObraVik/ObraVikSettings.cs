/*
 * Holds the extension's global options as nested structs of public fields grouped into Common,
 * Android, Embedded and Python, with each field tagged with a display name and description. The
 * constructor fills in defaults with object initializers. Unless told not to, it then overlays
 * values read from a per-user registry key, with an extra fallback that reads Android tool paths
 * from an "Android" subkey. Save writes the whole object back to that same key.
 * AndroidSettingsChecker and UpdateVSEnvironment read the Android tool paths from the live object,
 * so they see whatever was loaded or edited last.
 */
using System;
using System.Linq;
using System.Windows.Markup;
using GalleRio.Settings;
using System.Windows;
using GalleRio;
using Microsoft.Win32;
using System.Windows.Media;
using ObraVikExtensibility;
using ObraVik.VSPackage;
using System.Text.RegularExpressions;

namespace ObraVik
{
    /// <summary>
    /// Implements IReflectableSettings so that the settings machinery can walk its fields by
    /// reflection. GetDefaultSettings and ShouldSkipReflectingField are the two members here that
    /// serve that interface.
    /// </summary>
    public class ObraVikSettings : IReflectableSettings
    {
		/// <summary>
		/// Options shared by all project kinds, split into one nested struct per area. Every field
		/// the constructor does not set keeps its type's default: false, 0, null, or the enum
		/// member whose value is 0.
		/// </summary>
		public struct CommonSettings
		{
			public struct OtherSettings
			{
				/// <summary>
				/// The constructor sets this to 1000 ms.
				/// </summary>
				[ReflectableSetting("Environment check timeout", "Specifies the timeout, in milliseconds, for the 'env' command when checking environment consistency.")]
				public int EnvironmentCheckTimeout;

				/// <summary>
				/// The constructor sets this to 5.
				/// </summary>
				[ReflectableSetting("Parallel download threads", "ObraVik will download toolchains and BSPs using this amount of parallel threads.")]
				public int DownloadThreads;

				/// <summary>
				/// Not set by the constructor, so it stays at value 0, which is
				/// ToolchainTestFailureAction.Ask.
				/// </summary>
				[ReflectableSetting("Action when toolchain test is canceled", "Specifies what to do when the toolchain test is canceled")]
				public ToolchainTestFailureAction ActionOnToolchainTestCancel;
			};

			/// <summary>
			/// Because these group members are struct fields, assigning a nested struct replaces
			/// the whole group by value.
			/// </summary>
			public OtherSettings Other;

			public struct OutputSettings
			{
				/// <summary>
				/// Defaults to false. HighLevelSetting links this field to the named type, as it
				/// does on several other fields below.
				/// </summary>
				[ReflectableSetting("Enable verbose output", "ObraVik will show additional diagnostic information when building and launching your projects.")]
				[HighLevelSetting(typeof(VerboseOutputProperty))]
				public bool EnableVerboseOutput;

				/// <summary>
				/// The constructor turns this on, and also the launcher and custom-actions panes
				/// below.
				/// </summary>
				[ReflectableSetting("Remember program output", "ObraVik will show the program output in the \"Output\" window.")]
				public bool EnableProgramOutputPane;

				[ReflectableSetting("Remember launcher output", "ObraVik will show the launcher output in the \"Output\" window.")]
				public bool EnableLauncherOutputPane;

				[ReflectableSetting("Remember custom actions output", "ObraVik will show the custom actions output in the \"Output\" window.")]
				public bool EnableCustomActionsOutputPane;
			};

			public OutputSettings Output;

			public struct BuildSettings
			{
				/// <summary>
				/// The constructor turns this on.
				/// </summary>
				[ReflectableSetting("Enable inline project builder", "When this option is enabled, ObraVik project builder will run within Visual Studio process. This increases build performance by caching SSH connections.")]
				public bool EnableInlineBuilder;
			};

			public BuildSettings Build;

			public struct ToolSettings
			{
				/// <summary>
				/// The constructor sets only DefaultCMakeGenerator in this group, to "Unix
				/// Makefiles". The other five strings stay null until loaded.
				/// </summary>
				[ReflectableSetting("Full path to cmake.exe", "Specifies the location of the CMake executable. CMake can be used as a build subsystem instead of GNU Make.")]
				public string CMakeLocation;

				[ReflectableSetting("Full path to vagrant.exe", "Specifies the location of the Vagrant executable.")]
				public string VagrantLocation;

				[ReflectableSetting("Full path to xming.exe", "Specifies the location of the XMing executable. XMing is required to debug graphical (X11) Linux applications under Windows.")]
				public string XMingLocation;

				[ReflectableSetting("Additional environment for 'vagrant up'", "Specifies the additional environment for starting Vagrant machines.")]
				public string VagrantEnvironment;

				[ReflectableSetting("Default CMake Project Generator", "Specifies the default project generator for CMake projects")]
				public string DefaultCMakeGenerator;

				[ReflectableSetting("CMake Toolchain File Directory", "Specifies the default directory where ObraVik will search for the CMake toolchain files")]
				public string DefaultCMakeToolchainDirectory;
			};

			public ToolSettings Tools;

			public struct FileSettings
			{
				/// <summary>
				/// The constructor turns this on.
				/// </summary>
				[ReflectableSetting("Create .old files", "ObraVik will create backups of your makefiles before modifying them.")]
				[HighLevelSetting(typeof(BackupMakefilesProperty))]
				public bool BackupMakefiles;

				/// <summary>
				/// Not set by the constructor, so it stays 0, which the description defines as
				/// unlimited.
				/// </summary>
				[ReflectableSetting("Max. items per Makefile line", "Specifies the maximum amount of items (e.g. files) per single Makefile line before appending \"\\\" and continuing on the next line. Specify 0 for unlimited.")]
				[HighLevelSetting(typeof(MaxMakefileItemsPerLineProperty))]
				public int MaxMakefileItemsPerLine;

				/// <summary>
				/// Semicolon-separated wildcard masks. The default is "*.cpp;*.h;...;*.cmake".
				/// </summary>
				[ReflectableSetting("File masks for source transfer", "These file masks are used by ObraVik as the default file masks for new source transfer commands.")]
				public string SourceTransferDefaultFileMasks;

				/// <summary>
				/// The default list adds Qt file kinds such as *.pro, *.ui, *.qrc and *.qml.
				/// </summary>
				[ReflectableSetting("Default file masks for Qt source transfer", "These file masks are used by ObraVik as the default file masks for new Qt source transfer commands.")]
				public string QtSourceTransferDefaultFileMasks;

				/// <summary>
				/// Unlike the masks above, these are bare extensions with no "*." prefix. The
				/// default is "cpp;c;cc;cxx", and for headers it is "h;hpp".
				/// </summary>
				[ReflectableSetting("Source extensions to import", "The files with extensions listed here will be imported to the 'Source Files' folder when importing projects.")]
				public string SourceExtensionsToImport;

				[ReflectableSetting("Header extensions to import", "The files with extensions listed here will be imported to the 'Header Files' folder when importing projects.")]
				public string HeaderExtensionsToImport;

				/// <summary>
				/// The constructor turns this on.
				/// </summary>
				[ReflectableSetting("Add .vgdbsettings files to Solution Explorer", "Specifies whether ObraVik should add its settings files to Solution Explorer. This will automatically add them to source control.")]
				public bool AddSettingsFilesToProjects;
			};

			public FileSettings Files;

			public struct DebugSettings
			{
				/// <summary>
				/// The constructor sets this to 2000 ms.
				/// </summary>
				[ReflectableSetting("GDB command timeout (msec)", "ObraVik will show the 'command taking too long to complete' window if running a GDB command exceeds the timeout specified here.")]
				public int CommandFrozenThresholdMsec;

				[ReflectableSetting("Run GDB using job objects", "ObraVik will run local instances of gdb under job objects guaranteeing that they are terminated when Visual Studio is closed.")]
				public bool RunGDBInJobObjects;

				/// <summary>
				/// The constructor sets this to 3000 ms.
				/// </summary>
				[ReflectableSetting("Exit break-in timeout (msec)", "If GDB does not respond when exiting debugging and this timeout is exceeded, the GDB process will be terminated with SIGKILL.")]
				public int BreakTimeoutOnExitMsec;

				[ReflectableSetting("Hook 'Start Debugging (F5)'", "If you experience Visual Studio crashes when debugging projects, disable this option and use 'Debug->Start debugging with GDB' to debug your ObraVik projects.")]
				public bool EnableLaunchPatcher;

				[ReflectableSetting("Warn if no breakpoints are hit", "ObraVik will show an error dialog allowing to see debug logs if debugged program exits without triggering any breakpoints.")]
				public bool WarnIfNoBreakpointsAreHit;

				[ReflectableSetting("Warn if GDB crashes", "ObraVik will show an error dialog allowing to see debug logs if the debugger exits unexpectedly.")]
				public bool WarnIfGDBCrashes;

				[ReflectableSetting("Controlling terminal workaround", "ObraVik will automatically build and use a helper program to set controlling terminal for debugged Linux processes.")]
				public bool EnableControllingTerminalWorkaround;

				[ReflectableSetting("Show 'no register groups' warnings", "ObraVik show a warning if you have a Registers window open and no register groups selected.")]
				public bool ShowNoRegisterGroupsWarning;

				/// <summary>
				/// Obsolete with error set to true, so any code that names this field fails to
				/// compile. The field itself stays declared and keeps its setting attributes.
				/// </summary>
				[ReflectableSetting("Minimal delay before an immediate break-in request", "Specifies minimum amount of milliseconds between resuming a GDB session and requesting a break-in.")]
				[Obsolete("Use a static field in GDBSession instead", true)]
				[HighLevelSetting(typeof(OtherDebuggerPreferencesWindow))]
				public int MinimalPauseBetweenResumeAndBreakIn;

				[ReflectableSetting("Warn about missing GDBServer", "ObraVik will show a warning after testing a cross-toolchain if a GDBServer is missing on the target machine.")]
				public bool WarnAboutMissingGDBServer;

				[ReflectableSetting("Automatically unescape 8-bit characters in strings", "Allows automatically converting expressions like \\200 to the corresponding characters using the system default codepage")]
				public bool Unescape8BitChars;

				[ReflectableSetting("Support 'step into specific' command", "See the StepIntoSpecific.xml file for call instruction templates")]
				public bool SupportStepIntoSpecific;

				/// <summary>
				/// The three YesNoAsk fields are not set by the constructor, so each starts as
				/// YesNoAsk.Ask (value 0).
				/// </summary>
				[ReflectableSetting("Show advanced memory windows", "Replaces the default 'memory' windows with the advanced ones optimized for cross-platform debugging")]
				public YesNoAsk ShowAdvancedMemoryWindows;

				[ReflectableSetting("Remember Quick Debug Sources", "Remember the source files opened during a Quick Debug session and re-open them next time")]
				public YesNoAsk RememberQuickDebugSources;

				[ReflectableSetting("Resolve Typedefs for Type Visualizers", "If this setting is enabled, ObraVik will automatically resolve typedefs when trying to visualize types like std::vector. This will result in a slight extra delay each time you view a variable value.")]
				public bool ResolveTypedefs;

				[ReflectableSetting("Use Startup Project Settings when Attaching", "ObraVik will automatically use settings like path mapping from the startup project when attaching to Linux processes via Debug->Attach.")]
				public YesNoAsk UseProjectSettingsWhenAttaching;

				/// <summary>
				/// The enum's zero member is ReadWrite, but the constructor sets WriteOnly.
				/// </summary>
				[ReflectableSetting("Data breakpoint mode", "Specifies the default mode for data breakpoints")]
				public DataBreakpointMode DataBreakpointMode;
			};

			public DebugSettings Debug;

			public struct GUISettings
			{
				/// <summary>
				/// The constructor sets 500 ms.
				/// </summary>
				[ReflectableSetting("Deployment progress dialog threshold", "If binary deployment takes more than the specified time, a deployment progress dialog will be shown.")]
				public int SilentDeploymentTimeoutMsec;

				[ReflectableSetting("Show custom actions menu even if no custom actions are defined", "ObraVik will show the custom actions menu even if no custom actions are defined for the active project.")]
				public bool EnableCustomActionsMenuForAllObraVikProjects;

				/// <summary>
				/// The constructor sets 100 files. Imports with more files than this take the
				/// direct-edit path.
				/// </summary>
				[ReflectableSetting("Fast file import threshold", "ObraVik will import projects with more files than this value by editing .vc(x)proj files directly.")]
				public int FastFileImportThreshold;

				[ReflectableSetting("Remember Project Properties window state", "Remember the ObraVik Project Properties window's last maximization state.")]
				[HighLevelSetting(typeof(PropertyWindowMaximizedProperty))]
				public bool RememberProjectPropertiesWindowState;

				[ReflectableSetting("Use classic black and white color scheme for consoles", "Use black background and white text for console tool windows instead of theme colors.")]
				public bool UseBlackWhiteConsoleColorScheme;

				/// <summary>
				/// Not set by the constructor, so it starts at 0.
				/// </summary>
				[ReflectableSetting("Console/log buffer size (lines)", "Specifies the maximum size of the data remembered in the Remote Program Console")]
				public int MaxLogLines;

				[ReflectableSetting("Use 'Command Window' font for output windows", "Allows using the font specified in Tools->Options->Fonts and Colors->Command Window for the 'Program Output' and 'GDBServer Output' windows")]
				public bool UseCommandWindowFont;

				[ReflectableSetting("Synchronize GUI state between instances", "Allows synchronizing GUI state like Project Properties window location between several running instances of ObraVik.")]
				public bool SynchronizeGUIStateBetweenInstances;
			};

			public GUISettings GUI;

			public struct GDBSessionSettings
			{
				/// <summary>
				/// Of these three flags, the constructor turns on only
				/// CaseInsensitiveSearchInGDBSession.
				/// </summary>
				[ReflectableSetting("Auto-filter search results", "Show only matching lines when searching in GDB Session window")]
				public bool FilterGDBSessionSearchResults;

				[ReflectableSetting("Case insensitive search", "Case-insensitive search in GDB Session window")]
				public bool CaseInsensitiveSearchInGDBSession;

				[ReflectableSetting("Show command timing", "GDB Session window will display the command timings")]
				public bool ShowGDBTimingBar;
			};

			public GDBSessionSettings GDBSession;

			public struct SSHSettings
			{
				/// <summary>
				/// The constructor sets 15 minutes.
				/// </summary>
				[ReflectableSetting("SSH inactivity timeout (minutes)", "ObraVik will automatically close background SSH sessions after they are inactive (i.e. no debugging or console open) for the amount of time specified here.")]
				public int SSHSessionCleanupTimeoutMinutes;

				[ReflectableSetting("Intercept global key combinations", "Specifies whether the global key combinations (e.g. Ctrl-O) typed in the SSH console window will be captured and sent to the remote machine.")]
				public bool CaptureGlobalKeysInSSHConsole;

				/// <summary>
				/// The constructor sets 500 ms, which is above the 300 ms the description
				/// recommends.
				/// </summary>
				[ReflectableSetting("Minimal delay between PTY requests", "Specifies the minimal delay inserted between two consecutive SSH PTY requests (msec). A value above 300 is recommended as a workaround for OpenSSH bugs.")]
				[HighLevelSetting(typeof(SshPreferencesWindow))]
				public int MinimalDelayBetweenPtyRequests;

				/// <summary>
				/// Not set by the constructor, so no extra delay is added by default.
				/// </summary>
				[ReflectableSetting("Extra delay before PTY requests", "Specifies additional delay that will be inserted before each PTY request. Try setting it to 500 or higher if you encounter PTY-related errors.")]
				[HighLevelSetting(typeof(ExtraSshPtyRequestDelayProperty))]
				public int ExtraPtyRequestDelay;

				/// <summary>
				/// Semicolon-separated variable names. The default list begins with "_" and
				/// includes the SSH_*, TERM, SHELL, LS_COLORS, LESS* and DISPLAY variables.
				/// </summary>
				[ReflectableSetting("Ignored mismatching environment vars", "Specifies the variable names that will be excluded from variable comparison between interactive and manual mode")]				
				public string IgnoredMismatchingEnvironmentVariables;
			};

			public SSHSettings SSH;

			public struct IntelliSenseSettings
			{
				[ReflectableSetting("Hide errors in Linux Kernel Sources", "Hide Clang IntelliSense errors inside Linux Kernel sources when developing kernel modules")]
				public bool HideErrorsInsideKernelSources;

				/// <summary>
				/// The constructor turns this on, along with HideErrorsInsideKernelSources and
				/// PatchTextManager.
				/// </summary>
				[ReflectableSetting("Enable Clang IntelliSense by default", "This option controls the default state of Clang-based IntelliSense for ObraVik projects. Individual projects can override this setting.")]
				[HighLevelSetting(typeof(EnableIntelliSenseUpdater))]
				public bool EnableClangIntelliSenseByDefault;

				[ReflectableSetting("Highlight syntax of 'Makefile' files", "This option enables hooking the Visual Studio text manager to support syntax highlighting for 'Makefile' files.")]
				public bool PatchTextManager;

				/// <summary>
				/// Not set by the constructor, so it stays null.
				/// </summary>
				[ReflectableSetting("Excluded Files for Header Sync", "Specifies file masks (e.g. *.o;*.dep) that will not be transferred when downloading remote include directories.")]
				public string IncludeSyncExclusionMask;

			};

			public IntelliSenseSettings IntelliSense;

			public struct TestSettings
			{
				[ReflectableSetting("Test frameworks directory", "Specifies the directory where ObraVik will store the test frameworks")]
				public string TestFrameworkDirectory;
			};

			/// <summary>
			/// The constructor assigns an empty TestSettings, so TestFrameworkDirectory starts as
			/// null.
			/// </summary>
			public TestSettings Test;

			/// <summary>
			/// ReadWrite is the zero value, so it is what an unset field would hold.
			/// </summary>
			public enum DataBreakpointMode
			{
				ReadWrite,
				ReadOnly,
				WriteOnly,
			}

			/// <summary>
			/// Ask is the zero value, so ActionOnToolchainTestCancel starts here.
			/// </summary>
			public enum ToolchainTestFailureAction
			{
				Ask,
				SaveChanges,
				IgnoreChanges,
			}
		};

		/// <summary>
		/// These are fields rather than properties. That lets code such as the registry fallback
		/// write nested members in place, as in Android.Tools.ANTPath = ..., which a
		/// struct-returning property would not allow.
		/// </summary>
		public AndroidSettings Android;
		public EmbeddedSettings Embedded;
		public PythonSettings Python;
		public CommonSettings Common;

		/// <summary>
		/// Created in the constructor and never reassigned.
		/// </summary>
		public readonly AndroidSettingsChecker AndroidChecks;
        /// <summary>
        /// Answers whether the Android tool paths point at usable installs. Each property reads the
        /// owning settings object at call time, so it reflects current values without caching. Any
        /// exception is turned into false, for example Path.Combine throwing on a null path.
        /// </summary>
        public class AndroidSettingsChecker
        {
            /// <summary>
            /// The settings object this checker reads from, set once by the constructor.
            /// </summary>
            readonly ObraVikSettings _Settings;
            public AndroidSettingsChecker(ObraVikSettings settings)
            { _Settings = settings; }

            public bool SDKValid 
            {
                get
                {
                    try
                    {
                        // Passes the SDK path through Bs before checking it with File.Exists.
                        return System.IO.File.Exists(_Settings.Android.Tools.SDKPath.Bs());
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            public bool SDKAndNDKValid
            {
                get
                {
                    try
                    {
                        // True only when the SDK check passes and the NDK folder holds either
                        // ndk-gdb or ndk-gdb.cmd. If NDKPath is null, Path.Combine throws and the
                        // result is false.
                        return System.IO.File.Exists(_Settings.Android.Tools.SDKPath.Bs()) &&
                            (System.IO.File.Exists(System.IO.Path.Combine(_Settings.Android.Tools.NDKPath, "ndk-gdb")) ||
                            System.IO.File.Exists(System.IO.Path.Combine(_Settings.Android.Tools.NDKPath, "ndk-gdb.cmd")));
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            public bool JDKAndANTValid
            {
                get
                {
                    try
                    {
                        return System.IO.File.Exists(System.IO.Path.Combine(_Settings.Android.Tools.JDKPath, "bin\\javac.exe")) &&
                            System.IO.File.Exists(System.IO.Path.Combine(_Settings.Android.Tools.ANTPath, "bin\\ant.cmd"));
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            public bool JDKValid
            {
                get
                {
                    try
                    {
                        // Same javac.exe test as above, without the Ant requirement.
                        return System.IO.File.Exists(System.IO.Path.Combine(_Settings.Android.Tools.JDKPath, "bin\\javac.exe"));
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }


		/// <summary>
		/// Options for embedded targets. The constructor fills MemoryExplorer, Other and
		/// LiveVariables. HardwareRegisters and Profiler are left at their defaults.
		/// </summary>
		public struct EmbeddedSettings
		{
			public struct OtherSettings
			{
				/// <summary>
				/// The constructor turns on all four flags in this group.
				/// </summary>
				[ReflectableSetting("Automatically fix BSP location", "Automatically detect and update mismatching BSP location when projects are opened")]
				public bool AutoUpdateBSPLocation;

				[ReflectableSetting("Confirm target reset", "Specifies whether to show the \"Target has been reset\" message after resetting the target via GDB Session window")]
				public bool ConfirmTargetReset;

				[ReflectableSetting("Verify Memory when Programming", "When this option is enabled, the 'Program without debugging' command will compare the programmed memory contents with the programmed program")]
				public bool VerifyMemoryContents;

				[ReflectableSetting("Stop on Unsupported Syscalls", "When ObraVik encounters an unsupported semihosting syscall, it will stop the program as if it was a breakpoint")]
				public bool StopOnUnsupportedSyscalls;
			}
			public OtherSettings Other;

			/// <summary>
			/// Explicit values 0–2. NoDetails is what an unset DetailedViewMode holds.
			/// </summary>
			public enum DetailedView
			{
				NoDetails = 0,
				ShowRegisterScheme = 1,
				ShowMultipleRegisterValues = 2,
			}

			/// <summary>
			/// Hexadecimal is 0, so ValueNumberFormat starts as hexadecimal because the constructor
			/// never sets it.
			/// </summary>
			public enum NumberFormat
			{
				Hexadecimal = 0,
				SignedDecimal = 1,
				UnsignedDecimal = 2,
				Octal = 3,
				Binary = 4,
				DecimalAndHexadecimal = 5,
			}

			public struct HardwareRegistersSettings
			{
				[ReflectableSetting("Show Width column", "The Embedded Register window will show a column with register widths in bits.")]
				public bool ShowWidthColumn;

				[ReflectableSetting("Show Address column", "The Embedded Register window will show a column with register addresses in hex.")]
				public bool ShowAddressColumn;

				[ReflectableSetting("Show Access Mode column", "The Embedded Register window will show a column specifying whether the register is read-only.")]
				public bool ShowAccessModeColumn;

				[ReflectableSetting("Detailed View", "The Embedded Register window will show the selection information in the details window.")]
				public DetailedView DetailedViewMode;

				[ReflectableSetting("Register value format", "The values of hardware registers will be shown in the selected format.")]
				public NumberFormat ValueNumberFormat;

				/// <summary>
				/// Not set by the constructor, so it starts as false.
				/// </summary>
				[ReflectableSetting("Auto-refresh Register Values", "ObraVik will automatically re-read the values of displayed embedded registers after each step.")]
				public bool AutoRefreshValues;
			}
			public HardwareRegistersSettings HardwareRegisters;

			/// <summary>
			/// Auto is the zero value and therefore the starting DefaultSizeFormat.
			/// </summary>
			public enum SizeFormat
			{
				Auto,
				Bytes,
				Kilobytes,
			}

			public struct MemoryExplorerSettings
			{
				[ReflectableSetting("Display Sizes as", "Specifies the format used to display total/utilized memory sizes in Embedded Memory Explorer.")]
				public SizeFormat DefaultSizeFormat;

				/// <summary>
				/// The constructor sets the three section names to ".text", ".bss" for
				/// uninitialized data, and ".data".
				/// </summary>
				[ReflectableSetting("Main Code Section Name", "Name of section in ELF files that contains code")]
				public string MainCodeSectionName;

				[ReflectableSetting("Uninitialized Data Section Name", "Name of section in ELF files that contains uninitialized data")]
				public string MainZeroDataSectionName;

				[ReflectableSetting("Initialized Data Section Name", "Names of section in ELF files that contains initialized data")]
				public string MainInitializedDataSectionName;

				/// <summary>
				/// Not set by the constructor, so it starts as false. Both grouping flags below
				/// start as true.
				/// </summary>
				[ReflectableSetting("Show Memory Explorer", "Show the Memory Explorer window when an embedded project is opened")]
				public bool ShowAutomatically;

				[ReflectableSetting("Group Memory Usage by Files", "Group the results of memory usage analysis by source files")]
				public bool GroupMemoryUsageByFiles;

				[ReflectableSetting("Group Memory Usage by Sections", "Group the results of memory usage analysis by sections")]
				public bool GroupMemoryUsageBySections;
			}

			public MemoryExplorerSettings MemoryExplorer;

			public struct ProfilingSettings
			{
				[ReflectableSetting("Show Profiling Reports", "Show the Profiling Reports window when an embedded project is opened")]
				public bool ShowProfilingReports;
			}

			public ProfilingSettings Profiler;

			public struct LiveVariablesSettings
			{
				/// <summary>
				/// The constructor sets 100 ms.
				/// </summary>
				[ReflectableSetting("Default update interval", "Specifies the default update interval (in msec) for live variables")]
				public int DefaultUpdateInterval;

				[ReflectableSetting("Update when stopped", "Specifies whether to update live variables when stopped on a breakpoint")]
				public bool UpdateWhenStopped;

				/// <summary>
				/// Not set by the constructor, so it stays 0, meaning all data per the description.
				/// </summary>
				[ReflectableSetting("View scope (sec)", "Specifies how much data to display in the plot view of the live variables (0 for all data)")]
				public int GraphScope;

				/// <summary>
				/// The constructor sets 2 digits.
				/// </summary>
				[ReflectableSetting("Value precision", "Specifies the precision (digits after decimal point) of the value labels in the plot area")]
				public int Precision;

				[ReflectableSetting("Show graph area", "Specifies whether to show the graph with the values of observed variables")]
				public bool ShowGraphArea;
			}

			public LiveVariablesSettings LiveVariables;
		}

		/// <summary>
		/// The constructor turns on every boolean in this struct.
		/// </summary>
		public struct PythonSettings
		{
			public struct FrameSettings
			{
				[ReflectableSetting("Hide auxiliary C frames", "If enabled, ObraVik will hide auxiliary C frames between Python frames that don't have other C frames between them.")]
				public bool CleanupInnerFrames;

				[ReflectableSetting("Hide internal outer frames", "If enabled, ObraVik will hide the frames originating from its Python debug plugin")]
				public bool HideInternalDebuggingFrames;

				/// <summary>
				/// Semicolon-separated function names. The default lists five CPython evaluation
				/// functions, from fast_function to exec_statement.
				/// </summary>
				[ReflectableSetting("Auxiliary C frame functions", "Specifies the list of function names that are treated as auxiliary frames when debugging Python code")]
				public string InnerFrameFunctionNames;

				[ReflectableSetting("Do not evaluate built-in names", "Allows improving debugging performance by bypassing the long search among built-in Python objects")]
				public bool SkipBuiltinEvaluation;
			};

			public FrameSettings Frames;

			public struct OtherSettings
			{
				[ReflectableSetting("Check Python symbol consistency", "Specifies whether to check the Python symbols when starting Python-based debugging")]
				public bool CheckSymbolConsistency;
			};

			public OtherSettings Other;
		}


		/// <summary>
		/// Ask is declared first, so it has value 0 and is the state of any YesNoAsk field left
		/// unset.
		/// </summary>
		public enum YesNoAsk
		{
			Ask,

			Yes,

			No
		}

		/// <summary>
		/// The constructor never assigns Tools, so all four tool paths start as null. That is what
		/// lets the registry fallback in the constructor fill them.
		/// </summary>
		public struct AndroidSettings
		{
			public ToolsSettings Tools;

			public struct ToolsSettings
			{
				/// <summary>
				/// Directory paths. The checker looks for bin\javac.exe under JDKPath and
				/// bin\ant.cmd under ANTPath.
				/// </summary>
				[ReflectableSetting("Java JDK", "Specifies the directory where Java JDK is installed.")]
				public string JDKPath;

				[ReflectableSetting("Android SDK", "Specifies the directory where Android SDK is installed")]
				public string SDKPath;

				[ReflectableSetting("Android NDK", "Specifies the directory where Android NDK is installed")]
				public string NDKPath;

				[ReflectableSetting("Apache ANT", "Specifies the directory where Apache Ant is installed.")]
				public string ANTPath;
			}

			public TweakingSettings Tweaking;

			public struct TweakingSettings
			{
				/// <summary>
				/// Not set by the constructor, so it starts as false, as does ShowDWARF4Warning.
				/// </summary>
				[ReflectableSetting("Search knowledge base by default", "Specifies the default state of the 'search knowledge base' checkbox in the error report dialog.")]
				public bool SubmitBugreportsByDefault;

				[ReflectableSetting("Show DWARF4 warning", "Show a warning if the current toolchain produces debug information incompatible with the current GDB")]
				public bool ShowDWARF4Warning;

				/// <summary>
				/// The constructor sets 100 ms.
				/// </summary>
				[ReflectableSetting("Thread name poll period", "Specifies the period (msec) for looking up thread names set with pthread_setname_np()")]
				public int ThreadNamePollPeriod;

				/// <summary>
				/// The constructor sets "libgdbserver.so".
				/// </summary>
				[ReflectableSetting("Alternate gdbserver name", "Alternate name for the gdbserver executable in the lib folder")]
				public string AlternateGDBServerName;

				/// <summary>
				/// The constructor sets 10000 ms.
				/// </summary>
				[ReflectableSetting("Android App startup timeout (msec)", "If the Android App fails to start within the time specified here, ObraVik will abort debugging and show an error message.")]
				public int AppStartupTimeoutMsec;
			}

			public IntegrationSettings Integration;

			public struct IntegrationSettings
			{
				[ReflectableSetting("Framework directory", "Specifies directory containing installed Android frameworks")]
				public string FrameworksDir;

				/// <summary>
				/// The constructor sets "AndroidAPK".
				/// </summary>
				[ReflectableSetting("VS-Android Output Subdirectory", "Specifies directory name inside the project directory that contains AndroidManifest.xml and other build files")]
				public string VSAndroidDirectoryName;
			}

			public DebugSettings Debug;

			/// <summary>
			/// The constructor leaves every flag here false.
			/// </summary>
			public struct DebugSettings
			{
				[ReflectableSetting("Debug App Startup", "Specifies whether ObraVik should debug the code that is executed during App startup")]
				public bool DebugAppStartup;

				[ReflectableSetting("Do not Redeploy App", "If enabled, ObraVik will not try to deploy the app each time it is debugged")]
				public bool DebugDeployedApp;

				[ReflectableSetting("Disable -file-list-exec-source-files", "Globally disables source file list querying for all Android projects. This improves performance but disables certain workarounds.")]
				public bool DoNotQueryAllSourceFiles;
			}
		}

		/// <summary>
		/// Builds a fresh instance with loadFromRegistry set to false. The result carries only the
		/// constructor's defaults, untouched by stored values.
		/// </summary>
		public object GetDefaultSettings() { return new ObraVikSettings(false); }

        /// <summary>
        /// Copies the Android NDK, Ant and SDK paths into process-level environment variables for
        /// child processes. A null or empty path is skipped, which leaves any existing value of
        /// that variable in place rather than clearing it.
        /// </summary>
        public void UpdateVSEnvironment()
        {
            {
                // Each braced block scopes its own local, so the three steps stay independent.
                string NDKPath = Android.Tools.NDKPath;
                if (!System.String.IsNullOrEmpty(NDKPath))
                    Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT", NDKPath, EnvironmentVariableTarget.Process);
            }
            {
                string ANTPath = Android.Tools.ANTPath;
                if (!System.String.IsNullOrEmpty(ANTPath))
                    Environment.SetEnvironmentVariable("ANT_HOME", ANTPath, EnvironmentVariableTarget.Process);
            }
            {
                string SDKPath = Android.Tools.SDKPath;
                if (!System.String.IsNullOrEmpty(SDKPath))
                    Environment.SetEnvironmentVariable("ANDROID_HOME", SDKPath, EnvironmentVariableTarget.Process);
            }
        }

		/// <summary>
		/// Assigns every group first, then creates the checker, then optionally overlays stored
		/// values. This order means registry values override defaults, while fields absent from the
		/// registry keep them.
		/// </summary>
		public ObraVikSettings(bool loadFromRegistry = true)
		{
			// Object initializers set only the listed members. For example, ThreadNamePollPeriod
			// becomes 100, while ShowDWARF4Warning stays false and Tools stays all-null.
			Android = new AndroidSettings()
			{
				Tweaking = new AndroidSettings.TweakingSettings()
				{
					AlternateGDBServerName = "libgdbserver.so",
					ThreadNamePollPeriod = 100,
					AppStartupTimeoutMsec = 10000,
				},

				Integration = new AndroidSettings.IntegrationSettings()
				{
					VSAndroidDirectoryName = "AndroidAPK",
				},
			};

			Embedded = new EmbeddedSettings()
			{
				MemoryExplorer = new EmbeddedSettings.MemoryExplorerSettings()
				{
					MainCodeSectionName = ".text",
					MainInitializedDataSectionName = ".data",
					MainZeroDataSectionName = ".bss",
					GroupMemoryUsageByFiles = true,
					GroupMemoryUsageBySections = true,
				},
				Other = new EmbeddedSettings.OtherSettings()
				{
					AutoUpdateBSPLocation = true,
					ConfirmTargetReset = true,
					VerifyMemoryContents = true,
					StopOnUnsupportedSyscalls = true,
				},
				LiveVariables = new EmbeddedSettings.LiveVariablesSettings()
				{
					DefaultUpdateInterval = 100,
					Precision = 2
				}
			};

			Python = new PythonSettings()
			{
				Frames = new PythonSettings.FrameSettings()
				{
					CleanupInnerFrames = true,
					HideInternalDebuggingFrames = true,
					InnerFrameFunctionNames = "fast_function;call_function;PyEval_EvalCodeEx;PyEval_EvalCode;exec_statement",
					SkipBuiltinEvaluation = true,
				},
				Other = new PythonSettings.OtherSettings()
				{
					CheckSymbolConsistency = true,
				},
			};

			// Groups omitted from this initializer, such as GUI members other than those listed,
			// keep zero, false or null values.
			Common = new CommonSettings()
			{
				Build = new CommonSettings.BuildSettings() { EnableInlineBuilder = true },

				Debug = new CommonSettings.DebugSettings()
				{
					CommandFrozenThresholdMsec = 2000,
					RunGDBInJobObjects = true,
					BreakTimeoutOnExitMsec = 3000,
					EnableLaunchPatcher = true,
					WarnIfNoBreakpointsAreHit = true,
					WarnIfGDBCrashes = true,
					EnableControllingTerminalWorkaround = true,
					ShowNoRegisterGroupsWarning = true,
					WarnAboutMissingGDBServer = true,
					Unescape8BitChars = true,
					SupportStepIntoSpecific = true,
					ResolveTypedefs = true,
					DataBreakpointMode = CommonSettings.DataBreakpointMode.WriteOnly,
				},

				Files = new CommonSettings.FileSettings()
				{
					BackupMakefiles = true,
					SourceTransferDefaultFileMasks = "*.cpp;*.h;*.hpp;*.c;*.cc;*.cxx;*.mak;Makefile;*.txt;*.cmake",
					QtSourceTransferDefaultFileMasks = "*.cpp;*.h;*.hpp;*.pro;*.ui;*.qrc;*.qml;qmldir;*.js",
					SourceExtensionsToImport = "cpp;c;cc;cxx",
					HeaderExtensionsToImport = "h;hpp",
					AddSettingsFilesToProjects = true,
				},

				GUI = new CommonSettings.GUISettings()
				{
					SilentDeploymentTimeoutMsec = 500,
					EnableCustomActionsMenuForAllObraVikProjects = true,
					FastFileImportThreshold = 100,
					RememberProjectPropertiesWindowState = true,
					UseCommandWindowFont = true,
				},

				GDBSession = new CommonSettings.GDBSessionSettings() { CaseInsensitiveSearchInGDBSession = true },

				IntelliSense = new CommonSettings.IntelliSenseSettings()
				{
					HideErrorsInsideKernelSources = true,
					EnableClangIntelliSenseByDefault = true,
					PatchTextManager = true,
				},

				Other = new CommonSettings.OtherSettings()
				{
					EnvironmentCheckTimeout = 1000,
					DownloadThreads = 5,
				},

				Output = new CommonSettings.OutputSettings()
				{
					EnableCustomActionsOutputPane = true,
					EnableLauncherOutputPane = true,
					EnableProgramOutputPane = true,
				},

				SSH = new CommonSettings.SSHSettings()
				{
					IgnoredMismatchingEnvironmentVariables = "_;SSH_CLIENT;TERM;SHELL;SSH_CONNECTION;SSH_TTY;LS_COLORS;LESSOPEN;LESSCLOSE;DISPLAY",
					MinimalDelayBetweenPtyRequests = 500,
					CaptureGlobalKeysInSSHConsole = true,
					SSHSessionCleanupTimeoutMinutes = 15,
				},

				Test = new CommonSettings.TestSettings(),

				Tools = new CommonSettings.ToolSettings() { DefaultCMakeGenerator = "Unix Makefiles" },
			};

			// Passing this gives the checker a live reference. Its properties read values on each
			// call, so values loaded after this line are still seen.
			AndroidChecks = new AndroidSettingsChecker(this);

			if (loadFromRegistry)
			{
				try
				{
					// CreateSubKey opens the per-user key, creating it if absent. The same path is
					// used by Save.
					using (RegistryKey key = Registry.CurrentUser.CreateSubKey(string.Format("SOFTWARE\\Dravidor\\{0}\\Settings", "ObraVik")))
					{
						// Overlays stored values onto the defaults just assigned.
						SettingsAttribute.LoadFromRegistry(this, key);

						// The fallback runs only when at least one of the four paths is still null
						// after the main load. With no stored Android paths, all four are null and
						// it always runs.
						if (Android.Tools.ANTPath == null || Android.Tools.JDKPath == null || Android.Tools.NDKPath == null || Android.Tools.SDKPath == null)
						{
							// If the "Android" subkey is absent, OpenSubKey returns null and the
							// next access throws. The empty catch below then absorbs that.
							using (RegistryKey pkey = key.OpenSubKey("Android"))
							{
								// The ?? operator keeps any path already loaded. The "as string"
								// cast yields null for a missing or non-string value.
								Android.Tools.ANTPath = Android.Tools.ANTPath ?? pkey.GetValue("ANTPath") as string;
								Android.Tools.JDKPath = Android.Tools.JDKPath ?? pkey.GetValue("JDKPath") as string;
								Android.Tools.SDKPath = Android.Tools.SDKPath ?? pkey.GetValue("SDKPath") as string;
								Android.Tools.NDKPath = Android.Tools.NDKPath ?? pkey.GetValue("NDKPath") as string;
							}
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Writes every setting back under the same per-user key the constructor reads.
		/// </summary>
		public void Save()
		{
			try
			{
				SettingsAttribute.SaveToRegistry(this, Registry.CurrentUser.CreateSubKey(string.Format("SOFTWARE\\Dravidor\\{0}\\Settings", "ObraVik")));
			}
			catch (Exception ex)
			{
				// Failures are logged through the package instance instead of being thrown to the
				// caller.
				ObraVikPackage.Instance.LogException(ex);
			}
		}

		/// <summary>
		/// Returns false for every field, so this class excludes none of its fields.
		/// </summary>
		public bool ShouldSkipReflectingField(System.Reflection.FieldInfo fld)
		{
			return false;
		}
	}
}
