/*
 * Runs a find-references query for a C/C++ symbol on a background thread and returns a
 * ReferenceSet. CreateSearch picks a subclass from the symbol's kind and scope. Start launches
 * Body, which calls the subclass's BuildResult, preloads the files found and publishes the outcome
 * into the shared SearchResult under syncLock. Project-wide variants build one or more
 * ReferenceTargets and run a GlobalSymbolSearch for each through PollSearch, which keeps progress
 * visible to Wait and stops when Cancel signals cancelEvent. Start must run exactly once before
 * Wait, since the constructor only creates the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal abstract class ReferenceSearch
{
	protected readonly ParseContext host;
	Thread _Thread;
	/// <summary>
	/// Shared with the worker thread. Every access after Start goes through syncLock, and Wait
	/// hands out a copy of this struct.
	/// </summary>
	protected SearchResult result;
	bool SaveAllFiles;
	protected abstract ReferenceSet BuildResult();
	/// <summary>
	/// Signalled by Cancel. Only PollSearch checks it, so LocalReferenceSearch runs to the end
	/// regardless.
	/// </summary>
	protected ManualResetEvent cancelEvent = new ManualResetEvent(false);
	protected object syncLock = new object();

	protected ReferenceSearch(ParseContext context)
	{
		host = context;
		_Thread = new Thread(Body);
	}

	public void Start(bool saveAllFiles)
	{
		SaveAllFiles = saveAllFiles;
		_Thread.Start();
	}

	/// <summary>
	/// Runs on the worker thread. Exceptions from BuildResult or Preload are stored in result.error
	/// instead of escaping the thread. found and result are set only when both calls succeed.
	/// </summary>
	private void Body()
	{
		ReferenceSet references;
		try
		{
			references = BuildResult();
			references.Preload(host.FileManager);
			lock (syncLock)
			{
				result.found = true;
				result.result = references;
			}
		}
		catch (Exception ex)
		{
			lock (syncLock)
			{
				result.error = ex;
			}
		}
	}

	public void Cancel()
	{
		cancelEvent.Set();
	}

	/// <summary>
	/// found becomes true whenever the thread finished in time, including when it failed, so
	/// callers tell success from failure by checking result and error. On timeout the copy may
	/// carry partial progress in searchState.
	/// </summary>
	public SearchResult Wait(int timeoutMs)
	{
		bool bCompleted = _Thread.Join(timeoutMs);
		lock (syncLock)
		{
			if (bCompleted)
				result.found = true;
			return result;
		}
	}

	public static ReferenceSearch CreateForSymbol(ParseContext context, SourceFileManager.SymbolEntry entry)
	{
		// Wraps the entry in a minimal expression with empty text, its symbol index and entity id,
		// then searches the whole type hierarchy for declarations rather than references.
		ShortParsedExpression expression = new ShortParsedExpression(new SymbolReference(0, (uint)entry.Info.Index, 0u), default(ReferenceQuery), "", new EntityInfo.Entity(entry.Info.Id, (string)null));
		return new TypeHierarchySearch(context, expression, true);
	}

	public static ReferenceSearch CreateSearch(ParseContext context, ShortParsedExpression expression, TextPoint position, bool searchAllFiles, out bool localOnly)
	{
		// localOnly is true only for a function searched without searchAllFiles from a source
		// file. Such functions and every non-global symbol go to LocalReferenceSearch. Other
		// symbols are dispatched by kind, and kinds not listed go to ProjectReferenceSearch.
		if (!searchAllFiles && expression.SymbolRef.GetKind() == SymbolKind.Function)
			localOnly = context.IsSourceFile;
		else
			localOnly = false;

		if (!expression.SymbolRef.IsGlobal() || localOnly)
			return new LocalReferenceSearch(context, expression, position);

		switch (expression.SymbolRef.GetKind())
		{
			case SymbolKind.Macro:
				return new FirstTargetSearch(context, expression);
			case SymbolKind.Method:
			case SymbolKind.VirtualMethod:
				return new TypeHierarchySearch(context, expression, false);
			case SymbolKind.Class:
			case SymbolKind.Struct:
				return new SymbolLookupSearch(context, expression);
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
				return new DeclarationIndexSearch(context, expression);
			default:
				return new ProjectReferenceSearch(context, expression);
		}
	}

	private class LocalReferenceSearch : ReferenceSearch
	{
		private ShortParsedExpression expression;
		private TextPoint position;

		public LocalReferenceSearch(ParseContext context, ShortParsedExpression expression, TextPoint position)
			: base(context)
		{
			this.expression = expression;
			this.position = position;
		}

		protected override ReferenceSet BuildResult()
		{
			ReferenceSet references = new ReferenceSet();
			// Resolves the symbols at the cursor again and takes the overloads of the first one
			// whose id matches the expression's entity. If nothing matches, the set stays empty.
			SourceFileManager.SymbolEntry[] symbols = host.FindSymbolsAt(position, CompletionMode.TokenKind.Identifier, null, false, ScanMode.Exact, ScanOptions.Default, true, ParseContext.SymbolLookupMode.Normal);
			if (symbols != null)
			{
				foreach (SourceFileManager.SymbolEntry symbol in symbols)
				{
					if (symbol.Info.Id == expression.Entity.Id)
					{
						references.AddReferences(expression.Entity.GetDisplayName(), expression.Text, expression.SymbolRef.GetKind(), symbol.Overloads, this.SaveAllFiles);
						break;
					}
				}
			}
			return references;
		}
	}

	private class ProjectReferenceSearch : ReferenceSearch
	{
		protected readonly ShortParsedExpression context;

		public ProjectReferenceSearch(ParseContext host, ShortParsedExpression expression)
			: base(host)
		{
			context = expression;
		}

		protected virtual ReferenceTarget[] BuildTargets()
		{
			SymbolUtilities.SearchOptions options = new SymbolUtilities.SearchOptions { Id = context.Entity.Id };
			GlobalSymbolSearch.SearchRequest request = new GlobalSymbolSearch.SearchRequest { options = options, language = LanguageKind.References };
			return new ReferenceTarget[] { new ReferenceTarget { query = request, kind = context.SymbolRef.GetKind(), name = context.Entity.GetDisplayName() } };
		}

		protected override ReferenceSet BuildResult()
		{
			ReferenceSet references = new ReferenceSet();
			ReferenceTarget[] targets = BuildTargets();
			if (targets != null)
			{
				for (int i = 0; i < targets.Length; i++)
				{
					GlobalSymbolSearch search = new GlobalSymbolSearch(targets[i].query, host.FileManager, host.Engine.Settings.Indexing.Search.FindReferencesScope, null);
					GlobalSymbolSearch.SearchProgress progress = PollSearch(search);
					// An incomplete search means PollSearch saw a cancel. That abandons every
					// target, including those already gathered.
					if (!progress.IsComplete)
						return null;

					references.AddReferences(targets[i].name, context.Text, targets[i].kind, FunctionalHelpers.Select<SymbolUtilities.SymbolResult, SymbolUtilities.SeedSymbol>(progress.Items, item => item.ToSeed()), this.SaveAllFiles);
				}
			}
			return references;
		}

		/// <summary>
		/// Polls in slices of GoToDefinitionTimeout until the search completes. Between slices it
		/// checks cancelEvent without waiting. If it is set, it cancels the search and returns the
		/// incomplete progress; otherwise it publishes the progress for a concurrent Wait.
		/// </summary>
		protected GlobalSymbolSearch.SearchProgress PollSearch(GlobalSymbolSearch search)
		{
			while (true)
			{
				GlobalSymbolSearch.SearchProgress progress = search.PollProgress(host.Engine.Settings.Indexing.Search.GoToDefinitionTimeout);
				if (progress.IsComplete)
					return progress;

				if (cancelEvent.WaitOne(0, false))
				{
					search.Cancel();
					return progress;
				}

				lock (syncLock)
				{
					this.result.searchState = progress;
				}
			}
		}

		public struct ReferenceTarget
		{
			public GlobalSymbolSearch.SearchRequest query;
			public SymbolKind kind;
			public string name;

			public ReferenceTarget(EntityDetails.EntityDetailItem item, EntityInfo.Entity entity)
			{
				this.query = new GlobalSymbolSearch.SearchRequest { options = new SymbolUtilities.SearchOptions { Id = entity.Id }, language = LanguageKind.References };
				this.kind = item.Kind;
				this.name = entity.GetDisplayName();
			}
		}
	}

	private class FirstTargetSearch : ProjectReferenceSearch
	{
		public FirstTargetSearch(ParseContext host, ShortParsedExpression expression)
			: base(host, expression)
		{
		}

		/// <summary>
		/// The base always returns one element, so index 0 exists. Only that target's language is
		/// switched, to macro references.
		/// </summary>
		protected override ReferenceTarget[] BuildTargets()
		{
			ReferenceTarget[] targets = base.BuildTargets();
			if (targets != null)
				targets[0].query.language = LanguageKind.MacroReferences;
			return targets;
		}
	}

	private class TypeHierarchySearch : ProjectReferenceSearch
	{
		private bool findDeclarations;

		public TypeHierarchySearch(ParseContext host, ShortParsedExpression expression, bool findDeclarations = false)
			: base(host, expression)
		{
			this.findDeclarations = findDeclarations;
		}

		/// <summary>
		/// Breadth-first walk that queries both derived and base symbols of each node and queues
		/// every hit, so it reaches the whole connected hierarchy. Starting at B, whose base A has
		/// another child C, it visits B, then A, then C. visited, keyed by Id, stops repeats and
		/// cycles.
		/// </summary>
		protected override ReferenceTarget[] BuildTargets()
		{
			SymbolUtilities.SearchOptions start = new SymbolUtilities.SearchOptions { Id = context.Entity.Id, Scope = context.Entity.Scope };
			Dictionary<string, SymbolUtilities.SearchOptions> visited = new Dictionary<string, SymbolUtilities.SearchOptions>();
			Queue<SymbolUtilities.SearchOptions> queue = new Queue<SymbolUtilities.SearchOptions>();
			queue.Enqueue(start);

			while (queue.Count > 0)
			{
				SymbolUtilities.SearchOptions options = queue.Dequeue();
				if (visited.ContainsKey(options.Id))
					continue;

				visited[options.Id] = options;
				for (int pass = 0; pass < 2; pass++)
				{
					GlobalSymbolSearch search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest { options = options, language = pass == 0 ? LanguageKind.DerivedSymbols : LanguageKind.BaseSymbols }, host.FileManager, host.Engine.Settings.Indexing.Search.FindReferencesScope, null);
					GlobalSymbolSearch.SearchProgress progress = PollSearch(search);
					if (!progress.IsComplete)
						return null;

					if (progress.Items != null)
					{
						foreach (SymbolUtilities.SymbolResult item in progress.Items)
							queue.Enqueue(item.ToSearchOptions());
					}
				}
			}

			// Entries with different ids can share a GetKey value. Only the last of them is kept,
			// so each key yields one target.
			Dictionary<string, SymbolUtilities.SearchOptions> unique = new Dictionary<string, SymbolUtilities.SearchOptions>();
			foreach (SymbolUtilities.SearchOptions options in visited.Values)
				unique[options.GetKey()] = options;

			return FunctionalHelpers.ToArray<ReferenceTarget>(FunctionalHelpers.Select<SymbolUtilities.SearchOptions, ReferenceTarget>(unique.Values, CreateTarget));
		}

		/// <summary>
		/// findDeclarations switches to declaration queries. Each target keeps the starting
		/// symbol's kind but takes its own name.
		/// </summary>
		private ReferenceTarget CreateTarget(SymbolUtilities.SearchOptions options)
		{
			return new ReferenceTarget
			{
				query = new GlobalSymbolSearch.SearchRequest { options = options, language = findDeclarations ? LanguageKind.Declarations : LanguageKind.References },
				kind = context.SymbolRef.GetKind(),
				name = options.GetName()
			};
		}
	}

	private class SymbolLookupSearch : ProjectReferenceSearch
	{
		public SymbolLookupSearch(ParseContext host, ShortParsedExpression expression)
			: base(host, expression)
		{
		}

		/// <summary>
		/// Reads the relation data of the file behind the current search context. The symbol's own
		/// entity becomes a reference target, and each constructor or destructor listed in its
		/// relations adds another. If the data or the symbol is missing, it falls back to the
		/// single default target.
		/// </summary>
		protected override ReferenceTarget[] BuildTargets()
		{
			List<ReferenceTarget> targets = new List<ReferenceTarget>();
			using (SearchContext.SearchContextHandle handle = host.AcquireSearchContext(null, null, false))
			{
				DiagnosticsFile file = handle?.Owner?.Owner;
				if (file != null && file.RdbInfo != null && file.RdbInfo.Entities != null && file.RdbInfo.Relations != null)
				{
					uint id = FindSymbolId(file);
					if (id != uint.MaxValue)
					{
						EntityInfo.Entity entity;
						if (file.RdbInfo.Entities.TryGetValue(id, out entity))
						{
							targets.Clear();
							targets.Add(new ReferenceTarget
							{
								query = new GlobalSymbolSearch.SearchRequest { options = new SymbolUtilities.SearchOptions { Id = entity.Id }, language = LanguageKind.References },
								kind = context.SymbolRef.GetKind(),
								name = context.Entity.GetDisplayName()
							});
						}

						EntityDetails details;
						if (file.RdbInfo.Relations.Entries.TryGetValue(id, out details) && details.Items != null)
						{
							foreach (EntityDetails.EntityDetailItem item in details.Items)
							{
								if (item.Kind == SymbolKind.Constructor || item.Kind == SymbolKind.Destructor)
								{
									if (file.RdbInfo.Entities.TryGetValue(item.Id, out entity))
										targets.Add(new ReferenceTarget(item, entity));
								}
							}
						}
					}
				}

				if (targets.Count == 0)
					return base.BuildTargets();
				return targets.ToArray();
			}
		}

		/// <summary>
		/// Linear scan of the entity table for the key whose entity has the expression's id.
		/// Returns uint.MaxValue when none matches.
		/// </summary>
		protected virtual uint FindSymbolId(DiagnosticsFile file)
		{
			uint id = uint.MaxValue;
			foreach (KeyValuePair<uint, EntityInfo.Entity> pair in file.RdbInfo.Entities)
			{
				if (pair.Value.Id == context.Entity.Id)
				{
					id = pair.Key;
					break;
				}
			}
			return id;
		}
	}

	private class DeclarationIndexSearch : SymbolLookupSearch
	{
		public DeclarationIndexSearch(ParseContext host, ShortParsedExpression expression)
			: base(host, expression)
		{
		}

		/// <summary>
		/// Maps the symbol's own key to the key of the first relation entry that lists it as an
		/// item. The base BuildTargets then works from that owning entity and its constructors and
		/// destructors. Returns uint.MaxValue when either lookup fails.
		/// </summary>
		protected override uint FindSymbolId(DiagnosticsFile file)
		{
			uint id = base.FindSymbolId(file);
			if (id == uint.MaxValue)
				return id;

			foreach (KeyValuePair<uint, EntityDetails> pair in file.RdbInfo.Relations.Entries)
			{
				if (pair.Value.Items == null)
					continue;

				EntityDetails.EntityDetailItem[] items = pair.Value.Items;
				for (int i = 0; i < items.Length; i++)
				{
					if (items[i].Id == id)
						return pair.Key;
				}
			}
			return uint.MaxValue;
		}
	}

	/// <summary>
	/// Snapshot given out by Wait. found with result means success, error holds a failure, and
	/// searchState holds the latest progress of a running global search.
	/// </summary>
	public struct SearchResult
	{
		public bool found;
		public ReferenceSet result;
		public GlobalSymbolSearch.SearchProgress searchState;
		public Exception error;
	}
}
