/*
 * Declares tool windows that each bind one control type to its own window GUID, grouped into
 * engine, profiling and variables regions. Most derive from AutoCreatedToolWindow and name the
 * control only as a type argument, with empty constructors. RealTimeWatchToolWindow instead
 * derives from FrameworkToolWindow, so it builds its control itself and passes an icon and
 * caption.
 */
using System.Runtime.InteropServices;

namespace ObraVik.VSPackage
{
	#region CPPEngine-related panes
	/// <summary>
	/// The attribute is spelled fully qualified but is the same Guid attribute the other windows
	/// use.
	/// </summary>
	[System.Runtime.InteropServices.Guid("0A5939C4-2215-493F-815D-DD3AD6DD4669")]
	public class LogCatToolWindow : AutoCreatedToolWindow<LogCatControl>
	{
		public LogCatToolWindow()
		{
		}
	}

	[Guid("BDEF7319-086F-422E-A187-51B477276E17")]
	public class PreprocessorLensToolWindow : AutoCreatedToolWindow<FirstControlToolWindow>
	{
		public PreprocessorLensToolWindow()
		{
		}
	}

	[Guid("044FF926-9549-4D27-94E2-A3579D7E4931")]
	public class TreeBrowserToolWindow : AutoCreatedToolWindow<SecondControlToolWindow>
	{
		public TreeBrowserToolWindow()
		{
		}
	}

	[Guid("B3375F6F-B117-40B4-828B-369B289F2CCD")]
	public class AndroidFileManagerToolWindow : AutoCreatedToolWindow<AndroidFileManagerControl>
	{
		public AndroidFileManagerToolWindow()
		{
		}
	}

	[Guid("C90B62F4-04C4-4828-BBBB-751FDD5ABCFE")]
	public class EmbeddedRegistersToolWindow : AutoCreatedToolWindow<EmbeddedRegisterControl>
	{
		public EmbeddedRegistersToolWindow()
		{
		}
	}

	[Guid("8AA01D7B-D19C-4F31-BA38-1B41234A4D0F")]
	public class VisualWatchToolWindow : AutoCreatedToolWindow<VisualWatchControl>
	{
		public VisualWatchToolWindow()
		{
		}
	}

	[Guid("C043A459-3151-4981-ACEF-BD3C942B71B2")]
	public class RawTerminalToolWindow : AutoCreatedToolWindow<RawTerminalControl>
	{
		public RawTerminalToolWindow()
		{
		}
	}

	[Guid("5A083B6B-1D10-4EBB-BF56-E30FBC2593CF")]
	public class MemoryExplorerToolWindow : AutoCreatedToolWindow<MemoryExplorerControl>
	{
		public MemoryExplorerToolWindow()
		{
		}
	}
	#endregion

	#region Profiling
	[Guid("7D4A5C7B-2258-43BE-8984-DA9C301D6A70")]
	public class ProfilerToolWindow : AutoCreatedToolWindow<ProfilerControl>
	{
		public ProfilerToolWindow()
		{
		}
	}

	[Guid("3CFDC66F-5F6C-4AC2-A2A2-5DEB198419CE")]
	public class ProfilingReportsToolWindow : AutoCreatedToolWindow<ProfilingReportsControl>
	{
		public ProfilingReportsToolWindow()
		{
		}
	}
	#endregion

	#region Variables

	[Guid("93680383-BCB3-4107-8C9C-502C2D01F8D1")]
	public class LiveVariablesToolWindow : AutoCreatedToolWindow<LiveVariablesControl>
	{
		public LiveVariablesToolWindow()
		{
		}
	}

	/// <summary>
	/// Unlike its neighbours, this window supplies the control instance, the real-time-watch icon
	/// and the caption "Real-time watch" to the base constructor.
	/// </summary>
	[Guid("1CA61259-D8E4-4727-8051-9D93A9A144B6")]
	public class RealTimeWatchToolWindow : FrameworkToolWindow<ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.RealTimeWatchToolControl>
	{
		public RealTimeWatchToolWindow()
			: base(new ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.RealTimeWatchToolControl(), GalleRio.GUI.ToolWindowIcon.RealTimeWatch, "Real-time watch")
		{
		}
	}

	#endregion
}
