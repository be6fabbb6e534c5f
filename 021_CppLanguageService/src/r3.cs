using System.Collections.ObjectModel;
using GalleRio.IntelliSense;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The data behind the header discovery bar (018's IHeaderDiscoveryBarDataProvider) for the
/// document whose view last got the focus: the headers its parse could not find and the
/// directories found to hold them. The engine gives no missing-header query, so a search finds
/// none and ends as DoneWithNoMissing.
/// </summary>
internal class r3 : IHeaderDiscoveryBarDataProvider
{
	readonly CppEngine2 engine;
	ParseContext current;

	public r3(CppEngine2 engine)
	{
		this.engine = engine;
		MissingFileEntries = new ObservableCollection<MissingHeaderFileEntry>();
		DiscoveredDirEntries = new ObservableCollection<DiscoveredDirEntry>();
	}

	public ObservableCollection<MissingHeaderFileEntry> MissingFileEntries { get; private set; }

	public ObservableCollection<DiscoveredDirEntry> DiscoveredDirEntries { get; private set; }

	public HeaderDiscoveryState CurrentState { get; private set; }

	public int DirectoryAddMode { get; set; }

	/// <summary>
	/// Directories can be added to the build settings of a document that belongs to a project.
	/// </summary>
	public bool CanModifyBuildSettings
	{
		get { return current != null && current.ProjectFile != null; }
	}

	public string StatusText
	{
		get
		{
			switch (CurrentState)
			{
				case HeaderDiscoveryState.Searching:
					return "Searching for missing headers...";
				case HeaderDiscoveryState.DoneWithMissing:
					return MissingFileEntries.Count + " header file(s) could not be found";
				case HeaderDiscoveryState.DoneWithNoMissing:
					return "All header files were found";
				default:
					return "";
			}
		}
	}

	/// <summary>
	/// A view got the focus (CppEngine2.CloseView): the bar now describes its document.
	/// </summary>
	public void z(IVsTextView view, ParseContext context)
	{
		current = context;
		d();
	}

	/// <summary>
	/// Searches again for the current document: inactive while discovery is off or no document
	/// has the focus.
	/// </summary>
	public void d()
	{
		MissingFileEntries.Clear();
		DiscoveredDirEntries.Clear();
		if (current == null || !engine.EnableHeaderDiscovery)
			CurrentState = HeaderDiscoveryState.Inactive;
		else
			CurrentState = MissingFileEntries.Count == 0 ? HeaderDiscoveryState.DoneWithNoMissing : HeaderDiscoveryState.DoneWithMissing;
	}
}
