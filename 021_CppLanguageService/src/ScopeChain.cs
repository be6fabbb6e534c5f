using System;
using System.Collections.Generic;

/// <summary>
/// Linked list of nested scopes, each of which finds its own boundary offsets in the parsed file on
/// demand.
/// </summary>
class ScopeChain
{
	private List<ScopeBoundary> boundaries;

	public ScopeChain Next;

	public ScopeChain Previous;

	public readonly s11.j Source;

	private EntityInfo.d.ClassBounds bounds = new EntityInfo.d.ClassBounds(uint.MaxValue, 0, 0);

	public ScopeChain(s11.j scope)
	{
		Source = scope;
	}

	/// <summary>
	/// Global scope node: it takes its label and path from the arguments rather than from a parsed
	/// scope.
	/// </summary>
	public ScopeChain(string sourceFilePath)
	{
		Source.b = "(global scope)";
		Source.a = sourceFilePath;
	}

	/// <summary>
	/// The result is cached on first call; later calls return it regardless of context or
	/// restOfTheLineOffset.
	/// </summary>
	public KeyValuePair<List<ScopeBoundary>, EntityInfo.d.ClassBounds> GetBoundaries(ParseContext context, int restOfTheLineOffset)
	{
		if (this.boundaries != null)
			return new KeyValuePair<List<ScopeBoundary>, EntityInfo.d.ClassBounds>(this.boundaries, bounds);

		string sourcePath = Source.a;

		if (string.IsNullOrEmpty(sourcePath))
			sourcePath = context.b1;

		SourceFileManager.SourceBuffer content = context.f1.GetFileContent(sourcePath);
		using (var search = context.f1.CheckSourceErrors(context.j5, sourcePath, RdbKind.Full, content))
		{
			var file = search?.Owner;
			// Each of these tables is used below, so a missing one is treated as a failed parse.
			if (file == null || file.RdbInfo == null || file.RdbInfo.h == null || file.RdbInfo.n == null || file.RdbInfo.o == null)
				throw new Exception("Failed to parse " + context.b1);

			this.boundaries = new List<ScopeBoundary>();

			var visitedTokens = new Dictionary<uint, bool>();
			EntityInfo.c.EntityDetails ast_root;

			if (Source.e == null)
			{
				ast_root = file.RdbInfo.h.b;
			}
			else
			{
				uint node = uint.MaxValue;
				foreach (var entry in file.RdbInfo.o)
				{
					if (entry.Value.e == Source.e)
					{
						node = entry.Key;
						break;
					}
				}
				if (node == uint.MaxValue)
					throw new Exception("Failed to locate '" + Source.e + "' in " + context.b1);

				file.RdbInfo.h.f.TryGetValue(node, out ast_root);
			}

			if (ast_root.d != null)
				foreach (var child in ast_root.d)
					visitedTokens[child.a] = true;

			if (Source.e != null)
			{
				foreach (var range in file.RdbInfo.n.c)
				{
					// Picks the first range of the matching kind that encloses the scope's offset
					// Source.d.
					if (range.c == ast_root.c && range.d <= Source.d && range.a >= Source.d)
					{
						bounds = range;
						break;
					}
				}
			}

			bool sameFile = SymbolUtilities.o2(Source.a, context.b1);
			int num = 0;
			// num skips ranges that begin inside one already handled, so only outermost ranges are
			// used.
			foreach (var item in file.RdbInfo.n.c)
			{
				if (visitedTokens.ContainsKey(item.c) && item.d >= num)
				{
					num = item.a;
					if (Source.e == null || (item.d >= Source.d && (bounds.c == uint.MaxValue || (item.d >= bounds.d && item.a <= bounds.a))))
					{
						if (this.boundaries.Count == 0)
						{
							// In the edited file, offsets at or after restOfTheLineOffset are
							// skipped; only the first kept range contributes a start boundary.
							if (!sameFile || item.d < restOfTheLineOffset)
								this.boundaries.Add(new ScopeBoundary { Offset = item.d, IsStart = true });
						}
						if (!sameFile || item.a < restOfTheLineOffset)
							this.boundaries.Add(new ScopeBoundary { Offset = item.a, IsStart = false });
					}
				}
			}

			if (this.boundaries.Count == 0)
			{
				// With nothing found, the global scope reaches to int.MaxValue, meaning the end of
				// the file.
				if (Source.e == null)
					this.boundaries.Add(new ScopeBoundary { Offset = int.MaxValue, IsStart = false });
				else
				{
					foreach (var item in file.RdbInfo.n.c)
					{
						if (item.c == ast_root.c)
							this.boundaries.Add(new ScopeBoundary { Offset = item.a, IsStart = true });
					}
				}
			}

			return new KeyValuePair<List<ScopeBoundary>, EntityInfo.d.ClassBounds>(this.boundaries, bounds);
		}
	}

	/// <summary>
	/// Builds a chain of nested scopes, optionally terminated by the global scope
	/// </summary>
	public static ScopeChain Build(s11.j[] scopes, bool insertGlobalScope, string editedFileName)
	{
		ScopeChain last = null;
		ScopeChain first = null;

		foreach (s11.j scope in scopes)
		{
			ScopeChain node = new ScopeChain(scope);

			if (first == null)
				first = node;

			node.Previous = last;

			if (last != null)
				last.Next = node;

			last = node;
		}

		if (insertGlobalScope)
		{
			ScopeChain node = new ScopeChain(editedFileName);

			if (first == null)
				first = node;

			node.Previous = last;

			if (last != null)
				last.Next = node;

			last = node;
		}

		return first;
	}

	public struct ScopeBoundary
	{
		public int Offset;

		public bool IsStart;
	}
}
