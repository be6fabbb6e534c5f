using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The engine's completion list for one request (SourceFileManager.GetCompletionData). The names
/// of all entries are kept in one Buffer, each symbol pointing into it by Offset and Length. When
/// the list was computed on patched text, Text, Line and Column give that text and the position in
/// it (Line and Column are -1 otherwise); FormatCompletionItem hands them back to the engine.
/// Request is what the engine found at the position, CompletionFlags how the list was asked for.
/// </summary>
internal class CompletionSet
{
	public readonly byte[] RawData;
	public readonly RawCompletionList.Entry[] Entries;
	public readonly Symbol[] Symbols;
	public readonly string Buffer;
	public readonly string Text;
	public readonly int Line;
	public readonly int Column;
	public readonly CompletionRequestContext Request;
	public readonly CompletionFlags? CompletionFlags;

	public struct Symbol
	{
		public int Offset;
		public int Length;
		public CompletionItemFlags Flags;
		public SymbolType Type;
		public SymbolGlyph Glyph;
		public SymbolAccess Access;
	}

	public CompletionSet(RawCompletionList completions, CompletionFlags flags, string text, int line, int column)
		: this(completions.RawData, completions.Symbols ?? new RawCompletionList.Entry[0], completions.Request ?? new CompletionRequestContext(), flags, text, line, column)
	{
	}

	/// <summary>
	/// The list with code snippet shortcuts appended after the engine's entries, flagged as
	/// snippets.
	/// </summary>
	public CompletionSet(CompletionSet source, List<string> snippets)
		: this(source.RawData, Append(source.Entries, snippets), source.Request, source.CompletionFlags, source.Text, source.Line, source.Column)
	{
	}

	CompletionSet(byte[] rawData, RawCompletionList.Entry[] entries, CompletionRequestContext request, CompletionFlags? flags, string text, int line, int column)
	{
		RawData = rawData;
		Entries = entries;
		Request = request;
		CompletionFlags = flags;
		Text = text;
		Line = line;
		Column = column;

		StringBuilder buffer = new StringBuilder();
		Symbols = new Symbol[entries.Length];
		for (int i = 0; i < entries.Length; i++)
		{
			string name = GetName(entries[i]);
			Symbols[i] = new Symbol { Offset = buffer.Length, Length = name.Length, Flags = entries[i].Flags, Type = entries[i].Type, Glyph = entries[i].Glyph, Access = entries[i].Access };
			buffer.Append(name);
		}
		Buffer = buffer.ToString();
	}

	static RawCompletionList.Entry[] Append(RawCompletionList.Entry[] entries, List<string> snippets)
	{
		List<RawCompletionList.Entry> result = new List<RawCompletionList.Entry>(entries);
		foreach (string shortcut in snippets)
			result.Add(new RawCompletionList.Entry { Text = shortcut, NameLength = shortcut.Length, Flags = CompletionItemFlags.Snippet });
		return result.ToArray();
	}

	static string GetName(RawCompletionList.Entry entry)
	{
		if (entry.Text == null)
			return "";
		if (entry.NameLength <= 0 || entry.NameLength >= entry.Text.Length)
			return entry.Text;
		return entry.Text.Substring(0, entry.NameLength);
	}

	public int GetCount()
	{
		return Entries.Length;
	}

	public int GetSymbolCount()
	{
		return Symbols.Length;
	}

	/// <summary>
	/// The name of the entry, as the engine matches it against typed text.
	/// </summary>
	public string GetEntryText(int index)
	{
		return GetName(Entries[index]);
	}

	public string GetSymbolName(int index)
	{
		return Buffer.Substring(Symbols[index].Offset, Symbols[index].Length);
	}
}
