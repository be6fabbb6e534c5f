using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LanguageServiceInterfaces;

/// <summary>
/// Shows the results of symbol searches in the Find Symbol Results window: the places of the
/// symbols a go-to could not choose between, a global search (go to definition, find references)
/// as it runs, and a reference search. The package sets ControlFactory to open the window and hand
/// out its control; without one nothing is shown. Results are grouped by file; double-clicking a
/// place opens it.
/// </summary>
public class yn
{
	public Func<ISymbolFindResultsControl> ControlFactory;

	/// <summary>
	/// How often a running search is asked for its progress, in milliseconds.
	/// </summary>
	const int PollInterval = 200;

	/// <summary>
	/// Shows the places (declarations and definitions) of each symbol.
	/// </summary>
	internal void ShowSymbols(SourceFileManager.SymbolEntry[] symbols, SourceFileManager fileManager)
	{
		List<Place> places = new List<Place>();
		foreach (SourceFileManager.SymbolEntry symbol in symbols)
		{
			if (symbol.Overloads == null)
				continue;
			foreach (SymbolUtilities.SeedSymbol overload in symbol.Overloads)
				places.Add(new Place { File = overload.b, Offset = overload.d, Text = symbol.DisplayName });
		}
		fileManager.Backend.PostToUiThread(() => Show(places, fileManager));
	}

	/// <summary>
	/// Shows a global search while it runs (its progress; Cancel stops it) and then its results.
	/// </summary>
	internal void GoToDefinition(SourceFileManager fileManager, GlobalSymbolSearch search, MethodSignature signature)
	{
		ISymbolFindResultsControl control = OpenControl();
		if (control == null)
		{
			search.Cancel();
			return;
		}
		control.Cancel += (sender, e) => search.Cancel();
		Thread poller = new Thread(() =>
		{
			try
			{
				GlobalSymbolSearch.SearchProgress progress;
				while (!(progress = search.PollProgress(PollInterval)).IsComplete)
				{
					GlobalSymbolSearch.SearchProgress current = progress;
					fileManager.Backend.PostToUiThread(() => control.DisplayProgress(current.Message, current.Fraction, signature.Name));
				}
				List<Place> places = new List<Place>();
				if (progress.Items != null)
					foreach (SymbolUtilities.SymbolResult item in progress.Items)
						places.Add(new Place { File = item.FileName, Offset = item.b, Text = signature.Name });
				fileManager.Backend.PostToUiThread(() => Fill(control, places, fileManager));
			}
			catch (Exception ex)
			{
				CppEngine2.ReportException(ex, false);
			}
		});
		poller.IsBackground = true;
		poller.Start();
	}

	/// <summary>
	/// Shows the places a reference search finds once it is done.
	/// </summary>
	internal void ShowReferences(SourceFileManager fileManager, ReferenceSearch search, SourceFileManager.SymbolEntry symbol)
	{
		ISymbolFindResultsControl control = OpenControl();
		if (control == null)
		{
			search.Cancel();
			return;
		}
		control.Cancel += (sender, e) => search.Cancel();
		Thread poller = new Thread(() =>
		{
			ReferenceSearch.SearchResult result;
			while (!(result = search.Wait(PollInterval)).found)
			{
				GlobalSymbolSearch.SearchProgress current = result.searchState;
				fileManager.Backend.PostToUiThread(() => control.DisplayProgress(current.Message, current.Fraction, symbol.DisplayName));
			}
			if (result.error != null)
				CppEngine2.ReportException(result.error, false);
			List<Place> places = new List<Place>();
			if (result.result != null)
				foreach (ReferenceSet.Reference reference in result.result.AllReferences)
					places.Add(new Place { File = reference.File, Offset = reference.Offset, Text = reference.LineText ?? symbol.DisplayName });
			fileManager.Backend.PostToUiThread(() => Fill(control, places, fileManager));
		});
		poller.IsBackground = true;
		poller.Start();
	}

	ISymbolFindResultsControl OpenControl()
	{
		Func<ISymbolFindResultsControl> factory = ControlFactory;
		ISymbolFindResultsControl control = factory == null ? null : factory();
		if (control != null)
			control.ResetContent();
		return control;
	}

	void Show(List<Place> places, SourceFileManager fileManager)
	{
		ISymbolFindResultsControl control = OpenControl();
		if (control != null)
			Fill(control, places, fileManager);
	}

	static void Fill(ISymbolFindResultsControl control, List<Place> places, SourceFileManager fileManager)
	{
		control.HideProgressGUI();
		Dictionary<string, List<ISymbolFindResultsNode>> byFile = new Dictionary<string, List<ISymbolFindResultsNode>>(StringComparer.InvariantCultureIgnoreCase);
		List<string> files = new List<string>();
		foreach (Place place in places)
		{
			if (string.IsNullOrEmpty(place.File))
				continue;
			List<ISymbolFindResultsNode> nodes;
			if (!byFile.TryGetValue(place.File, out nodes))
			{
				byFile[place.File] = nodes = new List<ISymbolFindResultsNode>();
				files.Add(place.File);
			}
			nodes.Add(new PlaceNode(control, fileManager, place));
		}
		foreach (string file in files)
			control.AddSingleEntityRefs(new FileNode(control, file, byFile[file].ToArray()));
	}

	struct Place
	{
		public string File;
		public int Offset;
		public string Text;
	}

	/// <summary>
	/// A file with the places found in it.
	/// </summary>
	class FileNode : ISymbolFindResultsNode
	{
		readonly ISymbolFindResultsControl control;
		readonly string file;

		public FileNode(ISymbolFindResultsControl control, string file, ISymbolFindResultsNode[] places)
		{
			this.control = control;
			this.file = file;
			ChildNodes = places;
			TriggerTextUpdate();
		}

		public ColoredTextBlock[] Text { get; private set; }
		public int ImageIndex { get { return -1; } }
		public ISymbolFindResultsNode[] ChildNodes { get; private set; }

		public void OnDoubleClick()
		{
		}

		/// <summary>
		/// The file is named in full or by its name alone, as the window's setting says.
		/// </summary>
		public void TriggerTextUpdate()
		{
			Text = new ColoredTextBlock[] { new ColoredTextBlock { Text = control.ShowFullFilePaths ? file : Path.GetFileName(file) } };
		}
	}

	/// <summary>
	/// One place: its line and text; double-clicking it opens the file there.
	/// </summary>
	class PlaceNode : ISymbolFindResultsNode
	{
		readonly SourceFileManager fileManager;
		readonly Place place;
		readonly SourceSpan span;

		public PlaceNode(ISymbolFindResultsControl control, SourceFileManager fileManager, Place place)
		{
			this.fileManager = fileManager;
			this.place = place;
			span = fileManager.GetLineInfo(place.File, place.Offset);
			TriggerTextUpdate();
		}

		public ColoredTextBlock[] Text { get; private set; }
		public int ImageIndex { get { return -1; } }
		public ISymbolFindResultsNode[] ChildNodes { get { return null; } }

		public void OnDoubleClick()
		{
			fileManager.ShowDocument(place.File, span);
		}

		public void TriggerTextUpdate()
		{
			string line = span == null ? "" : (span.StartLine + 1) + ": ";
			Text = new ColoredTextBlock[] { new ColoredTextBlock { Text = line + place.Text } };
		}
	}
}
