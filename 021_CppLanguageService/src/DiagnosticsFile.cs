/*
 * Holds the diagnostics, fix-its, folding regions, line runs and code quotes reported for one
 * snapshot of a source file, and maps them onto the text being edited. Offsets from the parser
 * result become zero-based line/column points through MapOffsetsToPositions. ApplyTextChange feeds
 * edits to a TextChangeTracker, which most queries use so that points computed at construction
 * still match the edited text. The constructor needs buffer assigned before SetDiagnostics, and it
 * runs AnalyzeStructure and BuildFixIts before BuildErrorTasks can use FixIts. Most public members
 * take syncRoot before touching the tracker, the run list and its cursor, the folding regions or
 * the diagnostic map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class DiagnosticsFile : IDisposable
{
	/// <summary>
	/// Base of an edit offered for a diagnostic; Span is the range of snapshot points the edit
	/// applies to.
	/// </summary>
	public abstract class FixItAction
	{
		public readonly ReferenceQuery Span;

		protected FixItAction(ReferenceQuery span)
		{
			this.Span = span;
		}

		public class TextReplaceFixIt : DiagnosticsFile.FixItAction
		{
			public readonly string oldText;

			public readonly string newText;

			public TextReplaceFixIt(ReferenceQuery span, string oldText, string newText)
				: base(span)
			{
				this.oldText = oldText;
				this.newText = newText;
			}

			/// <summary>
			/// Picks a label by checking in order: empty new text means removal; a new text that is
			/// the old text with a scope in front (old "string", new "std::string") shows just
			/// "std::string"; empty old text means insertion; anything else is a replacement. When
			/// both texts are empty the first check wins and gives "Remove ''".
			/// </summary>
			public override string ToString()
			{
				if (string.IsNullOrEmpty(this.newText))
				{
					return string.Format("Remove '{0}'", this.oldText);
				}
				if (this.newText.EndsWith("::" + this.oldText))
				{
					return this.newText;
				}
				if (string.IsNullOrEmpty(this.oldText))
				{
					return string.Format("Insert '{0}'", this.newText);
				}
				return string.Format("Replace '{0}' with '{1}'", this.oldText, this.newText);
			}
		}

		/// <summary>
		/// Moves the text at fromSpan into Span; movedText is the source text and targetText the
		/// text now at the target, and an empty targetText makes ToString report a plain move.
		/// </summary>
		public class MoveFixIt : DiagnosticsFile.FixItAction
		{
			public readonly ReferenceQuery fromSpan;

			public readonly string movedText;

			public readonly string targetText;

			public MoveFixIt(ReferenceQuery fromSpan, ReferenceQuery span, string movedText, string targetText)
				: base(span)
			{
				this.fromSpan = fromSpan;
				this.movedText = movedText;
				this.targetText = targetText;
			}

			public override string ToString()
			{
				if (string.IsNullOrEmpty(this.targetText))
				{
					return string.Format("Move '{0}'", this.movedText);
				}
				return string.Format("Replace '{0}' with '{1}'", this.targetText, this.movedText);
			}
		}
	}

	/// <summary>
	/// One entry per diagnostic, filled by index; Additions and Deletions stay null until
	/// BuildFixIts files the first action of that kind.
	/// </summary>
	public struct FixItEntry
	{
		public t01 Diagnostic;

		public List<FixItAction> Additions;

		public List<FixItAction> Deletions;
	}

	/// <summary>
	/// Null when the result carried no diagnostics array; otherwise it has the same indexes as that
	/// array.
	/// </summary>
	public readonly FixItEntry[] FixIts;

	/// <summary>
	/// When set, BuildErrorTasks adds no diagnostic items, but it still runs the remap and tag
	/// steps on the empty list.
	/// </summary>
	public bool Suppressed;

	public readonly string[] IncludePaths;

	public readonly z3 TagProvider;

	public readonly EntityInfo RdbInfo;

	/// <summary>
	/// Translates points between the snapshot the diagnostics came from and the edited text, using
	/// the edits passed to ApplyTextChange.
	/// </summary>
	readonly TextChangeTracker tracker = new TextChangeTracker();

	object syncRoot = new object();

	/// <summary>
	/// Stores gaps and lengths relative to the previous run, so an edit only adjusts the run it
	/// touches and one gap; null when there was no buffer.
	/// </summary>
	LinkedList<LineRun> runs = new LinkedList<LineRun>();

	/// <summary>
	/// Keyed by the snapshot point where a diagnostic starts; SetDiagnostics keeps at most one
	/// diagnostic per point.
	/// </summary>
	Dictionary<TextPoint, cl1> diagnosticsByPosition = new Dictionary<TextPoint, cl1>();

	private readonly string fileName;

	readonly SourceFileManager.SourceBuffer buffer;

	/// <summary>
	/// One quoted source line per quote record; stays null when the block is absent, has no records
	/// or throws while being read.
	/// </summary>
	public GalleRio.GUI.CodeQuote[] CodeQuotes;

	List<FoldingRegion> foldingRegions;

	struct LineRun
	{
		public int Gap;
		public int Length;
	}

	/// <summary>
	/// Cursor for FindRun, so lookups at increasing lines walk forward from the last hit;
	/// currentRunStart is the absolute first line of currentRun.
	/// </summary>
	LinkedListNode<LineRun> currentRun;

	int currentRunStart;

	/// <summary>
	/// Byte offset of each line start in the UTF-8 buffer; GetOffsetOf fills it on first use and
	/// reuses it afterwards.
	/// </summary>
	int[] lineOffsets;

	public DiagnosticsFile(SourceFileManager manager, string fileName, SourceFileManager.SourceBuffer contents, FileTracker.Diagnostics result, bool collectBraces, Logger.ILogContext log)
	{
		// SetDiagnostics maps offsets against buffer, so buffer must be assigned first.
		buffer = contents;
		this.fileName = fileName;
		SetDiagnostics(result.Errors);
		AnalyzeStructure(contents, result.Structure, collectBraces);
		FixIts = BuildFixIts(contents, result.FixIts, fileName);
		IncludePaths = result.IncludePaths;
		// A parse failure is logged and leaves RdbInfo and TagProvider unset instead of failing
		// construction; TagProvider is also skipped when the parsed info has no e.
		if (result.RdbData != null)
		{
			try
			{
				RdbInfo = EntityInfo.Parse(result.RdbData);
				if (RdbInfo.e != null)
					TagProvider = new z3(contents, RdbInfo, this);
			}
			catch (Exception ex)
			{
				log.LogException(ex, "while trying to parse advanced RDB info block");
			}
		}
		if (result.QuoteData != null)
		{
			try
			{
				// Any exception in this block is swallowed. CodeQuotes is only assigned after
				// every quote is processed, so it stays null.
				var diag = FileTracker.ReadQuotes(result.QuoteData);
				if (diag?.a != null)
				{
					var list = new List<GalleRio.GUI.CodeQuote>();
					foreach (var q in diag.a)
					{
						SourceFileManager.SourceBuffer x;
						// A quote may point into another file, whose text comes from the manager;
						// the current file uses the buffer passed in.
						if (SymbolUtilities.PathsEqual(q.a, fileName))
							x = contents;
						else
							x = manager.GetFileContent(q.a);
						int ofs = x.MapOffset(q.b);
						// Walks back to just after the previous '\n' to find where the quoted line
						// starts, then forward to the first '\r' or '\n', so the line text leaves
						// out its terminator.
						for (; ofs > 0; ofs--)
						{
							if (x.Text[ofs - 1] == '\n')
								break;
						}
						int start = ofs;
						for (ofs = start; ofs < x.Text.Length; ofs++)
						{
							if (x.Text[ofs] == '\r' || x.Text[ofs] == '\n')
								break;
						}
						int end = ofs;
						string line = x.Text.Substring(start, end - start);
						// Counts the '\n' characters from the line start back to the start of the
						// text. A line preceded by two newlines, and not starting with one itself,
						// gets 2, its zero-based line number.
						int lineNo = 0;
						for (ofs = start; ofs >= 0; ofs--)
						{
							if (x.Text[ofs] == '\n')
								lineNo++;
						}
						list.Add(new GalleRio.GUI.CodeQuote() { FileName = q.a, LineContent = line, LineNumber = lineNo });
					}
					CodeQuotes = list.ToArray();
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Gathers every fix-it offset into one list, so a single MapOffsetsToPositions pass converts
	/// them all. It then builds actions only for fix-its whose needed points all mapped. Fix-its
	/// aimed at other files are skipped.
	/// </summary>
	static FixItEntry[] BuildFixIts(SourceFileManager.SourceBuffer contents, SymbolUtilities.s1[] diagnostics, string fileName)
	{
		if (diagnostics == null)
			return null;
		List<OffsetPair<int, PendingEdge>> edges = new List<OffsetPair<int, PendingEdge>>();
		List<PendingFixIt> pending = new List<PendingFixIt>();
		FixItEntry[] ret = FunctionalHelpers.ConvertAll(diagnostics, q => new FixItEntry() { Diagnostic = q.a });
		for (int i = 0; i < diagnostics.Length; i++)
		{
			var rawFixIts = diagnostics[i].b;
			if (rawFixIts != null)
			{
				var parsed = l41.d(rawFixIts);
				if (parsed != null)
				{
					foreach (var fixIt in parsed)
					{
						if (!SymbolUtilities.PathsEqual(fixIt.c, fileName))
							continue;

						var item = new PendingFixIt() { Index = i, Range = fixIt };
						// Edges with IsStart fill Ends, the target range. IsActive marks its first
						// point at offset g; the other edge marks its end at g plus length e.
						// Edges without IsStart fill Starts, the source range of a move.
						edges.Add(new OffsetPair<int, PendingEdge>(fixIt.g, new PendingEdge() { Pending = item, IsStart = true, IsActive = true }));
						edges.Add(new OffsetPair<int, PendingEdge>(fixIt.g + fixIt.e, new PendingEdge() { Pending = item, IsStart = true }));
						if (fixIt.f != null && fixIt.j != -1)
						{
							// A move whose source lies in another file is never added to pending,
							// so its target edges still map but produce no action.
							if (!SymbolUtilities.PathsEqual(fixIt.f, fileName))
								continue;
							edges.Add(new OffsetPair<int, PendingEdge>(fixIt.j, new PendingEdge() { Pending = item, IsActive = true }));
							edges.Add(new OffsetPair<int, PendingEdge>(fixIt.j + fixIt.b, new PendingEdge() { Pending = item }));
						}
						pending.Add(item);
					}
				}
			}
		}
		// Each mapped point goes back into its item's slot. Offsets at or past the end of the text
		// get no point, so their slot stays invalid.
		foreach (var y in MapOffsetsToPositions<PendingEdge>(contents, edges))
		{
			var z = y;
			if (z.Value.IsStart)
				z.Value.Pending.Ends[z.Value.IsActive ? 0 : 1] = z.Key.Key;
			else
				z.Value.Pending.Starts[z.Value.IsActive ? 0 : 1] = z.Key.Key;
		}
		foreach (var item in pending)
		{
			// Both target points must have mapped. A fix-it with f set also needs both source
			// points, so one whose j is -1 never gets Starts and is dropped.
			if (item.Ends[0].IsValid && item.Ends[1].IsValid)
			{
				ReferenceQuery range = new ReferenceQuery(item.Ends[0], item.Ends[1]);

				FixItAction action;

				if (item.Range.f != null)
				{
					if (!item.Starts[0].IsValid || !item.Starts[1].IsValid)
						continue;

					// For a move, movedText is read at the source offsets and targetText at the
					// target offsets, each as an offset and length pair.
					action = new FixItAction.MoveFixIt(new ReferenceQuery(item.Starts[0], item.Starts[1]), range, contents.GetText(item.Range.j, item.Range.b), contents.GetText(item.Range.g, item.Range.e));
				}
				else
					action = new FixItAction.TextReplaceFixIt(range, contents.GetText(item.Range.g, item.Range.e), item.Range.k);

				// The a flag decides which of the entry's two lists gets the action.
				if (item.Range.a)
				{
					if (ret[item.Index].Additions == null)
						ret[item.Index].Additions = new List<FixItAction>();
					ret[item.Index].Additions.Add(action);
				}
				else
				{
					if (ret[item.Index].Deletions == null)
						ret[item.Index].Deletions = new List<FixItAction>();
					ret[item.Index].Deletions.Add(action);
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// Maps each diagnostic's start offset to a point and keeps one diagnostic per point, chosen by
	/// kind priority; a null array only clears the map.
	/// </summary>
	void SetDiagnostics(cl1[] items)
	{
		if (items == null)
		{
			lock (this.syncRoot)
				diagnosticsByPosition.Clear();
			return;
		}
		var l = new List<OffsetPair<int, cl1>>();
		foreach (var q in items)
			l.Add(new OffsetPair<int, cl1>(q.a, q));
		var r = MapOffsetsToPositions(buffer, l);
		var lastPosition = TextPoint.Invalid;
		int lastPriority = 0;
		// Priority by kind code b. Codes with no entry count as 0; codes outside 0..24 skip the
		// comparison and always overwrite. At one point, kinds 1, 8 and 16 in that order leave
		// kind 8 stored, because 16's priority 3 is below 100. lastPriority starts at 0 for each
		// point and never drops below it, so kinds 0 and 22 (priority -1) are never stored.
		var priority = new int[25];
		priority[22] = -1;
		priority[0] = -1;
		priority[1] = 1;
		priority[17] = 2;
		priority[16] = 3;
		priority[8] = 100;
		lock (this.syncRoot)
		{
			foreach (var x in r)
			{
				var f = x.Key;
				// When the position differs from the last one, priority tracking starts again at 0.
				if (!TextPoint.AreEqual(f.Key, lastPosition))
				{
					f = x.Key;
					lastPosition = f.Key;
					lastPriority = 0;
				}
				// An equal priority lets the later entry replace the earlier one. List.Sort is
				// unstable, so among diagnostics at the same point the later one is not fixed by
				// input order.
				if ((int)x.Value.b >= 0 && (int)x.Value.b < priority.Length)
				{
					int p2 = priority[(int)x.Value.b];

					if (p2 < lastPriority)
						continue;
					lastPriority = p2;
				}
				f = x.Key;
				diagnosticsByPosition[f.Key] = x.Value;
			}
		}
	}

	public bool TryResolve(ref TextPoint position, TextChangeTracker.MatchMode mode)
	{
		lock (syncRoot)
			return tracker.TryTrackPosition(ref position, false, mode);
	}

	/// <summary>
	/// Unlike TryResolve, this leaves position untouched when the tracker gives back an invalid
	/// point.
	/// </summary>
	public bool TryNormalize(ref TextPoint position, TextChangeTracker.MatchMode mode)
	{
		lock (syncRoot)
		{
			var x = tracker.TrackPosition(position, mode, false);
			if (!x.IsValid)
				return false;
			position = x;
			return true;
		}
	}

	void AnalyzeStructure(SourceFileManager.SourceBuffer contents, ll[] ranges, bool collectBraces)
	{
		if (contents == null)
		{
			runs = null;
			return;
		}
		CompletionMode lexer = new CompletionMode(null);
		List<ll> m = new List<ll>();
		if (ranges != null)
		{
			m = new List<ll>(ranges);
			// Sorting by start offset b lets the line scan use the ranges in order with one index
			// q; e holds start plus length a.
			m.Sort((z, x) => z.b.CompareTo(x.b));
		}
		int[] s = new int[m.Count];
		int[] e = new int[m.Count];
		int k1;
		for (k1 = 0; k1 < m.Count; k1++)
		{
			s[k1] = m[k1].b;
			e[k1] = m[k1].b + m[k1].a;
		}
		if (contents.IsMultibyte)
		{
			// For multibyte buffers the offsets are converted against the UTF-8 bytes before being
			// compared with string indexes.
			Utf8OffsetConverter.ConvertByteOffsets(contents.Utf8Bytes, s);
			Utf8OffsetConverter.ConvertByteOffsets(contents.Utf8Bytes, e);
		}
		int q = 0;
		CompletionMode.TokenKind state = CompletionMode.TokenKind.Normal;
		LinkedList<LineRun> ret = new LinkedList<LineRun>();
		List<FoldingRegion> regions = new List<FoldingRegion>();
		Stack<FoldingRegion> stack = new Stack<FoldingRegion>();
		// o is the first line of the run being opened, or -1 when none is open. i is the
		// zero-based line number, r the line just after the last stored run, and pOfs the content
		// length of the previous line.
		int o = -1;
		int i = 0;
		int r = 0;
		int pOfs = 0;
		for (int lineStart = 0; lineStart < contents.Text.Length;)
		{
			int lineEnd = contents.Text.IndexOf('\n', lineStart);
			if (lineEnd == -1)
				lineEnd = contents.Text.Length;
			else
				lineEnd++;
			// lineEndNCOfs is the line's length without its '\r' or '\n' terminator; it serves as
			// an end column.
			int lineEndNC = contents.Text.IndexOfAny(new[] { '\r', '\n' }, lineStart, lineEnd - lineStart);
			int lineEndNCOfs;
			if (lineEndNC == -1)
				lineEndNCOfs = lineEnd - lineStart;
			else
				lineEndNCOfs = lineEndNC - lineStart;
			string line = contents.Text.Substring(lineStart, lineEnd - lineStart);
			var tokens = lexer.Tokenize(line, ref state, true);
			if (tokens != null && tokens.Length > 0 && tokens[0].Kind == CompletionMode.TokenKind.Directive)
			{
				// The directive name is the first token without its leading character, trimmed.
				string directive = line.Substring(tokens[0].Start + 1, tokens[0].GetLength() - 1).Trim();
				if (directive == "ifdef" || directive == "ifndef" || directive == "if")
					stack.Push(new FoldingRegion() { Kind = FoldingRegion.FoldingKind.Conditional, StartLine = i + 1, StartColumn = 0 });
				else if (directive == "endif" || directive == "elif" || directive == "else")
				{
					while (stack.Count > 0 && stack.Peek().Kind != FoldingRegion.FoldingKind.Conditional)
						stack.Pop();
					if (stack.Count > 0)
					{
						var x = stack.Pop();
						x.EndLine = i - 1;
						x.EndColumn = pOfs;
						if (x.EndLine >= x.StartLine + 1)
							regions.Add(x);
					}
					// #elif and #else open a new conditional, so each branch folds on its own.
					if (directive == "elif" || directive == "else")
						stack.Push(new FoldingRegion() { Kind = FoldingRegion.FoldingKind.Conditional, StartLine = i + 1, StartColumn = 0 });
				}
				else if (directive == "pragma" && tokens.Length > 1)
				{
					string pragma = line.Substring(tokens[1].Start, tokens[1].GetLength());
					if (pragma == "region")
					{
						string x = tokens[1].End > line.Length ? "" : line.Substring(tokens[1].End).Trim();
						if (string.IsNullOrEmpty(x))
							x = "...";
						stack.Push(new FoldingRegion() { Kind = FoldingRegion.FoldingKind.Region, StartLine = i, StartColumn = 0, Title = x });
					}
					else if (pragma == "endregion")
					{
						// Closes at the full length of the endregion line, first discarding
						// anything opened inside and never closed.
						while (stack.Count > 0 && stack.Peek().Kind != FoldingRegion.FoldingKind.Region)
							stack.Pop();
						if (stack.Count > 0)
						{
							var x = stack.Pop();
							x.EndLine = i;
							x.EndColumn = lineEndNCOfs;
							if (x.EndLine >= x.StartLine + 1)
								regions.Add(x);
						}
					}
				}
			}
			if (collectBraces && tokens != null)
			{
				foreach (var t in tokens)
				{
					if (t.Kind == CompletionMode.TokenKind.Bracket && t.Start < line.Length)
					{
						// A brace fold runs from just after '{' to just before '}'. A '}' closes a
						// fold only when a brace is on top of the stack, so one that meets an open
						// conditional or region is ignored.
						if (line[t.Start] == '{')
							stack.Push(new FoldingRegion() { Kind = FoldingRegion.FoldingKind.Brace, StartLine = i, StartColumn = t.Start + 1 });
						else if (line[t.Start] == '}' && stack.Count > 0 && stack.Peek().Kind == FoldingRegion.FoldingKind.Brace)
						{
							var x = stack.Pop();
							x.EndLine = i;
							x.EndColumn = t.Start;
							if (x.EndLine >= x.StartLine + 1)
								regions.Add(x);
						}
					}
				}
			}
			if (o == -1)
			{
				// With no run open, ranges that end on this line are skipped; the first that
				// reaches past it opens a run on the next line.
				while (q < s.Length && s[q] < lineEnd)
				{
					if (e[q] < lineEnd)
						q++;
					else
					{
						o = i + 1;
						break;
					}
				}
			}
			if (o != -1 && q < s.Length && e[q] < lineEnd)
			{
				int k = i - 1;
				if (k >= o)
				{
					ret.AddLast(new LineRun() { Gap = o - r, Length = k - o + 1 });
					r = k + 1;
				}
				o = -1;
				q++;
			}
			pOfs = lineEndNCOfs;
			lineStart = lineEnd;
			i++;  //i is the line number
		}
		lock (syncRoot)
		{
			runs = ret;
			foldingRegions = regions;
		}
	}

	public static List<OffsetPair<KeyValuePair<TextPoint, int>, _DataTy>> MapOffsetsToPositions<_DataTy>(SourceFileManager.SourceBuffer contents, List<OffsetPair<int, _DataTy>> items)
	{
		items.Sort((z, x) => { var k = z.Key; return k.CompareTo(x.Key); });
		List<OffsetPair<KeyValuePair<TextPoint, int>, _DataTy>> ret = new List<OffsetPair<KeyValuePair<TextPoint, int>, _DataTy>>() { Capacity = items.Count };
		int[] offsets = new int[items.Count];
		for (int i = 0; i < items.Count; i++)
			offsets[i] = items[i].Key;
		if (contents.IsMultibyte)
			Utf8OffsetConverter.ConvertByteOffsets(contents.Utf8Bytes, offsets);
		int ci = 0;
		int r = 0;
		int i2 = 0;
		while (i2 < contents.Text.Length)
		{
			var x2 = contents.Text.IndexOf('\n', i2);
			if (x2 == -1)
				x2 = contents.Text.Length;
			else
				x2++;
			for (; ci < items.Count && offsets[ci] < x2; ci++)
			{
				TextPoint p = new TextPoint(r, offsets[ci] - i2);
				ret.Add(new OffsetPair<KeyValuePair<TextPoint, int>, _DataTy>(new KeyValuePair<TextPoint, int>(p, offsets[ci]), items[ci].Value));
			}
			// Stops scanning once every offset is placed.
			if (ci >= items.Count)
				break;
			i2 = x2;
			r++;
		}
		return ret;
	}

	/// <summary>
	/// Returns null, not an empty list, when there are no regions. TryNormalize takes syncRoot
	/// again, which Monitor allows on the same thread. A fold with either end failing to normalize
	/// is left out.
	/// </summary>
	public List<ParseResult.OutlineRegion> GetFoldingOutlines()
	{
		lock (this.syncRoot)
		{
			if (foldingRegions == null || foldingRegions.Count == 0)
				return null;
			var l = new List<ParseResult.OutlineRegion>();
			foreach (var x in foldingRegions)
			{
				var m = new ParseResult.OutlineRegion();
				switch (x.Kind)
				{
					case FoldingRegion.FoldingKind.Region:
						m.Banner = x.Title;
						break;
					case FoldingRegion.FoldingKind.Conditional:
					case FoldingRegion.FoldingKind.Brace:
						m.Banner = "...";
						break;
				}
				TextPoint start = new TextPoint(x.StartLine, x.StartColumn), end = new TextPoint(x.EndLine, x.EndColumn);
				if (this.TryNormalize(ref start, TextChangeTracker.MatchMode.Any) && this.TryNormalize(ref end, TextChangeTracker.MatchMode.Any))
				{
					m.Span = new ReferenceQuery(start, end).GetSpan();
					l.Add(m);
				}
			}
			return l;
		}
	}

	/// <summary>
	/// Builds one error-list item per diagnostic of a handled severity, lets the parse controller
	/// remap their spans, then adds suppression and fix-it smart tags when the text supports
	/// IVsTextStream and a tag host exists. Failures in the last two steps are logged, and the
	/// items are still returned.
	/// </summary>
	public FileSpan[] BuildErrorTasks(ParseContext context, CompletionContext completion, Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines)
	{
		List<FileSpan> ret = new List<FileSpan>();
		if (this.FixIts != null && !context.l && !Suppressed)
		{
			foreach (var s in this.FixIts)
			{
				var x = s.Diagnostic;
				var n = x.a;
				n = CppEngine2.ResolveFileCase(n);
				// The diagnostic's line and column are one-based; subtracting one gives the
				// zero-based point. The span stays empty when no file name is known; otherwise it
				// is a zero-length span at that point.
				TextPoint start = new TextPoint(x.f - 1, x.g - 1);
				Microsoft.VisualStudio.TextManager.Interop.TextSpan span = default(Microsoft.VisualStudio.TextManager.Interop.TextSpan);
				if (!string.IsNullOrEmpty(n))
				{
					var ri = new ReferenceQuery(start, start);
					span = ri.GetSpan();
				}
				string prefix = "";
				ErrorKind lc;
				// Diagnostics with any other severity are not reported.
				switch (x.c)
				{
					case l4.z:
						lc = ErrorKind.Fatal;
						prefix = "Error: ";
						break;
					case l4.m:
						lc = ErrorKind.Error;
						prefix = "Error: ";
						break;
					case l4.o:
						lc = ErrorKind.Warning;
						prefix = "Warning: ";
						break;
					case l4.c:
						lc = ErrorKind.Information;
						break;
					default:
						continue;
				}
				// h packs two values: the low 24 bits go to UnresolvedKind and the top 8 bits to b. For
				// example, 0x0300002A gives UnresolvedKind = 42 and b = 3.
				ret.Add(new FileSpan() { FileName = n, Text = "[Clang IntelliSense] " + prefix + x.b, Span = span, Kind = lc, e = s, UnresolvedKind = x.h & 0xffffff, b = x.h >> 24 });
			}
		}
		try
		{
			CppParseController.RemapHighlightSpans(ret, fileName, buffer, context.Engine);
		}
		catch (Exception e)
		{
			context.Logger.LogException(e, "while trying to extend error record ranges");
		}

		var r = ret.ToArray();
		var ts = textLines as Microsoft.VisualStudio.TextManager.Interop.IVsTextStream;
		if (ts != null)
		{
			var ss = context.TagHost;
			if (ss != null)
			{
				try
				{
					var tags = new List<Dravidor.LanguageServices.Interfaces.IStaticSmartTag>();
					for (int i = 0; i < r.Length; i++)
					{
						// Only items in this file get tags. Their spans are first carried through
						// the tracker to the current text, and they stay as they were if either
						// end fails to normalize.
						if (!SymbolUtilities.PathsEqual(r[i].FileName, fileName))
							continue;
						TextPoint rangeStart = new TextPoint(r[i].Span.iStartLine, r[i].Span.iStartIndex);
						TextPoint rangeEnd = new TextPoint(r[i].Span.iEndLine, r[i].Span.iEndIndex);
						if (this.TryNormalize(ref rangeStart, TextChangeTracker.MatchMode.Any) && this.TryNormalize(ref rangeEnd, TextChangeTracker.MatchMode.Any))
							r[i].Span = new ReferenceQuery(rangeStart, rangeEnd).GetSpan();

						CreateFromUseAction dt = CreateFromUseAction.Create(r[i], context, completion, buffer.Text);

						// Gets back the FixItEntry stored when the item was built; any other item
						// gets an empty entry with no diagnostic data.
						FixItEntry rj;
						if (r[i].e is FixItEntry)
							rj = (FixItEntry)r[i].e;
						else
							rj = new FixItEntry();
						var stagList = new List<Dravidor.LanguageServices.Interfaces.IStaticSmartTag>();
						// A suppression tag needs the diagnostic's d text. A fix-it tag needs
						// deletion actions or a create-from-use action, so an entry with only
						// additions gets no fix-it tag. Two tags are combined in one cr1 wrapper.
						if (!string.IsNullOrEmpty(rj.Diagnostic.d))
						{
							var qq = new WarningSuppressionSmartTag(r[i], rj, textLines, ts, rj.Diagnostic.d, context.FileManager);
							stagList.Add(qq);
						}
						if (rj.Deletions != null || dt != null)
						{
							stagList.Add(new FixItSmartTag(r[i], rj, textLines, ts, this, dt));
						}
						if (stagList.Count == 1)
							tags.Add(stagList[0]);
						else if (stagList.Count > 1)
							tags.Add(new cr1(stagList.ToArray()));
					}
					// Every tag is handed to the host in a single call after the loop.
					ss.SetStaticTags(tags);
				}
				catch (Exception e)
				{
					context.Logger.LogException(e, "while trying to build smart tags for FixIt-s");
				}
			}
		}
		return r;
	}

	LinkedListNode<LineRun> FindRun(int line)
	{
		if (runs == null || runs.Count == 0)
			return null;

		// The cursor only moves forward, so a line before it restarts from the head.
		if (currentRun == null || line < currentRunStart)
		{
			currentRun = runs.First;
			currentRunStart = currentRun.Value.Gap;
		}
		while (currentRun.Next != null && line >= currentRunStart + currentRun.Value.Length + currentRun.Next.Value.Gap)
		{
			currentRunStart += currentRun.Value.Length + currentRun.Next.Value.Gap;
			currentRun = currentRun.Next;
		}
		return currentRun;
	}

	public bool IsOffsetInRun(int line)
	{
		lock (this.syncRoot)
		{
			try
			{
				var x = FindRun(line);
				if (x == null)
					return false;
				var r = line - currentRunStart;
				return r >= 0 && r < x.Value.Length;
			}
			catch
			{
				return false;
			}
		}
	}

	public void ApplyTextChange(TextPoint start, TextPoint oldEnd, TextPoint newEnd)
	{
		lock (this.syncRoot)
		{
			// Runs shift only when the edit changes the line count; delta is the new end line
			// minus the old end line.
			if (oldEnd.Line != newEnd.Line)
				ShiftRuns(start.Line, oldEnd.Line, newEnd.Line - oldEnd.Line);
			tracker.TrackEdit(start, oldEnd, newEnd);
		}
	}

	/// <summary>
	/// Walks the runs from the one FindRun returns, with r as the absolute first line of the
	/// current run. A run that partly overlaps the edit is removed, and its gap and length are
	/// folded into the next run's gap, so later runs keep their absolute lines while the walk
	/// continues.
	/// </summary>
	void ShiftRuns(int firstLine, int lastLine, int delta)
	{
		var n = FindRun(firstLine);
		if (n == null)
			return;
		int r = this.currentRunStart;
		// The cursor is cleared because nodes and run positions change below.
		this.currentRunStart = 0;
		currentRun = null;
		while (n != null)
		{
			int f = r;
			int x = r + n.Value.Length - 1;
			if (lastLine < f)
			{
				var v2 = n.Value;
				v2.Gap += delta;
				n.Value = v2;
				break;
			}
			else if (firstLine > x)
			{
				r += n.Value.Length;
				n = n.Next;
				if (n != null)
					r += n.Value.Gap;
			}
			else if (firstLine >= f && firstLine <= x && lastLine >= f && lastLine <= x)
			{
				var v2 = n.Value;
				v2.Length += delta;
				n.Value = v2;
				break;
			}
			else
			{
				var removed = n;
				int merged = n.Value.Gap + n.Value.Length;
				r += n.Value.Length;
				n = n.Next;
				if (n != null)
				{
					r += n.Value.Gap;
					var v2 = n.Value;
					v2.Gap += merged;
					n.Value = v2;
				}
				runs.Remove(removed);
			}
		}
	}

	/// <summary>
	/// Translates the position through the tracker and then needs an exact key match; only a
	/// diagnostic's start point matches, and anything else gives the default value.
	/// </summary>
	public cl1 GetDiagnosticAt(TextPoint position)
	{
		lock (this.syncRoot)
		{
			if (!tracker.TryTrackPosition(ref position, false, TextChangeTracker.MatchMode.Any))
				return default(cl1);
			cl1 r;
			diagnosticsByPosition.TryGetValue(position, out r);
			return r;
		}
	}

	public TextPoint ResolvePosition(TextPoint position, TextChangeTracker.MatchMode mode)
	{
		lock (this.syncRoot)
			return tracker.TrackPosition(position, mode, true);
	}

	/// <summary>
	/// Maps one snapshot offset to a point, then through the tracker with exact matching; offsets
	/// at or past the end of the text give TextPoint.Invalid.
	/// </summary>
	public TextPoint OffsetToPosition(int offset)
	{
		var l = new List<OffsetPair<int, int>>();
		l.Add(new OffsetPair<int, int>(offset, 0));
		var r = MapOffsetsToPositions(buffer, l);
		if (r == null || r.Count == 0)
			return TextPoint.Invalid;
		var f = r[0].Key;
		return ResolvePosition(f.Key, TextChangeTracker.MatchMode.Exact);
	}

	public string FileName => fileName;


	/// <summary>
	/// Returns a UTF-8 byte offset: the byte start of the tracked line plus one encoded sequence
	/// per column, with each length read from the lead byte and the walk stopping at the end of the
	/// bytes. Example: column 2 after a two-byte "é" and then "a" gives the line start plus 3. A
	/// failed track or a line past the last known start gives -1.
	/// </summary>
	internal int GetOffsetOf(TextPoint position, TextChangeTracker.MatchMode mode)
	{
		if (!tracker.TryTrackPosition(ref position, false, mode))
			return -1;
		if (lineOffsets == null)
			lineOffsets = Utf8OffsetConverter.LineStartOffsets(buffer.Utf8Bytes);
		if (lineOffsets == null || position.Line >= lineOffsets.Length)
			return -1;
		int r = lineOffsets[position.Line];
		for (int i = 0; i < position.Column; i++)
		{
			if (r >= buffer.Utf8Bytes.Length)
				break;
			int len = Utf8OffsetConverter.SequenceLength(buffer.Utf8Bytes[r]);
			r += len;
		}
		return r;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Only offsets in this file are translated: the offset becomes a point in the current text,
	/// which target turns back into an offset.
	/// </summary>
	public bool TryTranslateOffset(string file, ref int offset, SourceFileManager.SourceBuffer target)
	{
		if (!SymbolUtilities.PathsEqual(file, fileName))
			return false;
		var r = OffsetToPosition(offset);
		if (!r.IsValid)
			return false;
		offset = target.GetOffset(r);
		return true;
	}

	/// <summary>
	/// Read-only pair; MapOffsetsToPositions takes offsets as keys and returns point and offset
	/// pairs as keys.
	/// </summary>
	public struct OffsetPair<_AddressTy, _DataTy>
	{
		public readonly _AddressTy Key;
		public readonly _DataTy Value;
		public OffsetPair(_AddressTy key, _DataTy value)
		{
			this.Key = key;
			this.Value = value;
		}
	}

	/// <summary>
	/// IsStart picks the target range (Ends) over the move source (Starts); IsActive picks slot 0,
	/// the first point, over slot 1.
	/// </summary>
	struct PendingEdge
	{
		public PendingFixIt Pending;

		public bool IsStart;

		public bool IsActive;
	}

	/// <summary>
	/// Index refers to the diagnostics array; each two-slot array stays TextPoint.Invalid until its
	/// offset maps.
	/// </summary>
	class PendingFixIt
	{
		public int Index;

		public l41 Range;

		public TextPoint[] Starts = { TextPoint.Invalid, TextPoint.Invalid };

		public TextPoint[] Ends = { TextPoint.Invalid, TextPoint.Invalid };
	}


	/// <summary>
	/// Lines are zero-based and -1 marks a side not yet set; columns are character positions within
	/// the line.
	/// </summary>
	public class FoldingRegion
	{
		public enum FoldingKind
		{
			Conditional,
			Region,
			Brace
		}
		public FoldingKind Kind;
		public string Title;
		public int StartLine = -1, StartColumn = -1, EndLine = -1, EndColumn = -1;
	}
}
