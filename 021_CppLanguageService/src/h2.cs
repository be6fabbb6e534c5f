/*
 * Turns the text of a function that carries a body into a declaration plus a copy qualified with
 * the class name. FormatDefinition tokenises the lines and scans top-level tokens up to the first
 * "{" (or ":" when stopAtColon is set). That scan finds the function name, the parameter list and
 * any virtual or static keywords, and queues per-line edits. The key of the result holds the
 * header lines ending in ";". The value holds the lines with the edits applied, linePrefix removed
 * and parameter lines re-indented by the shift the edits caused.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;


static class CodeFormatter
{
	private static IEnumerable<KeyValuePair<SourceTokens.LineEntry, CompletionMode.LexToken[]>> TokenizeLines(string[] lines, CompletionMode tokenizer, bool flag)
	{
		// The kind left by one line is passed into the next Tokenize call. Each line index is
		// stored in the entry's a field, which later indexes the per-line edit lists.
		var state = CompletionMode.TokenKind.Normal;
		for (int lineNumber = 0; lineNumber < lines.Length; ++lineNumber)
		{
			var line = lines[lineNumber];
			var tokens = tokenizer.Tokenize(line, ref state, flag);
			yield return new KeyValuePair<SourceTokens.LineEntry, CompletionMode.LexToken[]>(new SourceTokens.LineEntry { a = lineNumber, d = line }, tokens);
		}
	}

	public static KeyValuePair<string[], string[]> FormatDefinition(string[] lines, string functionName, string className, string linePrefix, CppEngine2 engine, bool stopAtColon)
	{
		var tokenizer = new SourceTokens(null);
		var tokenizedLines = CodeFormatter.TokenizeLines(lines, tokenizer.h(), true);

		SourceTokens.SourceToken prev, functionNameToken, firstIdentifier, openBracketToken, curlyBraceToken, semicolonToken, finalCloseBracketToken;
		prev = functionNameToken = firstIdentifier = openBracketToken = curlyBraceToken = semicolonToken = finalCloseBracketToken = new SourceTokens.SourceToken();
		// Holds the edits queued for each line index, applied later from the highest offset down.
		List<TextEdit>[] arrayOfItemsToInsert = new List<TextEdit>[lines.Length];
		int parenthesisLevel = 0;

		foreach (var token in tokenizer.f(tokenizedLines, false, false))
		{
			if (token.b == "(")
			{
				if (parenthesisLevel == 0)
					openBracketToken = token;

				// The name check repeats at each top-level "(" until a matching token is found.
				// firstIdentifier is taken from the first top-level "(" preceded by an identifier.
				if (parenthesisLevel == 0 && functionNameToken.b == null)
				{
					if (prev.b == functionName)
						functionNameToken = prev;
					if (firstIdentifier.b == null && prev.c.Kind == CompletionMode.TokenKind.Identifier)
						firstIdentifier = prev;
				}

				parenthesisLevel++;
			}
			else if (token.b == ")")
			{
				parenthesisLevel--;
				if (parenthesisLevel == 0)
					finalCloseBracketToken = token;
			}
			else if (parenthesisLevel == 0)
			{
				if (token.b == ";")
					semicolonToken = token;

				if (token.b == "{" || (stopAtColon && token.b == ":"))
				{
					curlyBraceToken = token;
					break;
				}

				// When the next token is on the same line, the keyword is deleted together with
				// the whitespace after it, so "virtual void" loses 8 characters. Otherwise only
				// the keyword itself goes.
				if (prev.b == "virtual" || prev.b == "static")
				{
					int len;
					if (prev.e == token.e)
						len = token.c.Start - prev.c.Start;
					else
						len = prev.c.GetLength();

					if (arrayOfItemsToInsert[prev.e.a] == null)
						arrayOfItemsToInsert[prev.e.a] = new List<TextEdit>();
					arrayOfItemsToInsert[prev.e.a].Add(new TextEdit { Offset = prev.c.Start, Length = len });
				}
			}

			prev = token;
		}

		// Falls back to firstIdentifier when no token matching functionName was found. If g() is
		// still false for it, no class qualifier is inserted.
		if (!functionNameToken.g())
			functionNameToken = firstIdentifier;

		if (functionNameToken.g())
		{
			int lineNumber = functionNameToken.e.a;
			if (arrayOfItemsToInsert[lineNumber] == null)
				arrayOfItemsToInsert[lineNumber] = new List<TextEdit>();
			arrayOfItemsToInsert[lineNumber].Add(new TextEdit { Offset = functionNameToken.c.Start, Replacement = className + "::", Length = 0 });
		}

		// Without the stop token, the lines come back unchanged along with an empty second array.
		if (!curlyBraceToken.g())
			return new KeyValuePair<string[], string[]>(lines, new string[0]);

		int headerLineNumber = curlyBraceToken.e.a;
		// A brace alone on its line means the header ends on the line above. For example,
		// ["virtual void Foo(int x)", "{", "}"] gives the header ["virtual void Foo(int x);"],
		// taken from the unedited lines.
		if (lines[headerLineNumber].Substring(0, curlyBraceToken.c.Start).Trim() == "")
			headerLineNumber--;

		string[] prevText = new string[headerLineNumber + 1];
		for (int line = 0; line <= headerLineNumber; line++)
			prevText[line] = lines[line];

		prevText[headerLineNumber] = prevText[headerLineNumber].TrimEnd(null) + ";";

		int bodyStartLine = 0;
		// With stopAtColon and a top-level ";" before the stop token, the second array starts at
		// the first non-blank line after that ";", never later than the last line.
		if (stopAtColon == true && semicolonToken.g())
		{
			bodyStartLine = semicolonToken.e.a + 1;
			for (; bodyStartLine < lines.Length - 1; bodyStartLine++)
			{
				if (!string.IsNullOrEmpty(lines[bodyStartLine].Trim()))
					break;
			}
		}

		string[] output = new string[lines.Length - bodyStartLine];

		int currentParenthesisOffset = 0;
		bool enableParenthesisIndentation = engine.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation;

		for (int line = bodyStartLine; line < lines.Length; line++)
		{
			bool isOpenParenthesisLine = (openBracketToken.e != null && openBracketToken.e.a == line);
			if (isOpenParenthesisLine)
				currentParenthesisOffset = 0;

			string currLine = lines[line];

			if (arrayOfItemsToInsert[line] != null)
			{
				// Applying edits from the highest offset down keeps the lower offsets valid. On
				// "virtual void Foo(int x)" with className "Cls", "Cls::" goes in at 13 and then 8
				// characters go at 0. This gives "void Cls::Foo(int x)" and a net shift of 5 - 8 =
				// -3.
				arrayOfItemsToInsert[line].Sort((x, y) => y.Offset.CompareTo(x.Offset));
				foreach (var item in arrayOfItemsToInsert[line])
				{
					currLine = currLine.Substring(0, item.Offset) + item.Replacement + currLine.Substring(item.Offset + item.Length);
					if (isOpenParenthesisLine && enableParenthesisIndentation)
						currentParenthesisOffset += (item.Replacement?.Length ?? 0) - item.Length;
				}
			}

			if (currLine.StartsWith(linePrefix))
				currLine = currLine.Substring(linePrefix.Length);

			// Later lines have their leading whitespace widened by a positive shift, or lose that
			// many spaces at the last run found for a negative one. A line whose leading run is
			// too short keeps its indentation.
			if (enableParenthesisIndentation && currentParenthesisOffset != 0 && !isOpenParenthesisLine)
			{
				string initialSpaces = IndentationHelper.GetIndentation(currLine);
				int initialSpacesLen = initialSpaces.Length;

				if (currentParenthesisOffset > 0)
					initialSpaces += new string(' ', currentParenthesisOffset);
				else
				{
					int position = initialSpaces.LastIndexOf(new string(' ', -currentParenthesisOffset));
					if (position != -1)
						initialSpaces = initialSpaces.Substring(0, position) + initialSpaces.Substring(position - currentParenthesisOffset);
				}

				currLine = initialSpaces + currLine.Substring(initialSpacesLen);
			}

			// The shift is reset after the line holding the last top-level ")", so the lines after
			// it keep their indentation.
			if (finalCloseBracketToken.e != null && finalCloseBracketToken.e.a == line)
				currentParenthesisOffset = 0;

			output[line - bodyStartLine] = currLine;
		}

		return new KeyValuePair<string[], string[]>(prevText, output);
	}

	private struct TextEdit
	{
		public int Offset;

		public int Length;

		public string Replacement;
	}
}
