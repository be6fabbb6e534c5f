/*
 * Declares the package's tool window types, each with a fixed Guid attribute that identifies that
 * window. The FrameworkToolWindow subclasses create their WPF control in the constructor and pass
 * an icon and caption to the adapter. The AutoCreatedToolWindow subclasses let the base construct
 * the control through its parameterless constructor.
 */
using ObraVik.Add_In.Tool_Windows.WPF;
using GalleRio.GUI;

namespace ObraVik.VSPackage
{
    [System.Runtime.InteropServices.Guid("FF900714-2948-43CE-8D5C-260F0C62CBB7")]
    public class GDBSessionToolWindow : FrameworkToolWindow<GDBSessionToolControl>
    {
        public GDBSessionToolWindow() : base(new GDBSessionToolControl(), ToolWindowIcon.RunningScript, "GDB Session")
        {
            // Control.Control is the WPF control inside the adapter; its text changes are copied
            // into the pane Caption so the title follows the session.
            Control.Control.TextChanged += delegate(string t) { Caption = t; };
        }
    }

    [System.Runtime.InteropServices.Guid("3578D684-2529-43DB-8E3A-E1A3B76271DF")]
    public class ProgramConsoleToolWindow : AutoCreatedToolWindow<ProgramConsoleControl>
    {
    }

    /// <summary>
    /// Shares ProgramConsoleControl with two other windows; the distinct Guid makes each one a
    /// separate tool window with its own control instance.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3C472F55-0DF3-4AF0-96C9-5073F2FC142F")]
    public class VirtualGDBOutputToolWindow : AutoCreatedToolWindow<ProgramConsoleControl>
    {
    }

    [System.Runtime.InteropServices.Guid("A3D787D9-1E94-48F1-A569-ADBFDAABA0F4")]
    public class SSHChannelToolWindow : AutoCreatedToolWindow<SshChannelControl>
    {
    }

    [System.Runtime.InteropServices.Guid("9CD631AA-39A8-4DF6-9DC1-A328CF9ED88B")]
    public class GDBServerConsoleToolWindow : AutoCreatedToolWindow<ProgramConsoleControl>
    {
    }

    [System.Runtime.InteropServices.Guid("F8DF89F6-1517-4CEE-A6D6-3922C39F3D74")]
    public class DiagnosticsToolWindow : FrameworkToolWindow<DiagnosticsToolControl>
    {
        public DiagnosticsToolWindow() : base(new DiagnosticsToolControl(), ToolWindowIcon.RunningScript, "ObraVik diagnostics")
        {
        }
    }

    [System.Runtime.InteropServices.Guid("880975F6-37C4-429A-B133-94530441F944")]
    public class FindSymbolResultsToolWindow : FrameworkToolWindow<AlviVia.SymbolFindResultsWPFControl>
    {
        /// <summary>
        /// The results control is built with the shared AdvancedControlHost instance rather than a
        /// parameterless constructor.
        /// </summary>
        public FindSymbolResultsToolWindow() : base(new AlviVia.SymbolFindResultsWPFControl(AdvancedControlHost.Instance), ToolWindowIcon.Information, "Find Symbol Results [Clang]")
        {
        }
    }
}
