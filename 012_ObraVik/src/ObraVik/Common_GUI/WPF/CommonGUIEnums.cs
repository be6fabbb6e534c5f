namespace ObraVik.Common_GUI.WPF
{
	public enum GDBTimeoutType { NormalCommand, DisassemblyCommand, BreakIn, SourceFilesCommand }

	public enum IntroWindowMode { Start, Continue, Done }

	public enum MSBuildDirectoryState { Relative, AbsoluteCached, AbsoluteMapped, AbsoluteMissing }

	/// <summary>
	/// Queued and Running come before the three end states.
	/// </summary>
	public enum TrackableTaskStatus { Queued, Skipped, Running, Succeeded, Failed }
}
