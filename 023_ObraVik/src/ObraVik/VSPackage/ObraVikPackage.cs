/*
 * Declares a Visual Studio package whose registration attributes tell the shell what to provide:
 * auto-load contexts, option pages, project wizards and a project factory, editor factories for
 * three file extensions, a GDB debug engine with its port supplier, language services for
 * makefiles, CMake and C/C++, and tool windows docked as tabs beside existing windows. The
 * attributes must agree with each other. The debug engine identifier appears in the exception
 * list, the engine entry and the debug-language entry, and the port supplier identifier appears in
 * the engine entry, so changing one copy without the others breaks the link between them.
 * Constructing the package only publishes the object through Instance.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using ObraVik.VSPackage.OptionsPages;

namespace ObraVik.VSPackage
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </summary>
    /// <remarks>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    ///
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    // This attribute registers the information for use in the Help/About dialog box.
    [InstalledProductRegistration(false, "#110", "#112", "5.2", IconResourceID = 400, LanguageIndependentName="ObraVik")]
    [ProvideMenuResource(1000, 1)]
    [Guid("79223681-8295-42dc-998c-8ccd3a756eaa")]
    [ProvideAutoLoadAttribute("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}")]
    [ProvideAutoLoadAttribute("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")]
    [ProvideOptionPageAttribute(typeof(MainOptionsPage), "ObraVik", "General", 0, 0, true)]
    [ProvideDebugExceptionList("36C2842E-BEE8-400b-89B6-1C881FDB778D", "GDB Signals", "SIGHUP,SIGQUIT,SIGILL,SIGABRT,SIGEMT,SIGFPE,SIGKILL,SIGBUS,SIGSEGV,SIGSYS,SIGPIPE,!SIGALRM,SIGTERM,!SIGURG,SIGSTOP,SIGTSTP,SIGCONT,!SIGCHLD,SIGTTIN,SIGTTOU,!SIGIO,SIGXCPU,SIGXFSZ,!SIGVTALRM,!SIGPROF,!SIGWINCH,SIGLOST,SIGUSR1,SIGUSR2,SIGPWR,!SIGPOLL,SIGWIND,SIGPHONE,!SIGWAITING,!SIGLWP,SIGDANGER,SIGGRANT,SIGRETRACT,SIGMSG,SIGSOUND,SIGSAK,!SIGPRIO,!SIGCANCEL,SIGINFO")]
    [ProvideObject(typeof(AndroidProjectWizard))]
    [ProvideObject(typeof(LinuxProjectWizard))]
    [ProvideObject(typeof(EmbeddedProjectWizard))]
    [ProvideObject(typeof(WindowsProjectWizard))]
    [ProvideObject(typeof(CustomProjectWizard))]
    [ProvideOptionPage(typeof(AndroidOptionsPage), "ObraVik", "Android", 0, 0, true)]
    [ProvideOptionPage(typeof(EmbeddedOptionsPage), "ObraVik", "Embedded", 0, 0, true)]
    [ProvideOptionPage(typeof(PythonOptionsPage), "ObraVik", "Python", 0, 0, true)]
    [ProvideEditorExtension(typeof(SettingsEditorFactory), ".sprofreport", 100000, DefaultName = "Dravidor Profiler Reports")]
    [ProvideEditorLogicalView(typeof(SettingsEditorFactory), "{00000000-0000-0000-0000-000000000000}")]
    [ProvideEditorExtension(typeof(ProjectEditorFactory), ".rtw", 100000, DefaultName = "Real-time Watch Reports")]
    [ProvideEditorLogicalView(typeof(ProjectEditorFactory), "{00000000-0000-0000-0000-000000000000}")]
    [ProvideEditorExtension(typeof(ResourceEditorFactory), ".vgdbsettings", 100000, DefaultName = "ObraVik Settings")]
    [ProvideEditorLogicalView(typeof(ResourceEditorFactory), "{00000000-0000-0000-0000-000000000000}")]
    [ProvideObject(typeof(GDBDebugEngine))]
	[ProvideObject(typeof(GDBPortPicker))]
	[ProvideObject(typeof(GDBPortSupplier))]
    [ProvidePortSupplier(typeof(GDBPortSupplier), typeof(GDBPortPicker), "E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E")]
    [ProvideDebugEngine(typeof(GDBDebugEngine), "36C2842E-BEE8-400b-89B6-1C881FDB778D", "E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E", AddressBP=1, Attach=1, AutoSelectPriority=4, CallstackBP=1, DataBP=1, Disassembly=1, DumpWriting=1, FunctionBP=1, HitCountBP=1, SetNextStatement=1, Exceptions=1)]
    [ProvideService(typeof(MakefileLanguage))]
	[ProvideLanguageExtension(typeof(MakefileLanguage), ".mk")]
	[ProvideLanguageExtension(typeof(MakefileLanguage), ".mak")]
	[ProvideLanguageService(typeof(MakefileLanguage), "makefile", 0, ShowCompletion = true, EnableAsyncCompletion = true, CodeSense = true, CodeSenseDelay = 0, MatchBraces = true, ShowMatchingBrace = true, EnableCommenting = true, AutoOutlining = true)]
	[ProvideService(typeof(CMakeLanguage))]
	[ProvideLanguageExtension(typeof(CMakeLanguage), ".cmake")]
	[ProvideLanguageService(typeof(CMakeLanguage), "CMake", 0, ShowCompletion = true, EnableAsyncCompletion = true, CodeSense = true, CodeSenseDelay = 0, MatchBraces = true, ShowMatchingBrace = true, EnableCommenting = true, AutoOutlining = true)]
    [ProvideService(typeof(CppEngine2))]
    [ProvideLanguageService(typeof(CppEngine2), "C/C++ (ObraVik)", 0, ShowSmartIndent = true, ShowCompletion = true, EnableAsyncCompletion = true, CodeSense = true, CodeSenseDelay = 5000, MatchBraces = true, ShowMatchingBrace = true, EnableCommenting = true, AutoOutlining = true)]
    [ProvideDebugLanguages("C/C++ (ObraVik)", "36C2842E-BEE8-400b-89B6-1C881FDB778D", "2125FC4B-EAFE-42A9-AC14-0374AF1A8399", "C/C++ (ObraVik)")]
    [ProvideToolWindow(typeof(CppEngineStatusToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{68487888-204A-11D3-87EB-00C04F7971A5}")]
    [ProvideToolWindow(typeof(FindSymbolResultsToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{68487888-204A-11D3-87EB-00C04F7971A5}")]
    [ProvideToolWindow(typeof(PreprocessorLensToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{68487888-204A-11D3-87EB-00C04F7971A5}")]
    [ProvideToolWindow(typeof(TreeBrowserToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{68487888-204A-11D3-87EB-00C04F7971A5}")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.CodeCompletionOptionsPage), "C/C++ (ObraVik)", "Advanced", "Code Completion", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.TypingAssistOptionsPage), "C/C++ (ObraVik)", "Advanced", "Typing Assist", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.BracketHighlightOptionsPage), "C/C++ (ObraVik)", "Advanced", "Bracket Highlighting", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.ArgumentHintOptionsPage), "C/C++ (ObraVik)", "Advanced", "Argument Hints", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.ErrorReportingOptionsPage), "C/C++ (ObraVik)", "Advanced", "Error Reporting", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.FormattingOptionsPage), "C/C++ (ObraVik)", "", "Formatting", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.IndexingOptionsPage), "C/C++ (ObraVik)", "", "Indexing", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.CodeMapOptionsPage), "C/C++ (ObraVik)", "", "Code Map", "")]
    [ProvideLanguageEditorOptionPage(typeof(global::ObraVik.VSPackage.OptionsPages.CppLanguageService.OtherOptionsPage), "C/C++ (ObraVik)", "", "Other", "")]
    [ProvideProjectFactory(typeof(ObraVikProjectFactory), "ObraVik", null, null, null, @"WizardTemplates")]
#pragma warning disable 0618
    [ProvideLoadKey("Standard", "5.2", "ObraVik", "Dravidor", 200)]
#pragma warning restore 0618
    [ProvideToolWindow(typeof(GDBSessionToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{F2E84780-2AF1-11D1-A7FA-00A0C9110051}")]
    [ProvideToolWindow(typeof(ProgramConsoleToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(VirtualGDBOutputToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{F2E84780-2AF1-11D1-A7FA-00A0C9110051}")]
    [ProvideToolWindow(typeof(DiagnosticsToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(LogCatToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(AndroidFileManagerToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(EmbeddedRegistersToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(RawTerminalToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(MemoryExplorerToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = EnvDTE.Constants.vsWindowKindOutput)]      
    [ProvideToolWindow(typeof(ProfilingReportsToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}")]
	[ProvideToolWindow(typeof(LiveVariablesToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = EnvDTE.Constants.vsWindowKindOutput)]
	[ProvideToolWindow(typeof(VisualWatchToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = EnvDTE.Constants.vsWindowKindOutput)]
	[ProvideToolWindow(typeof(ProfilerToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(AdvancedMemoryToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{0504FF91-9D61-11D0-A794-00A0C9110051}", MultiInstances = true)]
	[ProvideToolWindow(typeof(RealTimeWatchToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{0504FF91-9D61-11D0-A794-00A0C9110051}")]
    [ProvideToolWindow(typeof(SSHChannelToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    [ProvideToolWindow(typeof(GDBServerConsoleToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = EnvDTE.Constants.vsWindowKindOutput)]
    public sealed partial class ObraVikPackage : ObraVikPackageCommon
    {
        // The shell creates this object from the identifier in the Guid attribute when one of the
        // auto-load contexts or a registered feature needs it, so the constructor must stay public
        // and parameterless. It runs before the package is sited or initialized, so shell services
        // cannot be obtained yet, and work that needs them cannot go here.
        public ObraVikPackage()
        {
            // Assigning the handle here makes it available as early as possible, before
            // initialization starts. C# runs the base class constructor first, so any code in that
            // base constructor that reads Instance still sees the value it held before this
            // assignment.
            Instance = this;
        }
    }
}
