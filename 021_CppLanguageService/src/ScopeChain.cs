/*
 * Keeps a doubly linked chain of scopes, built by Build in the order of the scopes array, and
 * finds where a scope's direct children begin and end in a source file. GetBoundaries parses the
 * scope's file through the context's file manager and locates the scope's node among the parsed
 * entities. It then walks the layout ranges of that node's children, adding a start boundary for
 * the first kept range and an end boundary for each kept range. The result is cached, so only the
 * first call's context and offset matter.
 */
using System;
using System.Collections.Generic;

class ScopeChain
{
	/// <summary>
	/// Null until GetBoundaries first runs; from then on every call returns this list and bounds
	/// unchanged, whatever its arguments.
	/// </summary>
	private List<ScopeBoundary> boundaries;

	public ScopeChain Next;

	public ScopeChain Previous;

	public readonly StubDescription.Scope Source;

	/// <summary>
	/// Keeps this initial value when no range of the scope's node contains Source.Offset.
	/// </summary>
	private EntityInfo.LayoutInfo.ClassBounds bounds = new EntityInfo.LayoutInfo.ClassBounds(uint.MaxValue, 0, 0);

	public ScopeChain(StubDescription.Scope scope)
	{
		Source = scope;
	}

	public ScopeChain(string sourceFilePath)
	{
		Source.Name = "(global scope)";
		Source.File = sourceFilePath;
	}

	public KeyValuePair<List<ScopeBoundary>, EntityInfo.LayoutInfo.ClassBounds> GetBoundaries(ParseContext context, int restOfTheLineOffset)
	{
		if (this.boundaries != null)
			return new KeyValuePair<List<ScopeBoundary>, EntityInfo.LayoutInfo.ClassBounds>(this.boundaries, bounds);

		// A scope without a file is taken to belong to the file being edited.
		string sourcePath = Source.File;

		if (string.IsNullOrEmpty(sourcePath))
			sourcePath = context.FileName;

		SourceFileManager.SourceBuffer content = context.FileManager.GetFileContent(sourcePath);
		using (var search = context.FileManager.CheckSourceErrors(context.Unit, sourcePath, RdbKind.Full, content))
		{
			var file = search?.Owner;
			if (file == null || file.RdbInfo == null || file.RdbInfo.Relations == null || file.RdbInfo.ClassLayout == null || file.RdbInfo.Entities == null)
				throw new Exception("Failed to parse " + context.FileName);

			this.boundaries = new List<ScopeBoundary>();

			// Ids of the root's direct children; only layout ranges with these ids can become
			// boundaries.
			var visitedTokens = new Dictionary<uint, bool>();
			EntityDetails ast_root;

			if (Source.Id == null)
			{
				ast_root = file.RdbInfo.Relations.b;
			}
			else
			{
				uint node = uint.MaxValue;
				foreach (var entry in file.RdbInfo.Entities)
				{
					if (entry.Value.Id == Source.Id)
					{
						node = entry.Key;
						break;
					}
				}
				if (node == uint.MaxValue)
					throw new Exception("Failed to locate '" + Source.Id + "' in " + context.FileName);

				file.RdbInfo.Relations.Entries.TryGetValue(node, out ast_root);
			}

			if (ast_root.Items != null)
				foreach (var child in ast_root.Items)
					visitedTokens[child.Id] = true;

			if (Source.Id != null)
			{
				foreach (var range in file.RdbInfo.ClassLayout.c)
				{
					// Picks the first range of the matching kind that encloses the scope's offset
					// Source.Offset.
					if (range.Id == ast_root.Id && range.Start <= Source.Offset && range.End >= Source.Offset)
					{
						bounds = range;
						break;
					}
				}
			}

			bool sameFile = SymbolUtilities.PathsEqual(Source.File, context.FileName);
			int num = 0;
			// A range is considered only if it starts at or after the end of the last child range
			// considered, so nested or overlapping ranges are skipped. num advances even when the
			// filters below then drop the range. For example, child ranges [10,20], [15,18] and
			// [30,40] in the global scope give start 10, end 20 and end 40. With the same file and
			// restOfTheLineOffset 35, end 40 is dropped.
			foreach (var item in file.RdbInfo.ClassLayout.c)
			{
				if (visitedTokens.ContainsKey(item.Id) && item.Start >= num)
				{
					num = item.End;
					if (Source.Id == null || (item.Start >= Source.Offset && (bounds.Id == uint.MaxValue || (item.Start >= bounds.Start && item.End <= bounds.End))))
					{
						if (this.boundaries.Count == 0)
						{
							if (!sameFile || item.Start < restOfTheLineOffset)
								this.boundaries.Add(new ScopeBoundary { Offset = item.Start, IsStart = true });
						}
						if (!sameFile || item.End < restOfTheLineOffset)
							this.boundaries.Add(new ScopeBoundary { Offset = item.End, IsStart = false });
					}
				}
			}

			// If nothing qualified, the global scope gets one end boundary at int.MaxValue. A
			// named scope instead gets the End of each range of its own node, marked as a start.
			if (this.boundaries.Count == 0)
			{
				if (Source.Id == null)
					this.boundaries.Add(new ScopeBoundary { Offset = int.MaxValue, IsStart = false });
				else
				{
					foreach (var item in file.RdbInfo.ClassLayout.c)
					{
						if (item.Id == ast_root.Id)
							this.boundaries.Add(new ScopeBoundary { Offset = item.End, IsStart = true });
					}
				}
			}

			return new KeyValuePair<List<ScopeBoundary>, EntityInfo.LayoutInfo.ClassBounds>(this.boundaries, bounds);
		}
	}

	/// <summary>
	/// Builds a chain of nested scopes, optionally terminated by the global scope
	/// </summary>
	public static ScopeChain Build(StubDescription.Scope[] scopes, bool insertGlobalScope, string editedFileName)
	{
		// Each node's Previous points at the one before it. The result is null when scopes is
		// empty and no global scope is requested.
		ScopeChain last = null;
		ScopeChain first = null;

		foreach (StubDescription.Scope scope in scopes)
		{
			ScopeChain node = new ScopeChain(scope);

			if (first == null)
				first = node;

			node.Previous = last;

			if (last != null)
				last.Next = node;

			last = node;
		}

		// When requested, the global link is appended after all the others.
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
