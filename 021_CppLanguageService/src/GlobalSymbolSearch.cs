/*
 * Runs a symbol search over the starting project and then, one project at a time, over further
 * projects chosen by the search mode; the caller drives it by calling PollProgress repeatedly.
 * Each poll waits on the active operation. If it is still pending, the poll returns a progress
 * snapshot; if it is done, the poll collects its results (and, for Files searches, its definition
 * keys), disposes it and starts the next project's operation. The operation field is the state
 * shared with Cancel, so both change it under syncRoot. When no project remains, seed symbols fill
 * in for an empty result and a completed snapshot is returned.
 */
using CppLanguageService;
using System;
using System.Collections.Generic;
using System.IO;

internal class GlobalSymbolSearch
{
	/// <summary>
	/// Value returned by each poll: either an in-progress report built from the operation status,
	/// or a completed snapshot carrying the collected items and keys.
	/// </summary>
	public struct SearchProgress
	{
		public bool IsComplete;

		public List<SymbolUtilities.SymbolResult> Items;

		public IEnumerable<GlobalSymbolSearch.SymbolKey> Keys;

		public SymbolUtilities.SymbolSearchOperation.SearchStatus Status;

		public double Fraction;

		public string Message;

		public SearchProgress(SymbolUtilities.SymbolSearchOperation.SearchStatus status, string projectLabel)
		{
			this.Status = status;
			this.IsComplete = false;
			this.Items = null;
			this.Keys = null;
			// Fraction is computed only when d is nonzero and a is below it, e.g. a=3 and d=12
			// give 0.25; otherwise it is -1, and a equal to d also yields -1.
			if (status.d != 0 && status.a < status.d)
			{
				this.Fraction = (double)status.a / (double)status.d;
			}
			else
			{
				this.Fraction = -1.0;
			}
			this.Message = null;
			// The message depends on phase b, and when c is set only its file-name part is shown,
			// e.g. a c of src/a.cpp while building reads "Building a.cpp ...".
			switch (status.b)
			{
			case CppEngine.SymbolSearchPhase.sspAccessingCache:
				this.Message = "Accessing cache...";
				break;
			case CppEngine.SymbolSearchPhase.sspBuildingFiles:
				this.Message = (string.IsNullOrEmpty(status.c) ? "Building files..." : ("Building " + Path.GetFileName(status.c) + " ..."));
				break;
			case CppEngine.SymbolSearchPhase.sspUpdatingCache:
				this.Message = (string.IsNullOrEmpty(status.c) ? "Updating cache..." : ("Caching " + Path.GetFileName(status.c) + " ..."));
				break;
			case CppEngine.SymbolSearchPhase.sspCheckingNonCachedFiles:
				this.Message = (string.IsNullOrEmpty(status.c) ? "Finalizing..." : ("Checking " + Path.GetFileName(status.c) + " ..."));
				break;
			default:
				this.Message = "Loading...";
				break;
			}
		}
	}

	/// <summary>
	/// A definition location used as a dictionary key, so repeated file/line/column triples
	/// collapse into one entry.
	/// </summary>
	public struct SymbolKey
	{
		public int Column;

		public int Line;

		public FileIdentifier FileId;
	}

	public struct SearchRequest
	{
		public SymbolUtilities.SearchOptions options;

		public LanguageKind language;

		public SymbolUtilities.SourceFile[] sources;
	}

	private readonly GlobalSymbolSearch.SearchRequest request;

	private SymbolUtilities.SymbolSearchOperation operation;

	/// <summary>
	/// Guards the operation field, which both PollProgress and Cancel replace and dispose.
	/// </summary>
	private object syncRoot = new object();

	/// <summary>
	/// Set once no further project is to be searched, or by Cancel; after that PollProgress only
	/// builds the completed snapshot.
	/// </summary>
	private bool finished;

	private readonly SourceFileManager fileManager;

	private readonly SymbolUtilities.SeedSymbol[] seedSymbols;

	/// <summary>
	/// True only for header-and-source searches; then further projects are searched only while no
	/// results have been found.
	/// </summary>
	public readonly bool useCache;

	private List<SymbolUtilities.SymbolResult> results = new List<SymbolUtilities.SymbolResult>();

	private List<string> projectPaths;

	/// <summary>
	/// Index of the next path in projectPaths to try, so the project being searched sits one slot
	/// back.
	/// </summary>
	private int projectIndex;

	private CppLanguageServiceSettings.ProjectSearchMode searchMode;

	private SourceFileManager currentProject;

	/// <summary>
	/// Only the keys are read, exposed through the completed snapshot.
	/// </summary>
	private Dictionary<GlobalSymbolSearch.SymbolKey, bool> definitionKeys = new Dictionary<GlobalSymbolSearch.SymbolKey, bool>();

	public SourceFileManager CurrentProject => this.currentProject;

	public string ProjectLabel
	{
		get
		{
			// Before any extra project has started this index is -1, which gives an empty label
			// for the starting project.
			int index = projectIndex - 1;
			if (projectPaths == null || index < 0 || index >= projectPaths.Count)
			{
				return "";
			}
			return "(" + System.IO.Path.GetFileNameWithoutExtension(this.projectPaths[index]) + ") ";
		}
	}

	public GlobalSymbolSearch(GlobalSymbolSearch.SearchRequest request, SourceFileManager fileManager, CppLanguageServiceSettings.ProjectSearchMode searchMode, SymbolUtilities.SeedSymbol[] seedSymbols)
	{
		this.request = request;
		this.fileManager = fileManager;
		// request must already be assigned because StartSearch passes it on; the first operation
		// starts here, so construction throws if it cannot begin.
		this.operation = this.StartSearch(fileManager);
		this.seedSymbols = seedSymbols;
		this.useCache = (request.language == LanguageKind.HEADER_AND_SOURCE);
		this.searchMode = searchMode;
	}

	/// <summary>
	/// Builds the extra project list once, lazily; modes other than the two handled leave it empty.
	/// The starting project's own path is removed so it is not searched twice.
	/// </summary>
	private void LoadProjectList()
	{
		if (this.projectPaths != null)
		{
			return;
		}
		this.projectPaths = new List<string>();
		string[] paths = null;
		switch (this.searchMode)
		{
		case CppLanguageServiceSettings.ProjectSearchMode.EntireSolution:
			paths = this.fileManager.Backend.projectManager.GetProjectPaths();
			break;
		case CppLanguageServiceSettings.ProjectSearchMode.ReferencedProjects:
			paths = this.fileManager.GetProjectIncludes();
			break;
		}
		if (paths != null)
		{
			this.projectPaths.AddRange(paths);
		}
		this.projectPaths.Remove(this.fileManager.FilePath);
	}

	private SymbolUtilities.SymbolSearchOperation StartSearch(SourceFileManager project)
	{
		this.currentProject = project;
		SymbolUtilities.SymbolSearchOperation started = project.AcquireDocumentHandle(this.request);
		if (started == null)
		{
			throw new Exception("Failed to start global symbol search operation");
		}
		return started;
	}

	public GlobalSymbolSearch.SearchProgress PollProgress(int timeout)
	{
		if (!this.finished)
		{
			SymbolUtilities.SymbolSearchOperation current = this.operation;
			if (current != null)
			{
				// The wait happens outside the lock so Cancel is not held up by it; the lock then
				// checks that operation was not replaced or cleared meanwhile, and if it was, an
				// empty default snapshot is returned.
				bool done = current.g(timeout);
				lock (this.syncRoot)
				{
					if (this.operation != current)
					{
						return default(GlobalSymbolSearch.SearchProgress);
					}
					if (!done)
					{
						return new GlobalSymbolSearch.SearchProgress(current.c(), this.ProjectLabel);
					}
					SymbolUtilities.SymbolResult[] found = current.j();
					if (found != null)
					{
						this.results.AddRange(found);
					}
					if (this.request.language == LanguageKind.Files)
					{
						byte[] keyData = current.a();
						// Each 12-byte record holds three Int32 values read as file id, line and
						// column, and a buffer whose length is not a multiple of 12 is ignored
						// whole; e.g. 24 bytes give two keys, the second read at offsets 12, 16
						// and 20.
						if (keyData != null && keyData.Length % 12 == 0)
						{
							int count = keyData.Length / 12;
							for (int i = 0; i < count; i++)
							{
								GlobalSymbolSearch.SymbolKey key = new GlobalSymbolSearch.SymbolKey
								{
									FileId = (FileIdentifier)BitConverter.ToInt32(keyData, i * 12),
									Line = BitConverter.ToInt32(keyData, i * 12 + 4),
									Column = BitConverter.ToInt32(keyData, i * 12 + 8)
								};
								this.definitionKeys[key] = true;
							}
						}
					}
					// Disposed and cleared under the lock so Cancel will not touch the finished
					// operation again.
					current.Dispose();
					this.operation = null;
				}
			}
			// With the cache, any result so far ends the search; otherwise the next path that
			// resolves to a SourceFileManager is started and its initial status returned, while
			// unresolved paths are skipped.
			if (!this.useCache || this.results.Count == 0)
			{
				this.LoadProjectList();
				while (this.projectIndex < this.projectPaths.Count)
				{
					SourceFileManager project = this.fileManager.Backend.projectManager.GetBackEndForProject(this.projectPaths[this.projectIndex++]) as SourceFileManager;
					if (project != null)
					{
						SymbolUtilities.SymbolSearchOperation next = this.StartSearch(project);
						lock (this.syncRoot)
						{
							this.operation = next;
						}
						return new GlobalSymbolSearch.SearchProgress(this.operation.c(), this.ProjectLabel);
					}
				}
			}
			this.finished = true;
		}
		// Seeds stand in only when nothing was found; later polls see a non-empty results list, so
		// seeds are added at most once.
		if (this.results.Count == 0 && this.seedSymbols != null && this.seedSymbols.Length != 0)
		{
			SymbolUtilities.SeedSymbol[] seeds = this.seedSymbols;
			foreach (SymbolUtilities.SeedSymbol seed in seeds)
			{
				this.results.Add(new SymbolUtilities.SymbolResult
				{
					FileName = seed.b,
					b = seed.d
				});
			}
		}
		return new GlobalSymbolSearch.SearchProgress
		{
			IsComplete = true,
			Items = this.results,
			Keys = this.definitionKeys.Keys
		};
	}

	/// <summary>
	/// Stops and disposes an active operation, ignoring errors from either call, and marks the
	/// search finished; with no active operation it changes nothing, so a later poll can still
	/// start further projects.
	/// </summary>
	public void Cancel()
	{
		lock (this.syncRoot)
		{
			if (this.operation != null)
			{
				try
				{
					this.operation.d();
					this.operation.Dispose();
				}
				catch
				{
				}
				this.operation = null;
				this.finished = true;
			}
		}
	}
}
