/*
 * Computes whitespace edits that re-indent C++ statements inside a block. ReadContextAt finds the
 * brace that encloses a point and whether it opens a switch. CollectRelevantItems parses the
 * statements of that scope that fall within a range. ApplyIndentation gives each statement a base
 * depth and the shared IndentationEditor, which records per-line levels, whitespace changes and
 * parenthesis spans. GetEdits then turns those records into text-span replacements ordered from
 * the end of the text backwards, so every statement must be applied before GetEdits is called.
 */
using System;
using System.Collections.Generic;

internal class StatementIndenter {
  /// <summary>
  /// Scope picks the base depth in ApplyIndentation, and Indentation is the prefix that every
  /// computed level is built on in GetEdits.
  /// </summary>
  private readonly StatementIndenter.IndentationContext context;
  private readonly CppEngine.Statements.StatementFormattingSettings settings;
  private readonly StatementIndenter.IndentationEditor editor;
  
	public StatementIndenter(StatementIndenter.IndentationContext context, CppEngine.Statements.StatementFormattingSettings settings, int firstLine, int lastLine, qz options) {
		this.context = context;
		this.settings = settings;
		// Parenthesis spans are aligned only when parenthesis-based indentation is on and existing
		// parameter indentation is not kept; otherwise BuildEdits runs without a
		// LineIndentTracker.
		this.editor = new StatementIndenter.IndentationEditor(firstLine, lastLine, options, settings.Indentation.EnableParenthesisBasedIndentation && !settings.Indentation.KeepExistingParameterIndentation);
	}
	
	/// <summary>
	/// Tokenizes from the context position, parses the statements of the context's scope, and keeps
	/// those whose first token is not before start; an invalid start or end disables that side of
	/// the filter.
	/// </summary>
	public static List<tt1> CollectRelevantItems(PreprocessorHelper.LineTokenizer tokenizer, StatementIndenter.IndentationContext context, SourceTokens tokens, TextPoint start, TextPoint end, bool clip, List<SourceTokens.LineEntry> lines = null) {
      IEnumerable<KeyValuePair<SourceTokens.LineEntry, CompletionMode.LexToken[]>> lineTokens = tokenizer.EnumerateLineTokens(context.Position.Line, context.Position.Column, lines);
      List<tt1> result = new List<tt1>();
		// When clip is set, end is passed to the parser as its limit and parser.a and parser.i are
		// set; otherwise both coordinates are -1.
		using (lq parser = new lq(tokens.f(lineTokens, true, true), (lq.l)null, clip ? end.Line : -1, clip ? end.Column : -1))
		{
			parser.a = clip;
			parser.i = clip;
			IEnumerable<tt1> items;
			// With no enclosing brace (None2) the top-level items are taken; otherwise the items
			// come from the parsed enclosing item, and an empty list is returned if there is none.
			if (context.Scope == IndentationScope.None2)
			{
				items = parser.c();
			}
			else
			{
				tt1 enclosing = parser.w();
				if (enclosing == null)
				{
					return result;
				}
				items = enclosing.h_2();
			}

			foreach (tt1 item in items)
			{
				SourceTokens.SourceToken first = item.l_2();
				TextPoint itemStart = new TextPoint(first.e.a, first.c.Start);
          if (start.IsValid && TextPoint.IsBefore(itemStart, start))
          {
            continue;
          }
          SourceTokens.SourceToken last = item.g_2();
          TextPoint itemEnd = new TextPoint(last.e.a, last.c.Start);
          // The first item whose last token starts after end stops the loop, so no later item is
          // returned, even one that would fit.
          if (end.IsValid && TextPoint.IsAfter(itemEnd, end))
          {
            break;
          }
          result.Add(item);
			}
		}
		return result;
	}
	
	/// <summary>
	/// A token with no line (e is null) maps to (0,0). Passing atStart as true gives the token's
	/// end column, not its start.
	/// </summary>
	private static TextPoint GetTokenPoint(SourceTokens.SourceToken token, bool atStart = false) {
		if (token.e == null)
		{
			return new TextPoint(0, 0);
		}
		return new TextPoint(token.e.a, atStart ? token.c.End : token.c.Start);
	}
	
	/// <summary>
	/// Walks tokens from (line, column), where each } adds a nesting level and the first { not
	/// balanced by one is taken as the enclosing brace. Then it checks whether the brace follows a
	/// parenthesised head introduced by switch.
	/// </summary>
	public static StatementIndenter.IndentationContext ReadContextAt(PreprocessorHelper.LineTokenizer tokenizer, int column, int line) {
      using (IEnumerator<PreprocessorHelper.TokenLocation> tokens = tokenizer.EnumerateTokens(false, line, column, true).GetEnumerator())
      {
		PreprocessorHelper.TokenLocation previous = default(PreprocessorHelper.TokenLocation);
		int depth = 0;
		string text;
		while (true)
		{
			if (!tokens.MoveNext())
			{
				// No enclosing brace was found: Scope None2 with empty indentation, positioned at
				// the last token visited, or at the default location if there was none.
				StatementIndenter.IndentationContext ret = default(StatementIndenter.IndentationContext);
				ret.Scope = IndentationScope.None2;
				ret.Indentation = "";
				ret.Position = new TextPoint(previous.Line, previous.Token.Start);
				return ret;
			}
          if (tokens.Current.Token.Kind == CompletionMode.TokenKind.Bracket) {
            text = tokenizer.GetTokenText(tokens.Current);
				if (text == "}")
				{
					depth++;
				}
				else if (text == "{" && depth-- == 0)
				{
					break;
				}
			}
			previous = tokens.Current;
		}
        // The brace's line supplies the base indentation, and Position records the brace itself.
        var indentation = IndentationHelper.GetIndentation(tokenizer.GetLineText(tokens.Current.Line));
        StatementIndenter.IndentationContext result = new StatementIndenter.IndentationContext {
            Scope = IndentationScope.Block,
            Position = new TextPoint(tokens.Current.Line, tokens.Current.Token.Start),
            Indentation = indentation,
            BraceAfterText = tokens.Current.Token.Start != indentation.Length
        };
        // Only a ) right next to the brace can lead to switch, so any other token keeps Block
        // scope.
        if (!tokens.MoveNext() || tokenizer.GetTokenText(tokens.Current) != ")") {
            return result;
        }
		// Balances parentheses the same way as braces. For "switch (f(a)) {" the walk sees ) with
		// depth 1, ( back to 0, then the outer ( matches, and the next token is switch.
		depth = 0;
		while (true)
		{
			if (!tokens.MoveNext())
			{
				return result;
			}
          if (tokens.Current.Token.Kind == CompletionMode.TokenKind.Bracket) {
            string parenthesis = tokenizer.GetTokenText(tokens.Current);
				if (parenthesis == ")")
				{
					depth++;
				}
				else if (parenthesis == "(" && depth-- == 0)
				{
					break;
				}
			}
		}
		if (!tokens.MoveNext())
		{
			return result;
		}
		if (tokenizer.GetTokenText(tokens.Current) == "switch")
		{
            // Case scope is the one case in which the label and case-content settings affect the
            // depth.
            result.Scope = IndentationScope.Case;
		}
		return result;
      }
	}
	
	/// <summary>
	/// Block contents get depth 1 only when IndentBlockContents is on and IndentBraces is off. Case
	/// scope adds one level for each of IndentCaseContents and IndentCaseLabels, giving 0 to 2. The
	/// statement then records its changes into the shared editor.
	/// </summary>
	public void ApplyIndentation(tt1 statement) {
      IndentationScope scope = this.context.Scope;
      int depth;
      if (scope == IndentationScope.Block) {
        depth = !this.settings.Indentation.IndentBlockContents || this.settings.Indentation.IndentBraces ? 0 : 1;
      } else if (scope == IndentationScope.Case) {
        depth = (this.settings.Indentation.IndentCaseContents ? 1 : 0) + (this.settings.Indentation.IndentCaseLabels ? 1 : 0);
      } else {
        depth = 0;
      }
		statement.i_2(this.settings, depth, this.editor);
	}

    public List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> GetEdits(CompletionContext document, int indentSize, bool useTabs)
    {
        // Uses the context's indentation as the base that every level is added to.
        return this.editor.BuildEdits(document, this.context.Indentation, indentSize, useTabs);
    }

    /// <summary>
    /// int.MinValue marks the line for clearing: EnumerateLines then replaces its leading
    /// whitespace with an empty string.
    /// </summary>
    internal void MarkLine(int line)
    {
        this.editor.SetLineIndent(line, int.MinValue);
    }
    
	/// <summary>
	/// Collects indentation requests for lines firstLine..lastLine and converts them into text
	/// edits in BuildEdits.
	/// </summary>
	private class IndentationEditor : d31
	{
      private readonly int firstLine;
      private readonly int lastLine;
      private readonly qz options;
      private readonly bool trackParentheses;
      /// <summary>
      /// Indexed by line minus firstLine. -1 means no explicit level, int.MinValue means strip the
      /// indentation, and a value of 0 or more is a count of indent levels above the base.
      /// </summary>
      private List<int> lineIndents = new List<int>();
      /// <summary>
      /// Ranges between an opening and a closing token, used by LineIndentTracker to align
      /// continuation lines with the opening token.
      /// </summary>
      private List<StatementIndenter.IndentationEditor.IndentationSpan> spans = new List<StatementIndenter.IndentationEditor.IndentationSpan>();
      private List<StatementIndenter.IndentationEditor.IndentationChange> changes = new List<StatementIndenter.IndentationEditor.IndentationChange>();
		
		public IndentationEditor(int firstLine, int lastLine, qz options, bool trackParentheses) {
			this.firstLine = firstLine;
			this.lastLine = lastLine;
			this.options = options;
			this.trackParentheses = trackParentheses;
		}
		
		public void AddLineChange(SourceTokens.SourceToken token, string text) {
			if (token.e == null)
			{
				return;
			}
			// A token that is not flagged a and already carries text as its whitespace f needs no
			// change. A flagged token becomes a MergeWithPrevious change that joins it onto the
			// previous line.
			if (!token.a && token.f == text)
			{
				return;
			}
            changes.Add(new StatementIndenter.IndentationEditor.IndentationChange
            {
                Kind = token.a ? ChangeKind.MergeWithPrevious : ChangeKind.Replace,
                Position = StatementIndenter.GetTokenPoint(token, false),
                IsRelative = true,
                Text = text
            });
		}
		
		/// <summary>
		/// Anchored at the token's end, with IsRelative false, so BuildEdits replaces the
		/// whitespace that follows the token rather than the whitespace before it.
		/// </summary>
		public void AddClosingChange(SourceTokens.SourceToken token, string text) {
			if (token.e == null)
			{
				return;
			}
            changes.Add(new StatementIndenter.IndentationEditor.IndentationChange
            {
                Kind = ChangeKind.Replace,
                Position = StatementIndenter.GetTokenPoint(token, true),
                IsRelative = false,
                Text = text
            });
		}
		
		public void AddAlignedChange(SourceTokens.SourceToken token, int indent) {
			if (token.e == null)
			{
				return;
			}
			// For a token flagged a, the level is recorded for its whole line. Otherwise an Adjust
			// change breaks the line before the token at that level.
			if (token.a)
			{
				this.SetIndentFromSpan(token, indent);
				return;
			}
            changes.Add(new StatementIndenter.IndentationEditor.IndentationChange
            {
                Kind = ChangeKind.Adjust,
                Position = StatementIndenter.GetTokenPoint(token, false),
                IsRelative = true,
                Indent = indent
            });
		}
		
		public void SetLineIndent(int line, int indent) {
			int index = line - this.firstLine;
			// Lines before firstLine are ignored, and gaps are padded with -1 ("no explicit
			// level"). Any negative indent collapses to int.MinValue, so -1 cannot be set
			// explicitly.
			if (index >= 0)
			{
              while (lineIndents.Count <= index) {
                lineIndents.Add(-1);
              }
              if (indent < 0) {
                indent = int.MinValue;
              }
              lineIndents[index] = indent;
			}
		}
		
		public void SetIndentFromSpan(SourceTokens.SourceToken token, int indent) {
			if (token.e == null || !token.a)
			{
				return;
			}
			this.SetLineIndent(token.e.a, indent);
		}
		
		/// <summary>
		/// Sorts changes and spans by position, then walks the lines and the changes in step.
		/// changeIndex only moves forward while a change is on the current line, so the sorted
		/// order matters. Each line can yield whitespace edits from changes plus one edit for its
		/// leading indentation.
		/// </summary>
		public List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> BuildEdits(CompletionContext document, string baseIndent, int indentSize, bool useTabs) {
            List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits = new List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>>();
            changes.Sort(IndentationChange.CompareChanges);
            spans.Sort(IndentationSpan.CompareByStart);
            StatementIndenter.IndentationEditor.LineIndentTracker tracker = !this.trackParentheses ? null : new StatementIndenter.IndentationEditor.LineIndentTracker(this.spans, indentSize, useTabs);
			int changeIndex = 0;
            foreach (StatementIndenter.IndentationEditor.LineSegment segment in EnumerateLines(document, baseIndent, indentSize, useTabs))
            {
                // lastEnd stops two changes on one line from editing overlapping whitespace.
                // merged records that the line was joined upward, so its own indentation edit must
                // be skipped.
                int lastEnd = 0;
                bool merged = false;
                string replacement = segment.Replacement;
                if (tracker != null)
				{
					// An enclosing block span can override the line's indentation with an
					// alignment under its opening token.
					tracker.Enter(segment.Line, segment.Original.Length, segment.Indent, ref replacement);
				}
				while (changeIndex < changes.Count && changes[changeIndex].Position.Line == segment.Line)
				{
					StatementIndenter.IndentationEditor.IndentationChange change = changes[changeIndex];
					int end;
					int start;
					// Relative changes cover the run of spaces and tabs that ends at the token.
					// Absolute ones cover the run that starts after the token.
					if (change.IsRelative)
					{
						end = change.Position.Column;
						for (start = change.Position.Column; start > 0; start--)
						{
							if (segment.Text[start - 1] != ' ' && segment.Text[start - 1] != '\t')
							{
								break;
							}
						}
					}
					else
					{
						start = change.Position.Column;
						end = start;
						while (end < segment.Text.Length)
						{
							if (segment.Text[end] != ' ' && segment.Text[end] != '\t')
							{
								break;
							}
							end++;
						}
					}
					// A change whose whitespace begins inside the range already edited on this
					// line is skipped, but it is still consumed.
					if (start >= lastEnd)
					{
						lastEnd = end;
						string whitespace = segment.Text.Substring(start, end - start);
                        switch (change.Kind)
                        {
                            case ChangeKind.Replace:
                                {
                                    // Skips whitespace inside the leading indentation, which the
                                    // line-level edit handles, and skips empty whitespace at the
                                    // end of the line, so no trailing text is inserted there.
                                    if (whitespace != change.Text && start >= segment.Original.Length && (start < segment.Text.Length || whitespace != ""))
                                    {
                                        edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                                        {
                                            iStartLine = segment.Line,
                                            iEndLine = segment.Line,
                                            iStartIndex = start,
                                            iEndIndex = end
                                        }, change.Text == null ? "" : change.Text));
                                        if (tracker != null)
                                        {
                                            tracker.AdvanceLine(start, end - start, change.Text == null ? 0 : change.Text.Length);
                                        }
                                    }
                                    break;
                                }
                            case ChangeKind.MergeWithPrevious:
                                {
                                    // Only a token preceded by nothing but whitespace can be
                                    // joined. The edit spans from the previous line's last
                                    // non-blank character to the token, so the line break is
                                    // replaced by change.Text.
                                    if (segment.Line <= 0 || start != 0)
                                    {
                                        break;
                                    }
                                    string previousLine = document.GetLine(segment.Line - 1);
                                    IndentationHelper.GetIndentation(segment.Text);
                                    int previousEnd = previousLine.Length;
                                    while (previousEnd > 0)
                                    {
                                        if (previousLine[previousEnd - 1] != '\t' && previousLine[previousEnd - 1] != ' ')
                                        {
                                            break;
                                        }
                                        previousEnd--;
                                    }
                                    edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                                    {
                                        iStartLine = segment.Line - 1,
                                        iEndLine = segment.Line,
                                        iStartIndex = previousEnd,
                                        iEndIndex = end
                                    }, change.Text == null ? "" : change.Text));
                                    if (tracker != null)
                                    {
                                        tracker.Restore(previousEnd, end, change.Text == null ? 0 : change.Text.Length);
                                    }
                                    merged = true;
                                    break;
                                }
                            case ChangeKind.Adjust:
                                {
                                    // Builds base indentation plus change.Indent levels, and the
                                    // edit replaces the whitespace before the token with a newline
                                    // and that indentation.
                                    string indent = baseIndent;
                                    for (int level = 0; level < change.Indent; level++)
                                    {
                                        IndentationHelper.ApplyIndent(ref indent, indentSize, useTabs);
                                    }
                                    if (tracker != null)
                                    {
                                        tracker.ExitScope(start, end - start, change.Indent, ref indent);
                                    }
                                    edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                                    {
                                        iStartLine = segment.Line,
                                        iEndLine = segment.Line,
                                        iStartIndex = start,
                                        iEndIndex = end
                                    }, document.GetNewLine(segment.Line) + indent));
                                    break;
                                }
                        }
					}
					changeIndex++;
				}
				if (tracker != null)
				{
					tracker.CheckLine(segment.Line);
				}
                // Replaces the leading whitespace only when it changes and the line has content.
                // Whitespace-only lines, where Original equals Text, are left alone.
                if (!merged && replacement != segment.Original && segment.Original != segment.Text)
                {
                    edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                    {
                        iStartLine = segment.Line,
                        iEndLine = segment.Line,
                        iStartIndex = 0,
                        iEndIndex = segment.Original.Length
                    }, replacement));
                }
			}
			// Descending order means applying the edits in sequence never shifts the coordinates
			// of edits not yet applied.
			edits.Sort(CompareEdits);
			return edits;
		}
		
		private int CompareEdits(KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> first, KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> second)
		{
			int value;
			if (first.Key.iStartLine != second.Key.iStartLine)
			{
				value = first.Key.iStartLine;
				// The comparison is negated so that later lines, and later columns within a line,
				// sort first.
				return -value.CompareTo(second.Key.iStartLine);
			}
			value = first.Key.iStartIndex;
			return -value.CompareTo(second.Key.iStartIndex);
		}
		
		/// <summary>
		/// Yields one segment per line from firstLine to lastLine, computing the new indentation
		/// lazily while BuildEdits consumes them.
		/// </summary>
		private IEnumerable<StatementIndenter.IndentationEditor.LineSegment> EnumerateLines(CompletionContext document, string baseIndent, int indentSize, bool useTabs)
		{
			string previousOriginal = null;
			string previousIndent = null;
			int count = this.lastLine - this.firstLine + 1;
			for (int index = 0; index < count; index++)
			{
				string text = document.GetLine(index + this.firstLine);
				string original = IndentationHelper.GetIndentation(text);
				bool clear = false;
				int lineIndent = (index < this.lineIndents.Count) ? this.lineIndents[index] : -1;
				string indent;
				// An explicit level 2, for example, applies IndentationHelper.ApplyIndent twice to
				// baseIndent.
				if (lineIndent >= 0)
				{
					indent = baseIndent;
					for (int level = 0; level < lineIndent; level++)
					{
						IndentationHelper.ApplyIndent(ref indent, indentSize, useTabs);
					}
				}
				else
				{
					// Without an explicit level, the first line keeps its own whitespace. Later
					// lines are rebased from the previous line's original and computed
					// indentation.
					if (previousOriginal == null || previousIndent == null)
					{
						indent = original;
					}
					else
					{
						indent = IndentationHelper.RebaseIndentation(previousOriginal, original, previousIndent, indentSize, useTabs);
					}
					// A cleared line still stores its rebased indent as previousIndent, so the
					// following lines are computed as if it had not been cleared.
					if (lineIndent == int.MinValue)
					{
						clear = true;
					}
				}
				yield return new StatementIndenter.IndentationEditor.LineSegment
				{
					Line = this.firstLine + index,
					Replacement = clear ? "" : indent,
					Original = original,
					Text = text,
					Indent = lineIndent
				};
				previousOriginal = original;
				previousIndent = indent;
			}
		}
		
		public qz Options
		{
			get
			{
				return this.options;
			}
		}
		
		public void AddSpan(SourceTokens.SourceToken start, SourceTokens.SourceToken end, bool isBlock)
		{
			// Spans are recorded only when g() holds for both tokens.
			if (!start.g() || !end.g())
			{
				return;
			}
			this.spans.Add(new StatementIndenter.IndentationEditor.IndentationSpan(start, end, isBlock));
		}
        
		/// <summary>
		/// One whitespace request at Position. Text is used by Replace and MergeWithPrevious, and
		/// Indent by Adjust.
		/// </summary>
		private struct IndentationChange
		{
			public ChangeKind Kind;
			public TextPoint Position;
			public bool IsRelative;
			public string Text;
			public int Indent;
			public static int CompareChanges(StatementIndenter.IndentationEditor.IndentationChange first, StatementIndenter.IndentationEditor.IndentationChange second)
			{
				if (TextPoint.AreEqual(first.Position, second.Position))
				{
					return 0;
				}
				if (TextPoint.IsBefore(first.Position, second.Position))
				{
					return -1;
				}
				return 1;
			}
		}
		
		/// <summary>
		/// Follows, line by line, which parenthesis spans are open and how the current line's text
		/// has moved, so that continuation lines inside a block span can be padded to the column
		/// after the opening token.
		/// </summary>
		private class LineIndentTracker
		{
			private List<StatementIndenter.IndentationEditor.IndentationSpan> spans;
            private int nextSpan;
			private readonly bool useTabs;
			private readonly int indentSize;
			/// <summary>
			/// shift is the column offset between the original text and the edited text on the
			/// current logical line. indentLength is the original indentation length of that line.
			/// </summary>
			private int shift;
			private int indentLength;
			private int previousIndentLength;
			private string currentIndent;
			private string previousIndent;
            /// <summary>
            /// Spans that contain the current point, innermost on top.
            /// </summary>
            private Stack<StatementIndenter.IndentationEditor.IndentationSpan> openSpans = new Stack<StatementIndenter.IndentationEditor.IndentationSpan>();
			private int currentLine = -1;
			private int currentDepth = -1;
			private int previousDepth = -1;
			
			public LineIndentTracker(List<StatementIndenter.IndentationEditor.IndentationSpan> spans, int indentSize, bool useTabs)
			{
				this.spans = spans;
                this.nextSpan = 0;
				this.indentSize = indentSize;
				this.useTabs = useTabs;
			}
			
			/// <summary>
			/// Pops open spans that ended before point, then opens every span whose start is at or
			/// before point. Each opened span that has not already ended captures the current
			/// indent, original indent length, shift and depth.
			/// </summary>
			private void Advance(TextPoint point, bool inclusive)
			{
				while (this.openSpans.Count > 0 && TextPoint.IsAfter(point, this.openSpans.Peek().End))
				{
					this.openSpans.Pop();
				}
                while (nextSpan < this.spans.Count)
				{
                    StatementIndenter.IndentationEditor.IndentationSpan span = this.spans[nextSpan];
                    if (TextPoint.IsAfter(span.Start, point))
                    {
                        break;
                    }
					if (!TextPoint.IsBefore(span.End, point))
					{
						span.Assign(this.indentLength, this.currentIndent, this.shift, this.currentDepth);
						this.openSpans.Push(span);
					}
                    nextSpan++;
				}
			}
			
			public void Enter(int line, int originalIndentLength, int depth, ref string indent) {
				// The spans still open at this point are those that continued past the previous
				// line, because CheckLine already advanced to that line's end.
				this.ApplyOpenSpan(depth, ref indent);
				this.currentLine = line;
				this.previousIndent = this.currentIndent;
				this.currentIndent = indent;
				this.shift = 0;
				this.previousIndentLength = this.indentLength;
				this.indentLength = originalIndentLength;
				this.previousDepth = this.currentDepth;
				this.currentDepth = depth;
				this.Advance(new TextPoint(line, 0), false);
			}
			
			/// <summary>
			/// Uses the innermost open span only if it is a block span. Each level by which depth
			/// exceeds the span's depth adds one indent on top of the aligned padding.
			/// </summary>
			private void ApplyOpenSpan(int depth, ref string indent) {
				if (this.openSpans.Count > 0 && this.openSpans.Peek().IsBlock)
				{
					string padded = this.openSpans.Peek().PaddedText;
					if (padded != null)
					{
						int spanDepth = this.openSpans.Peek().Depth;
						if (spanDepth != -1 && spanDepth != -1 && depth > spanDepth)
						{
							int extra = depth - spanDepth;
							while (extra-- > 0)
							{
								IndentationHelper.ApplyIndent(ref padded, this.indentSize, this.useTabs);
							}
						}
						indent = padded;
					}
				}
			}
			
			public void CheckLine(int line) {
				if (this.currentLine != line)
				{
					// Enter and CheckLine must be called in pairs for the same line.
					throw new Exception("Dynamic indentation manager error: line mismatch");
				}
				// Moving to the end of the line opens the spans that start anywhere on it for the
				// lines that follow.
				this.Advance(new TextPoint(line, int.MaxValue), true);
			}
			
			/// <summary>
			/// Spans opening before the replaced whitespace keep the old shift. Replacing 3 spaces
			/// with 1 then lowers shift by 2 for spans later on the line.
			/// </summary>
			public void AdvanceLine(int column, int removedLength, int insertedLength) {
				this.Advance(new TextPoint(this.currentLine, column + removedLength), true);
				this.shift += insertedLength - removedLength;
			}
			
			public void ExitScope(int column, int length, int depth, ref string indent) {
				this.Advance(new TextPoint(this.currentLine, column + length), true);
				this.ApplyOpenSpan(depth, ref indent);
				// After a line break the token starts a new logical line. With indentLength 4 and
				// the token at column 20, shift becomes -16, so a span starting at 25 pads
				// 25-4-16=5 columns, its distance from the token.
				this.shift = -(column + length - this.indentLength);
				this.previousIndent = this.currentIndent;
				this.currentIndent = indent;
				this.previousDepth = this.currentDepth;
				this.currentDepth = depth;
			}
			
			internal void Restore(int column, int end, int insertedLength) {
              // After joining this line onto the previous one, spans are measured against the
              // previous line's indentation and depth. The shift maps this line's columns onto the
              // joined line.
              if (this.previousIndent == null) {
				this.currentIndent = "";
              } else {
				this.currentIndent = this.previousIndent;
              }
				this.currentDepth = this.previousDepth;
				int consumed = end - this.indentLength;
				// Example: previous line "  foo" (indent 2, end 5) and this line "    (x" (indent
				// 4, token at 4) with nothing inserted gives shift 3. A span starting at 5 then
				// pads 4, matching "(" ending at column 6 on "  foo(x".
				this.shift = column + insertedLength - this.previousIndentLength - consumed;
			}
		}
		
		private class IndentationSpan
		{
			public readonly TextPoint Start;
			public readonly TextPoint End;
			public SourceTokens.SourceToken StartNode;
			public SourceTokens.SourceToken EndNode;
			public readonly bool IsBlock;
			private string baseIndent;
			private int shift;
			private int baseColumn;
			private int depth;
			
			public IndentationSpan(SourceTokens.SourceToken start, SourceTokens.SourceToken end, bool isBlock)
			{
              // The span covers the gap from the end of the opening token to the start of the
              // closing token.
              this.Start = new TextPoint(start.e.a, start.c.End);
              this.End = new TextPoint(end.e.a, end.c.Start);
				this.StartNode = start;
				this.EndNode = end;
				this.IsBlock = isBlock;
			}
			
			public static int CompareByStart(StatementIndenter.IndentationEditor.IndentationSpan first, StatementIndenter.IndentationEditor.IndentationSpan second)
			{
				if (TextPoint.AreEqual(first.Start, second.Start))
				{
					return 0;
				}
				if (TextPoint.IsBefore(first.Start, second.Start))
				{
					return -1;
				}
				return 1;
			}
			
			public int Depth
			{
				get
				{
					return this.depth;
				}
			}
			
			internal void Assign(int column, string indent, int shift, int depth)
			{
				this.baseIndent = indent;
				this.baseColumn = column;
				this.shift = shift;
				this.depth = depth;
			}
			
			public string PaddedText
			{
				get
				{
					// Padding is the span start's distance from the original indentation,
					// corrected by shift. With a start at column 8, an original indent of 4, shift
					// 0 and a new indent of a tab, the result is a tab plus 4 spaces.
					int padding = this.Start.Column - this.baseColumn + this.shift;
					if (padding <= 0)
					{
						return this.baseIndent;
					}
                    return this.baseIndent + new String(' ', padding);
                }
			}
		}
		
		private enum ChangeKind
		{
			Replace,
			MergeWithPrevious,
			Adjust
		}
        
		private struct LineSegment
		{
			/// <summary>
			/// Line is absolute. Text is the whole line, Original its leading whitespace,
			/// Replacement the new indentation ("" when cleared), and Indent the lineIndents value.
			/// </summary>
			public int Line;
			public string Text;
			public string Replacement;
			public string Original;
			public int Indent;
		}
	}
	
	public enum IndentationScope
	{
      /// <summary>
      /// ReadContextAt produces None2 when no enclosing brace is found, Block for a brace, and Case
      /// for a brace after a switch head.
      /// </summary>
      Plain,
      Block,
      None2,
      Case
	}
	
	public struct IndentationContext
	{
		public IndentationScope Scope;
		public string Indentation;
		/// <summary>
		/// True when text precedes the enclosing brace on its line.
		/// </summary>
		public bool BraceAfterText;
		public TextPoint Position;
	}
}
