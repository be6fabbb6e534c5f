using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

class DocCommentParser
{
	struct CommentSegment
	{
		public bool IsComment;
		public string Text;
	}

	/// <summary>
	/// Lazily yields each comment in order of appearance and skips the code between comments; a
	/// null text yields nothing.
	/// </summary>
	static IEnumerable<CommentSegment> CommentStart(string text)
	{
		if (text == null)
			yield break;

		bool isCode = false; 
		for (int start = 0; start < text.Length; )
		{
			int pos = text.IndexOf('/', start);
			// A slash in the last position cannot open a comment, so scanning stops there.
			if (pos >= text.Length - 1 || pos == -1)
				break;
			if (text[pos + 1] == '/' || text[pos + 1] == '*')
			{
				isCode = (text[pos + 1] == '/');

				// An unterminated comment runs to the end of the text, and the loop then ends
				// because start passes Length.
				int end = text.IndexOf(isCode ? "\n" : "*/", pos + 2);
				if (end == -1)
					end = text.Length;

				yield return new CommentSegment { Text = text.Substring(pos, end - pos), IsComment = !isCode };
				start = end + (isCode ? 1 : 2);
			}
			else
				start = pos + 1;
		}
	}
	static bool AllSymbolsAre(string s, char symbol)
	{
		if (s == null)
			return false;
		// Because of the trim, an empty or whitespace-only string counts as all symbols; only null
		// returns false.
		s = s.Trim();

		for (int i = 0; i < s.Length; i++)
			if (s[i] != symbol)
				return false;

		return true;
	}
	/// <summary>
	/// Returns the leading run of the given characters, e.g. "//! text" with '/' and '!' gives
	/// "//!".
	/// </summary>
	static string CutUntilFirstNotOf(string s, params char[] symbols)
	{
		string set = new string(symbols);
		for (int i = 0; i < s.Length; i++)
			if (set.IndexOf(s[i]) == -1)
				return s.Substring(0, i);
		return s;
	}

	public enum CommentKind {None, TripleSlash, DoubleSlashBang, DoubleSlash, BlockBang,
		  BlockStar, Block, BlockBanner, SlashLines};
	public struct CommentBlock
	{
		public CommentKind Kind;
		public List<string> Lines;

		public override string ToString()
		{
			StringBuilder result = new StringBuilder();
			if (Lines != null)
			{
				foreach (var l in Lines)
					result.AppendLine(l);
			}
			
			return result.ToString();
		}
	}

	public class ParsedComment
	{
		public string Summary;
		public string FullText;
		public string Remarks;
		public Dictionary<string, string> Parameters = new Dictionary<string, string>();
	}

	/// <summary>
	/// Returns null only for a null source; an empty block list still gives a result with empty
	/// Summary and FullText.
	/// </summary>
	public static ParsedComment Parse(CommentSource source)
	{
		CommentBlock[] comments = ExtractBlocks(source);
		if (comments == null)
			return null;
	
		ParsedComment cs = new ParsedComment();
		
		StringBuilder sbAll = new StringBuilder();
		foreach (CommentBlock cb in comments)
			sbAll.Append(cb.ToString());
		cs.FullText = sbAll.ToString().Trim();
		
		foreach (var block in comments)
		{
			switch (block.Kind)
			{
			case CommentKind.TripleSlash:
			case CommentKind.DoubleSlashBang:
			case CommentKind.BlockStar:
				// The first TripleSlash, DoubleSlashBang or BlockStar block supplies the summary,
				// and a later \brief overrides it.
				if (cs.Summary == null)
					cs.Summary = block.ToString();
				break;
			}
			if (block.Lines != null)
			{				
				StringBuilder remarks = new StringBuilder();			
				for (int i = 0; i < block.Lines.Count; i++)
				{
					string line = block.Lines[i].Trim();
					StringBuilder desc = new StringBuilder();
					
					// Each tag spelling is six characters long, so Substring(6) strips it in every
					// case.
					bool isParam = line.StartsWith("\\param") || line.StartsWith("@param");
					bool isBrief = line.StartsWith("\\brief") || line.StartsWith("@brief");
					if (isParam || isBrief)
					{
						string param = null;
						if (isParam)
						{							
							string temp = line.Substring(6).Trim();
							int firstSpace = temp.IndexOfAny(new char[] { ' ', '\t' });
							// A \param with a name but no description is dropped and does not
							// reach the remarks.
							if (firstSpace == -1)
								continue;
							param = temp.Substring(0, firstSpace);
							desc.AppendLine(temp.Substring(firstSpace).Trim());
						}
						else
							desc.AppendLine(line.Substring(6).Trim());


						// Following lines continue the tag until a blank line or a line starting
						// with @ or a backslash; e.g. "@param a first", "value", "" gives
						// Parameters["a"] as first and value on two lines.
						i++;
						for (; i < block.Lines.Count; i++)
						{
							line = block.Lines[i].Trim();
							if (line.StartsWith("@") || line.StartsWith("\\") || line == "")
								break;
							desc.AppendLine(line);
						}

						if (isBrief)
							cs.Summary = desc.ToString().Trim();
						else if (param != null)
							cs.Parameters[param] = desc.ToString().Trim();
						// Steps back so the outer increment lands on the line that ended the tag,
						// which is then read as a tag or a remark.
						i--;
					}
					else
					{
						remarks.AppendLine(line);
					}
				}

				// Once a summary or parameter is known and this block left untagged lines, those
				// become Remarks and no later block is examined.
				if (cs.Summary != null || cs.Parameters.Count > 0)
				{
					if (remarks.Length > 0)
					{
						cs.Remarks = remarks.ToString().Trim();
						break;
					}
				}
			}			
		}
		
		// Without a summary-kind block or \brief, the whole comment text serves as the summary.
		if (cs.Summary == null)
			cs.Summary = cs.Summary = cs.FullText;
		
		return cs;
	}

	public static CommentBlock[] ExtractBlocks(CommentSource source)
	{
		if (source == null)
			return null;

		var blocks = new List<CommentBlock>();

		// The newline ends a line comment at the end of Preceding so it cannot run into Following.
		using (IEnumerator<CommentSegment> l = CommentStart(source.Preceding + "\n" + source.Following).GetEnumerator())
		{
			bool more = l.MoveNext();
			while (more)
			{
				if (!l.Current.IsComment)
				{
					// Lines between two separator lines form one SlashLines block; a //! line or a
					// block comment also ends it.
					if (AllSymbolsAre(l.Current.Text, '/'))		//	Separators like ////////
					{
						List<string> lines = new List<string>();

						more = l.MoveNext();
						while (more)
						{
							if (l.Current.IsComment || AllSymbolsAre(l.Current.Text, '/'))
								break;

							string line = l.Current.Text.Trim();
							if (line.StartsWith("//!"))
								break;

							int startpos = line.IndexOf("//");
							if (startpos != -1)
							{
								// Keeps the text from the second slash of the first //, so each
								// stored line still starts with one slash.
								string after = line.Substring(startpos + 1);
								lines.Add(after);
							}
							more = l.MoveNext();
						}

						if (lines.Count > 0)
							blocks.Add(new CommentBlock { Lines = lines, Kind = CommentKind.SlashLines });
						// Consumes the closing separator so it is not taken as the opening of
						// another framed block.
						if (AllSymbolsAre(l.Current.Text, '/'))
							l.MoveNext();
					}
					else
					{
						string trimFirst = l.Current.Text.Trim();
						// The first line's prefix, e.g. "///", must match exactly on each
						// following line for it to join the run, and is stripped from every line.
						string start = CutUntilFirstNotOf(trimFirst, '/', '!');

						List<string> lines = new List<string> { trimFirst.Substring(start.Length) };

						more = l.MoveNext();
						while (more)
						{
							if (l.Current.IsComment)			//	a block comment ends the run of line comments
								break;

							string trim = l.Current.Text.Trim();
							if (CutUntilFirstNotOf(trim, '/', '!') != start)
								break;

							lines.Add(trim.Substring(start.Length));
							more = l.MoveNext();
						}

						if (lines.Count > 0)
						{
							CommentBlock cb = new CommentBlock { Lines = lines, Kind = CommentKind.DoubleSlash };
							switch (start)
							{
							case "//!":
								cb.Kind = CommentKind.DoubleSlashBang;
								break;
							case "///":
								cb.Kind = CommentKind.TripleSlash;
								break;
							}
							blocks.Add(cb);
						}
					}
				}
				else
				{
					string[] lines = l.Current.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
					
					more = l.MoveNext();

					if (lines == null || lines.Length == 0)
						continue;

					lines[0] = lines[0].Trim();
					
					CommentBlock block = new CommentBlock { Kind = CommentKind.Block, Lines = new List<string>() };

					if (lines[0].Length >= 4 && AllSymbolsAre(lines[0].Substring(1), '*'))		//	/***
						block.Kind = CommentKind.BlockBanner;
					else
						if (lines[0].StartsWith("/*!"))		//	/*!
							block.Kind = CommentKind.BlockBang;
						else
							if (lines[0].StartsWith("/**"))		//	/**
								block.Kind = CommentKind.BlockStar;
							
					bool blockHasLines = false;
					foreach (var line in lines)
					{
						string trimmed = line.Trim();
						if (trimmed.StartsWith("*"))
							trimmed = trimmed.Substring(1);
						else
							trimmed = line;

						if (trimmed.Length <= 0 || !AllSymbolsAre(trimmed.Replace('/','*'), '*'))	//	skip lines of */*************
						{
							if (trimmed.Length > 0)
								blockHasLines = true;
							block.Lines.Add(trimmed);
						}
					}

					// A block holding only empty lines is discarded.
					if (blockHasLines)
						blocks.Add(block);
				}
			}

			return blocks.ToArray();
		}
	}
}
