/*
 * Parses makefile text for the editor, once per request. ParseSource splits the buffer into lines
 * and checks whether the caret sits in a "$(" variable name; only then does it build a tree of
 * assigned variable names that follows include directives. On request it also pairs brackets and
 * builds collapsible regions for comment blocks and rule bodies. CollectIncludes and
 * ParseFileIncludes call each other, sharing one visited dictionary so that include cycles end.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

public class MakefileParser : IParseService
{
	/// <summary>
	/// Returns null when the column is past the line, there is no "$", or the last "$" is not
	/// followed by "(". It returns "" when "$" ends the prefix or the name holds a non-letter;
	/// otherwise it returns the letters after "$(" and sets hasDollarPrefix. For "a $(FO" at column
	/// 6, "$" is at 2, the name starts at 4, and the result is "FO".
	/// </summary>
	public string ExtractDollarPrefix(string line, int column, out bool hasDollarPrefix)
	{
		hasDollarPrefix = false;
		if (column > line.Length)
			return null;
		string prefix = line.Substring(0, column);
		int index = prefix.LastIndexOf("$");
		if (index >= 0)
		{
			// A trailing "$" returns "" with hasDollarPrefix false; a trailing "$(" passes on and
			// returns "" with it true.
			if (index + "$".Length == prefix.Length)
				return "";
			if (prefix[index + "$".Length] == '(')
				index += "$".Length + 1;
			else
				return null;
			for (int i = index; i < prefix.Length; ++i)
				if (!char.IsLetter(prefix[i]))
					return "";
			hasDollarPrefix = true;
			return prefix.Substring(index);
		}
		return null;
	}
    protected IncludeCompletionSource.IncludeNode ParseFileIncludes(string path, Dictionary<string, bool> visited)
	{
		// A missing include file yields null, which the caller leaves out of the tree.
		if (!System.IO.File.Exists(path))
			return null;
		var lines = System.IO.File.ReadAllLines(path);
		return this.CollectIncludes(path, lines, visited);
	}
    protected IncludeCompletionSource.IncludeNode CollectIncludes(string path, string[] lines, Dictionary<string, bool> visited)
	{
		// Keyed by the path string as given, so a file reached again, including through a cycle,
		// returns null.
		if (visited.ContainsKey(path))
			return null;
		visited.Add(path, true);
		IncludeCompletionSource.IncludeNode node = new IncludeCompletionSource.IncludeNode();
		node.Children = new List<IncludeCompletionSource.IncludeNode>();
		var names = new Dictionary<string, bool>();
		for (int i = 0; i < lines.Length; i++)
		{
			string line;
			// The result replaces i, so the loop's increment moves past every line
			// ReadContinuation consumed.
			i = MakefileDocument.MakefileLine.ReadContinuation(i, ref lines, out line);
			if (MakefileDocument.VariableAssignment.IsAssignmentLine(line))
			{
				var assignment = new MakefileDocument.VariableAssignment(line, i, i);
				// Only assignment names are collected; the dictionary drops duplicates within a
				// file.
				names[assignment.Name] = true;
			}
			else
			{
				MakefileDocument.DirectiveKind kind;
				if (MakefileDocument.DirectiveLine.TryParseDirective(line, out kind))
				{
					if (kind == MakefileDocument.DirectiveKind.Include || kind == MakefileDocument.DirectiveKind.DashInclude || kind == MakefileDocument.DirectiveKind.SoftInclude)
					{
						// An exception from this directive or the files under it skips the rest of
						// the directive, and the scan goes on with the next line.
						try
						{
							var directive = new MakefileDocument.DirectiveLine(line, i, i);
							var argument = directive.GetArgument();
							if (string.IsNullOrEmpty(argument))
								continue;
							// Each space-separated word names one file; relative names resolve
							// against the including file's directory.
							foreach (var file in argument.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
							{
								var includePath = file;
								if (!System.IO.Path.IsPathRooted(includePath))
									includePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), includePath);
								var child = this.ParseFileIncludes(includePath, visited);
								if (child != null)
									node.Children.Add(child);
							}
						}
						catch
						{
						}
					}
				}
			}
		}
		node.Names = new List<string>(names.Keys);
        return node;
    }
    /// <summary>
    /// BraceMatches and CollapsibleRegions are created only when requested and stay null otherwise.
    /// </summary>
    public ParseResult ParseSource(ParseRequest request, bool collectBraces, bool collectRegions)
    {
        IncludeCompletionSource source = new IncludeCompletionSource();
        ParseResult result = new ParseResult(source);
        if (collectBraces)
            result.BraceMatches = new List<SourceSpan[]>();
        if (collectRegions)
            result.CollapsibleRegions = new List<ParseResult.OutlineRegion>();
        // Split on "\n" alone, so a "\r" stays at the end of its piece; request.Line must be a
        // valid index into these pieces.
        var lines = request.Text.Split(new string[] { "\n" }, StringSplitOptions.None);
        source.Prefix = this.ExtractDollarPrefix(
            lines[request.Line],
            request.Column,
            out source.UseDollarPrefix
        );
        if (source.Prefix != null)
        {
            var visited = new Dictionary<string, bool>();
            // The current file is taken from the request text, not from disk, and its name seeds
            // visited.
            source.Root = this.CollectIncludes(request.FileName, lines, visited);
        }
        if (collectBraces)
        {
            // Openers from all lines share one stack. A closer pairs with whatever opener is on
            // top, of any kind; a closer with nothing open is ignored, and comment lines are
            // skipped.
            var openBraces = new Stack<SourceSpan>();
            var braceChars = new char[] { '[', ']', '(', ')', '{', '}' };
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                if (MakefileDocument.CommentLine.IsCommentLine(lines[lineIndex]))
                    continue;
                int position = 0;
                while (position < lines[lineIndex].Length && (position = lines[lineIndex].IndexOfAny(braceChars, position)) > 0)
                {
                    switch (lines[lineIndex][position])
                    {
                        case '(':
                        case '[':
                        case '{':
                            openBraces.Push(new SourceSpan { StartIndex = position, EndIndex = position + 1, StartLine = lineIndex, EndLine = lineIndex });
                            break;
                        case ')':
                        case ']':
                        case '}':
                            if (openBraces.Count > 0)
                                result.BraceMatches.Add(new SourceSpan[] { openBraces.Pop(), new SourceSpan { StartIndex = position, EndIndex = position + 1, StartLine = lineIndex, EndLine = lineIndex } });
                            break;
                    }
                    ++position;
                }
            }
        }
        if (collectRegions)
        {
            ParseResult.OutlineRegion ruleRegion = null;
            ParseResult.OutlineRegion commentRegion = null;
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var startLine = lineIndex;
                string text;
                lineIndex = MakefileDocument.MakefileLine.ReadContinuation(lineIndex, ref lines, out text);
                if (MakefileDocument.CommentLine.IsCommentLine(text))
                {
                    // A comment line whose Comment is null ends the open comment block instead of
                    // joining it.
                    var comment = new MakefileDocument.CommentLine(text, startLine, lineIndex).Comment;
                    if (comment == null)
                    {
                        // A block is kept only if it spans more than one line.
                        if (commentRegion != null)
                            if (commentRegion.Span.iEndLine > commentRegion.Span.iStartLine)
                            {
                                result.CollapsibleRegions.Add(commentRegion);
                                commentRegion = null;
                            }
                            else
                                commentRegion = null;
                    }
                    else if (commentRegion == null)
                        commentRegion = new ParseResult.OutlineRegion
                        {
                            Span = new TextSpan
                            {
                                iStartIndex = 0,
                                iStartLine = startLine,
                                iEndIndex = lines[lineIndex].TrimEnd().Length,
                                iEndLine = lineIndex
                            },
                            Banner = lines[startLine] + " ..."
                        };
                    else
                    {
                        commentRegion.Span.iEndLine = lineIndex;
                        commentRegion.Span.iEndIndex = lines[lineIndex].TrimEnd().Length;
                    }
                }
                else
                {
                    if (commentRegion != null)
                        if (commentRegion.Span.iEndLine > commentRegion.Span.iStartLine)
                        {
                            result.CollapsibleRegions.Add(commentRegion);
                            commentRegion = null;
                        }
                        else
                            commentRegion = null;
                    // Tab-started recipe lines extend the open rule region; comment lines were
                    // handled above and leave it open.
                    if (MakefileDocument.RecipeLine.IsRecipeLine(text, "\t") && ruleRegion != null)
                    {
                        ruleRegion.Span.iEndLine = lineIndex;
                        ruleRegion.Span.iEndIndex = lines[lineIndex].TrimEnd().Length;
                    }
                    else
                    {
                        if (ruleRegion != null)
                        {
                            result.CollapsibleRegions.Add(ruleRegion);
                            ruleRegion = null;
                        }
                        if (MakefileDocument.DirectiveLine.IsDirectiveLine(text) || !MakefileDocument.RuleLine.IsRuleLine(text))
                            continue;
                        // The region starts one column past the target, so the target stays
                        // visible; with no indent and target "all", it starts at column 4.
                        var rule = new MakefileDocument.RuleLine(text, startLine, lineIndex);
                        ruleRegion = new ParseResult.OutlineRegion
                        {
                            Span = new TextSpan
                            {
                                iStartIndex = rule.Indent.Length + rule.Target.Length + 1,
                                iStartLine = startLine,
                                iEndIndex = lines[lineIndex].TrimEnd().Length,
                                iEndLine = lineIndex
                            },
                            Banner = "..."
                        };
                    }
                }
            }
            // Open regions are added as they stand, so a final comment block is kept even on one
            // line.
            if (ruleRegion != null)
                result.CollapsibleRegions.Add(ruleRegion);
            if (commentRegion != null)
                result.CollapsibleRegions.Add(commentRegion);
        }
        return result;
    }
}
