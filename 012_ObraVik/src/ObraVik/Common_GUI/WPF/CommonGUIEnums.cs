namespace ObraVik.Common_GUI.WPF
{
	public enum GDBTimeoutType { NormalCommand, DisassemblyCommand, BreakIn, SourceFilesCommand }

#if OTHER_VERSION // other version: IntroWindow.xaml.cs's IntroWindowMode is built
	public enum IntroWindowMode { Start, Continue, Done }
#endif

	public enum MSBuildDirectoryState { Relative, AbsoluteCached, AbsoluteMapped, AbsoluteMissing }

	/// <summary>
	/// Queued and Running come before the three end states.
	/// </summary>
	public enum TrackableTaskStatus { Queued, Skipped, Running, Succeeded, Failed }
}
