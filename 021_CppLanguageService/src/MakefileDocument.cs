/*
 * Loads a makefile into a list of typed line objects and edits it in place. Each logical line,
 * with backslash continuations joined, is classified in a fixed order: comment or blank,
 * directive, assignment, rule, recipe, or plain text. Every entry keeps its raw text and its
 * physical StartLine and EndLine. Lookups and edits map physical line numbers to list indices
 * through FindEntryIndex. An edit rewrites an assignment's text or inserts a line and shifts the
 * numbers of later entries, and ToString writes the document back out.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;

public class MakefileDocument {
	public int EndLine {
		get {
			if (this.Lines == null || this.Lines.Count == 0)
				return 0;
			return this.Lines[this.Lines.Count - 1].EndLine;
		}
	}

	public readonly string SourcePath;
	/// <summary>
	/// Entries follow file order and their line ranges follow each other; InsertLine keeps this by
	/// shifting later entries.
	/// </summary>
	internal List<MakefileDocument.MakefileLine> Lines = new List<MakefileDocument.MakefileLine>();
	private const string CommentMarker = "#";
	private const string LineSeparator = "\r\n";
	/// <summary>
	/// Recipe lines must start with this prefix. It changes when a .RECIPEPREFIX assignment is read
	/// and applies only to the lines that follow it.
	/// </summary>
	private string recipePrefix = "\t";

	public enum AssignmentKind {
		Deferred,
		Append,
		Conditional,
		Simple
	}

	public enum DirectiveKind {
		None,
		IfEq,
		IfNeq,
		IfDef,
		IfNdef,
		Else,
		EndIf,
		Undefine,
		Define,
		EndDefine,
		DashInclude,
		SoftInclude,
		Include,
		Override,
		Export,
		Unexport
	}

	public MakefileDocument(string path) {
		this.SourcePath = path;
		try {
			string[] fileLines = File.ReadAllLines(path);
			bool inRule = false;
			for (int i = 0; i < fileLines.Length; i++) {
				int start = i;
				string text;
				// ReadContinuation returns the last physical line it consumed, so the loop's own
				// increment moves on to the next logical line.
				i = MakefileDocument.MakefileLine.ReadContinuation(start, ref fileLines, out text);
				// The order matters. For example, "target: a=b" is rejected as an assignment
				// because its name part contains a space, so it falls through to the rule check.
				if (MakefileDocument.CommentLine.IsCommentLine(text))
					this.Lines.Add(new MakefileDocument.CommentLine(text, start, i));
				else if (MakefileDocument.DirectiveLine.IsDirectiveLine(text))
					this.Lines.Add(new MakefileDocument.DirectiveLine(text, start, i));
				else if (MakefileDocument.VariableAssignment.IsAssignmentLine(text)) {
					MakefileDocument.VariableAssignment assignment = new MakefileDocument.VariableAssignment(text, start, i);
					this.Lines.Add(assignment);
					inRule = false;
					// Only the first non-space character of the value is used; an empty value
					// restores the tab prefix.
					if (assignment.Name == ".RECIPEPREFIX") {
						string prefix = assignment.GetValue().TrimStart();
						this.recipePrefix = prefix.Length > 0 ? prefix[0].ToString() : "\t";
					}
				} else if (MakefileDocument.RuleLine.IsRuleLine(text)) {
					this.Lines.Add(new MakefileDocument.RuleLine(text, start, i));
					// Recipe lines are recognized only while inRule is set. Comment and directive
					// lines leave inRule as it is, while an assignment or a text line clears it.
					inRule = true;
				} else if (inRule && MakefileDocument.RecipeLine.IsRecipeLine(text, this.recipePrefix))
					this.Lines.Add(new MakefileDocument.RecipeLine(text, start, i));
				else {
					this.Lines.Add(new MakefileDocument.TextLine(text, start, i));
					inRule = false;
				}
			}
		} catch {
		}
	}

	public MakefileDocument(List<MakefileDocument.MakefileLine> lines, string path) {
		this.Lines = lines;
		this.SourcePath = path;
	}

	public override string ToString() {
		string content = "";
		foreach (MakefileDocument.MakefileLine line in this.Lines) {
			// Every entry, including the last, is followed by a CRLF.
			content = content + line.ToString() + "\r\n";
		}
		return content;
	}

	protected int FindEntryIndex(int line) {
		if (this.Lines.Count == 0)
			return 0;
		if (line >= this.Lines.Count)
			return this.Lines.Count;
		for (int i = line; i >= 0; i--) {
			if (this.Lines[i].StartLine <= line && this.Lines[i].EndLine >= line)
				return i;
		}
		return 0;
	}

	/// <summary>
	/// Each flag takes the first assignment found. The assembler flags fall back to AFLAGS and the
	/// linker flags to LFLAGS, and a flag stays null when neither name is assigned.
	/// </summary>
	public void GetBuildFlags(out string cFlags, out string asFlags, out string ldFlags) {
		cFlags = this.GetVariableValue("CFLAGS", 0, -1);
		asFlags = this.GetVariableValue("ASFLAGS", 0, -1);
		if (asFlags == null)
			asFlags = this.GetVariableValue("AFLAGS", 0, -1);
		ldFlags = this.GetVariableValue("LDFLAGS", 0, -1);
		if (ldFlags == null)
			ldFlags = this.GetVariableValue("LFLAGS", 0, -1);
	}

	/// <summary>
	/// If the variable already exists, SetAssignment overwrites its value rather than adding to it;
	/// the Append kind applies only to a newly created line.
	/// </summary>
	public void AppendAssignment(string name, string value) {
		this.SetAssignment(name, value, MakefileDocument.AssignmentKind.Append);
	}

	protected void AppendVariableList(string name, string[] values, string separator = " ") {
		if (values == null)
			return;
		string str = string.Join(separator, values);
		this.AppendAssignment(name, str);
	}

	protected bool IsBuildTarget(string value) {
		// Matches only these exact macro references, with no trimming.
		return value == "$(BUILD_SHARED_LIBRARY)" || value == "$(BUILD_STATIC_LIBRARY)" || value == "$(PREBUILT_SHARED_LIBRARY)" || value == "$(PREBUILT_STATIC_LIBRARY)" || value == "$(BUILD_EXECUTABLE)";
	}

	/// <summary>
	/// A null value does nothing. An existing assignment is overwritten; otherwise a new := line is
	/// added at the end.
	/// </summary>
	protected void EnsureVariable(string name, string value) {
		if (value == null || this.UpdateVariable(name, value, 0, -1))
			return;
		this.InsertLine(new MakefileDocument.VariableAssignment(name, value, MakefileDocument.AssignmentKind.Simple, 0, 0), this.Lines.Count);
	}

	public string[] SplitVariableWords(string name, string separator = " ", int startLine = 0, int endLine = -1) {
		string str = this.GetVariableValue(name, startLine, endLine);
		if (str == null)
			return null;
		// Returns null when the variable is absent, and drops empty pieces produced by repeated
		// separators.
		return str.Split(new string[1] {
			separator
		}, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// The search covers entries from the one holding startLine up to, but not including, the one
	/// holding endLine; an endLine of -1 means the end of the list. The first matching assignment
	/// wins, and names are compared without trimming.
	/// </summary>
	public string GetVariableValue(string name, int startLine = 0, int endLine = -1) {
		int first = 0;
		if (startLine > 0)
			first = this.FindEntryIndex(startLine);
		int last = this.Lines.Count;
		if (endLine >= 0)
			last = this.FindEntryIndex(endLine);
		for (int index = first; index < last; ++index) {
			MakefileDocument.MakefileLine line = this.Lines[index];
			if (line is MakefileDocument.VariableAssignment && (line as MakefileDocument.VariableAssignment).Name == name)
				return (line as MakefileDocument.VariableAssignment).GetValue();
		}
		return (string)null;
	}

	/// <summary>
	/// Null values return false and leave the document unchanged.
	/// </summary>
	public bool UpdateVariableList(string name, string[] values, string separator = " ", int startLine = 0, int endLine = -1) {
		if (values == null)
			return false;
		string str = string.Join(separator, values);
		return this.UpdateVariable(name, str, startLine, endLine);
	}

	/// <summary>
	/// Adds to the first matching assignment in the range. For example, the value "a b" with value
	/// "c" and the default separator becomes "a b c". SetValue trims the result, so an empty old
	/// value leaves no leading separator.
	/// </summary>
	public bool AppendToVariable(string name, string value, int startLine = 0, int endLine = -1, string separator = " ") {
		int first = 0;
		if (startLine > 0)
			first = this.FindEntryIndex(startLine);
		int last = this.Lines.Count;
		if (endLine >= 0)
			last = this.FindEntryIndex(endLine);
		for (int index = first; index < last; ++index) {
			if (this.Lines[index] is MakefileDocument.VariableAssignment && (this.Lines[index] as MakefileDocument.VariableAssignment).Name == name.Trim()) {
				(this.Lines[index] as MakefileDocument.VariableAssignment).SetValue((this.Lines[index] as MakefileDocument.VariableAssignment).GetValue() + separator + value);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The name is trimmed before comparison, but only the first match in the range is changed and
	/// its assignment kind is kept.
	/// </summary>
	public bool UpdateVariable(string name, string value, int startLine = 0, int endLine = -1) {
		int first = 0;
		if (startLine > 0)
			first = this.FindEntryIndex(startLine);
		int last = this.Lines.Count;
		if (endLine >= 0)
			last = this.FindEntryIndex(endLine);
		for (int index = first; index < last; ++index) {
			if (this.Lines[index] is MakefileDocument.VariableAssignment && (this.Lines[index] as MakefileDocument.VariableAssignment).Name == name.Trim()) {
				(this.Lines[index] as MakefileDocument.VariableAssignment).SetValue(value);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A null name or value does nothing. If an assignment already exists, only its value is
	/// replaced; otherwise a new line of the given kind is added after every entry.
	/// </summary>
	public void SetAssignment(string name, string value, MakefileDocument.AssignmentKind kind) {
		if (value == null || name == null || this.UpdateVariable(name, value, 0, -1))
			return;
		this.InsertLine(new MakefileDocument.VariableAssignment(name, value, kind, 0, 0), this.Lines.Count);
	}

	protected void AppendLine(MakefileDocument.MakefileLine line) {
		// EndLine + 1 is past the last physical line, so FindEntryIndex returns Count and the line
		// goes at the end.
		this.InsertLine(line, this.EndLine + 1);
	}

	protected void InsertLine(MakefileDocument.MakefileLine line, int lineNumber) {
		int index = this.FindEntryIndex(lineNumber);
		if (index == 0 && this.Lines.Count == 0) {
			this.Lines.Insert(0, new MakefileDocument.CommentLine("# Generated by ObraVik", 0, 0));
			++index;
			++lineNumber;
		}
		// An inserted line always spans a single physical line.
		line.StartLine = lineNumber;
		line.EndLine = lineNumber;
		this.Lines.Insert(index, line);
		// Every later entry moves down by exactly one line to keep the line numbers in order.
		for (int i = index + 1; i < this.Lines.Count; ++i) {
			++this.Lines[i].StartLine;
			++this.Lines[i].EndLine;
		}
	}

	/// <summary>
	/// Searches backward from the entry holding startLine toward the top and returns the StartLine
	/// of the nearest entry whose text starts with prefix, or -1. With the default startLine of 0,
	/// only the first entry is examined. The comparison uses the raw text, so any indentation must
	/// be part of prefix.
	/// </summary>
	public int FindLineStartingWith(string prefix, int startLine = 0) {
		int i = this.FindEntryIndex(startLine);
		if (i >= this.Lines.Count)
			i = this.Lines.Count - 1;
		for (; i >= 0; --i) {
			if (this.Lines[i].ToString()
			    .StartsWith(prefix))
				return this.Lines[i].StartLine;
		}
		return -1;
	}

	public static string ToOperatorText(MakefileDocument.AssignmentKind kind) {
		switch (kind) {
		case MakefileDocument.AssignmentKind.Deferred:
			return "=";
		case MakefileDocument.AssignmentKind.Simple:
			return ":=";
		case MakefileDocument.AssignmentKind.Append:
			return "+=";
		case MakefileDocument.AssignmentKind.Conditional:
			return "?=";
		default:
			// An unknown kind falls back to the deferred "=" operator.
			return "=";
		}
	}

	public static string ToDirectiveText(MakefileDocument.DirectiveKind kind) {
		switch (kind) {
		case MakefileDocument.DirectiveKind.IfEq:
			return "ifeq";
		case MakefileDocument.DirectiveKind.IfNeq:
			return "ifneq";
		case MakefileDocument.DirectiveKind.IfDef:
			return "ifdef";
		case MakefileDocument.DirectiveKind.IfNdef:
			return "ifndef";
		case MakefileDocument.DirectiveKind.Else:
			return "else";
		case MakefileDocument.DirectiveKind.EndIf:
			return "endif";
		case MakefileDocument.DirectiveKind.Define:
			return "define";
		case MakefileDocument.DirectiveKind.Undefine:
			return "undefine";
		case MakefileDocument.DirectiveKind.EndDefine:
			return "endef";
		case MakefileDocument.DirectiveKind.Include:
			return "include";
		case MakefileDocument.DirectiveKind.DashInclude:
			return "-include";
		case MakefileDocument.DirectiveKind.SoftInclude:
			return "sinclude";
		case MakefileDocument.DirectiveKind.Override:
			return "override";
		case MakefileDocument.DirectiveKind.Export:
			return "export";
		case MakefileDocument.DirectiveKind.Unexport:
			return "unexport";
		default:
			return "";
		}
	}

	/// <summary>
	/// Else, endif and endef take no argument; every other kind, None included, counts as one that
	/// needs an argument after a space.
	/// </summary>
	public static bool IsBlockDirective(MakefileDocument.DirectiveKind kind) {
		switch (kind) {
		case MakefileDocument.DirectiveKind.EndIf:
		case MakefileDocument.DirectiveKind.EndDefine:
		case MakefileDocument.DirectiveKind.Else:
			return false;
		default:
			return true;
		}
	}

	public abstract class MakefileLine {
		protected string rawText;
		public string Code;
		public string Comment;
		public int StartLine;
		public int EndLine;

		/// <summary>
		/// Setting Text also re-splits it into Indent, Code and Comment, so these three always
		/// follow the latest text. A null value is stored as an empty string.
		/// </summary>
		public string Text {
			get {
				return this.rawText;
			}
			set {
				this.rawText = value != null ? value : "";
				this.Indent = MakefileDocument.MakefileLine.SplitIndent(this.rawText, out this.Code);
				this.Comment = MakefileDocument.MakefileLine.SplitComment(this.Code, out this.Code);
			}
		}

		public string Indent = "";

		public MakefileLine(string text, int startLine, int endLine) {
			this.StartLine = startLine;
			this.EndLine = endLine;
			this.Text = text;
		}

		/// <summary>
		/// Leaves the raw text null, so ToString builds the text from the parts until Text is set.
		/// </summary>
		public MakefileLine(int startLine, int endLine) {
			this.StartLine = startLine;
			this.EndLine = endLine;
		}

		public string GetLineText(int line) {
			if (line < 0 || line < this.StartLine || (line > this.EndLine || this.rawText == null))
				return (string)null;
			if (this.StartLine == this.EndLine)
				return this.rawText;
			string[] strArray = this.rawText.Split(new string[1] {
				"\r\n"
			}, StringSplitOptions.None);
			if (line - this.StartLine >= strArray.Length)
				return (string)null;
			return strArray[line - this.StartLine];
		}

		public bool IsPrefixed(string prefix) {
			return this.ToString()
			       .StartsWith(prefix);
		}

		protected virtual string BuildText() {
			return this.Indent + this.Code + this.CommentSuffix();
		}

		/// <summary>
		/// Returns the leading whitespace and puts the remainder in rest. For example, "  a=b"
		/// gives "  " and "a=b". An all-whitespace text is returned whole as the indent, and rest
		/// becomes empty.
		/// </summary>
		public static string SplitIndent(string text, out string rest) {
			string str = "";
			rest = text;
			if (string.IsNullOrEmpty(text))
				return str;
			rest = text.TrimStart();
			if (rest.Length == 0)
				str = text;
			else if (rest.Length < text.Length && text.IndexOf(rest) >= 0)
				str = text.Substring(0, text.Length - rest.Length);
			return str;
		}

		/// <summary>
		/// Mirror of SplitIndent for the end: it returns the trailing whitespace and puts the text
		/// without it in rest.
		/// </summary>
		public static string SplitTrailing(string text, out string rest) {
			string str = "";
			rest = text;
			if (string.IsNullOrEmpty(text))
				return str;
			rest = text.TrimEnd();
			if (rest.Length == 0)
				str = text;
			else if (rest.Length < text.Length)
				str = text.Substring(rest.Length);
			return str;
		}

		public static bool HasContinuation(string text) {
			return false;
		}

		protected static bool EndsWithBackslash(string text) {
			// Trailing whitespace is ignored, so "a \\  " still counts as ending with a backslash.
			return text.TrimEnd()
			       .EndsWith("\\");
		}

		/// <summary>
		/// Rebuilds a backslash-continued logical line from an editor buffer, joining its lines
		/// with CRLF. It returns the last physical line read and puts the first one in firstLine.
		/// </summary>
		public static int ReadContinuedLine(int line, IVsTextLines buffer, ref string text, out int firstLine) {
			int currentLine = line;
			firstLine = line;
			int lineCount;
			buffer.GetLineCount(out lineCount);
			string lineText = text;
			string originalText = text;
			bool movedUp = false;
			// Runs only when the given text ends with a backslash. It reads the lines above for as
			// long as each also ends with one, and firstLine becomes the line just below where the
			// walk stopped.
			while (line - 1 >= 0 && lineText.EndsWith("\\")) {
				movedUp = true;
				--line;
				int lengthToEol;
				buffer.GetLengthOfLine(line, out lengthToEol);
				buffer.GetLineText(line, 0, line, lengthToEol, out lineText);
			}
			if (movedUp) {
				firstLine = line + 1;
				int lengthToEol;
				buffer.GetLengthOfLine(firstLine, out lengthToEol);
				buffer.GetLineText(firstLine, 0, firstLine, lengthToEol, out lineText);
				currentLine = firstLine;
			}
			// Each pass adds the line already read to text and then reads the next. The final
			// line, which has no backslash, is added after the loop.
			while (currentLine + 1 < lineCount && lineText.EndsWith("\\")) {
				if (line == currentLine && line == firstLine)
					text = originalText;
				else if (line == currentLine)
					text = text + "\r\n" + originalText;
				else if (firstLine == currentLine)
					text = lineText;
				else
					text = text + "\r\n" + lineText;
				int nextLine = currentLine + 1;
				int lengthToEol;
				buffer.GetLengthOfLine(nextLine, out lengthToEol);
				buffer.GetLineText(nextLine, 0, nextLine, lengthToEol, out lineText);
				currentLine = nextLine;
			}
			if (text.EndsWith("\\") && !lineText.EndsWith("\\"))
				text = text + "\r\n" + lineText;
			return currentLine;
		}

		/// <summary>
		/// Joins the following lines with CRLF while a line ends exactly with a backslash, then
		/// returns the index of the last line used. For example, ["a \\", "b", "c"] from 0 gives "a
		/// \\\r\nb" and returns 1.
		/// </summary>
		public static int ReadContinuation(int line, ref string[] lines, out string text) {
			text = lines[line];
			int index = line;
			for (; index + 1 < lines.Length && lines[index].EndsWith("\\"); ++index)
				text = text + "\r\n" + lines[index + 1];
			return index;
		}

		/// <summary>
		/// A null Comment means the line has no comment, while an empty one still writes a bare
		/// "#".
		/// </summary>
		protected string CommentSuffix() {
			if (this.Comment == null)
				return "";
			else
				return "#" + this.Comment;
		}

		/// <summary>
		/// Splits at the first "#" that is not escaped. For example, a\#b#c skips the first "#",
		/// which has one backslash before it, and yields the code a\#b and the comment c. A "#" at
		/// position 0 is taken at once. The method returns null when there is no comment and "" for
		/// a trailing "#".
		/// </summary>
		protected static string SplitComment(string text, out string code) {
			string str = (string)null;
			int startIndex = text.IndexOf("#");
			if (startIndex > 0) {
				//Skip escaped #
				while (startIndex >= 0 && startIndex < text.Length) {
					int backslashes = 0;
					for (int index = startIndex; index > 0 && text[index - 1] == '\\'; --index)
						++backslashes;
					// An even number of backslashes escape one another, so the "#" itself is not
					// escaped.
					if (backslashes % 2 == 0)
						break;
					startIndex = text.IndexOf("#", startIndex + 1);
				}
			}
			if (startIndex >= 0) {
				code = text.Substring(0, startIndex);
				if (startIndex + 1 < text.Length)
					str = text.Substring(startIndex + 1);
				else
					str = "";
			} else
				code = text;
			return str;
		}

		/// <summary>
		/// Text is null only when the line was built from parts, so the rebuilt text is used in
		/// that case.
		/// </summary>
		public override string ToString() {
			if (this.Text == null)
				return this.BuildText();
			else
				return this.Text;
		}
	}

	internal class VariableAssignment : MakefileDocument.MakefileLine {
		public readonly MakefileDocument.AssignmentKind Kind = MakefileDocument.AssignmentKind.Deferred;
		public readonly string Name = "";
		private readonly string nameSpacing = "";
		private readonly string valuePrefix = "";
		private readonly string valueSuffix = "";
		private string valueText = "";

		/// <summary>
		/// Maps the character just before "=" to its assignment kind; a plain "=" is Deferred.
		/// </summary>
		private static readonly Dictionary<char, MakefileDocument.AssignmentKind> OperatorKinds = new Dictionary<char, MakefileDocument.AssignmentKind>() {
			{ ':', MakefileDocument.AssignmentKind.Simple },
			{ '?', MakefileDocument.AssignmentKind.Conditional },
			{ '+', MakefileDocument.AssignmentKind.Append }
		};

		/// <summary>
		/// Parses Code. For example, "CC ?= gcc" gives Name "CC", nameSpacing " ", kind
		/// Conditional, valuePrefix " " and valueText "gcc". The saved spacing lets BuildText
		/// reproduce the original layout after a value change.
		/// </summary>
		public VariableAssignment(string content, int line, int end) : base(content, line, end) {
			string str = this.Code;
			int index = str.IndexOf('=');
			string name = (string)null;
			if (index >= 0) {
				if (index > 0) {
					bool flag = false;
					foreach (KeyValuePair<char, MakefileDocument.AssignmentKind> pair in MakefileDocument.VariableAssignment.OperatorKinds) {
						if (str[index - 1] == pair.Key) {
							name = str.Substring(0, index - 1);
							this.Kind = pair.Value;
							flag = true;
							break;
						}
					}
					if (!flag) {
						this.Kind = MakefileDocument.AssignmentKind.Deferred;
						name = str.Substring(0, index);
					}
				}
				this.Name = name.Trim();
				if (name.Length > this.Name.Length)
					this.nameSpacing = name.Substring(this.Name.Length);
				else
					this.nameSpacing = "";
				string s = str.Substring(index + 1);
				this.valueText = s.Trim();
				int length = s.IndexOf(this.valueText);
				if (length != 0)
					this.valuePrefix = s.Substring(0, length);
				else
					this.valuePrefix = "";
				if (length + this.valueText.Length > s.Length)
					this.valueSuffix = s.Substring(length + this.valueText.Length);
				else
					this.valueSuffix = "";
			}
		}

		/// <summary>
		/// Builds an assignment from parts. When no spacing is supplied it uses single spaces, so
		/// ("CFLAGS", "-O2", Simple) writes "CFLAGS := -O2". Text is not set here, so the output
		/// comes from BuildText.
		/// </summary>
		public VariableAssignment(string name, string value, MakefileDocument.AssignmentKind type, int line, int end)
			: base(line, end) {
			string str1 = name;
			this.Name = str1.Trim();
			if (str1.Length > this.Name.Length)
				this.nameSpacing = str1.Substring(this.Name.Length);
			else
				this.nameSpacing = " ";
			string str2 = value;
			this.valueText = str2.Trim();
			int length = str2.IndexOf(this.valueText);
			if (length != 0)
				this.valuePrefix = str2.Substring(0, length);
			else
				this.valuePrefix = " ";
			if (length + this.valueText.Length > str2.Length)
				this.valueSuffix = str2.Substring(length + this.valueText.Length);
			else
				this.valueSuffix = "";
			this.Kind = type;
		}

		/// <summary>
		/// Values are joined with single spaces, and a null or empty list clears the value.
		/// </summary>
		public void SetValueList(List<string> values) {
			if (values == null || values.Count == 0)
				this.SetValue((string)null);
			else
				this.SetValue(string.Join(" ", values.ToArray()));
		}

		public void SetValueArray(string[] values) {
			if (values == null || values.Length == 0)
				this.SetValue((string)null);
			else
				this.SetValue(string.Join(" ", values));
		}

		/// <summary>
		/// Rebuilding Text from the parts keeps the name, operator, spacing and the existing
		/// comment, and re-splits indent and comment afterwards.
		/// </summary>
		public void SetValue(string value) {
			if (value == null)
				value = "";
			this.valueText = value.Trim();
			this.Text = this.BuildText();
		}

		public List<string> GetValueList() {
			return new List<string>(this.GetValueWords());
		}

		/// <summary>
		/// Splits only on spaces and drops empty pieces, so a tab inside the value does not
		/// separate words.
		/// </summary>
		public string[] GetValueWords() {
			if (string.IsNullOrEmpty(this.valueText))
				return new string[0];
			return this.valueText.Split(new char[1] {
				' '
			}, StringSplitOptions.RemoveEmptyEntries);
		}

		public string GetValue() {
			if (this.valueText == null)
				return (string)null;
			return this.valueText;
		}

		protected override string BuildText() {
			return this.Indent + this.Name + this.nameSpacing + MakefileDocument.ToOperatorText(this.Kind) + this.valuePrefix + this.valueText + this.valueSuffix + this.CommentSuffix();
		}

		/// <summary>
		/// Needs an "=" after position 0 and a name, before any :, ? or + operator, that has no
		/// inner space once trimmed. The line also must not start with "$" or a quote. For example,
		/// "CC ?= gcc" passes and "a b = c" fails.
		/// </summary>
		public static bool IsAssignmentLine(string text) {
			if (string.IsNullOrEmpty(text))
				return false;
			int index = text.IndexOf("=");
			bool flag = false;
			if (index > 0) {
				foreach (KeyValuePair<char, MakefileDocument.AssignmentKind> pair in MakefileDocument.VariableAssignment.OperatorKinds) {
					if (text[index - 1] == pair.Key) {
						--index;
						break;
					}
				}
				flag = text.Substring(0, index).Trim().IndexOf(" ") >= 0;
			}
			if (index <= 0 || flag || (text.TrimStart().StartsWith("$") || text.TrimStart().StartsWith("\"")) || text.TrimStart().StartsWith("'"))
				return false;
			return true;
		}
	}

	internal class RuleLine : MakefileDocument.MakefileLine {
		protected string targetName = "";
		protected string prerequisiteText = "";

		public string Target {
			get {
				return this.targetName;
			}
		}

		/// <summary>
		/// Hides the base Text, so a RuleLine reference returns the prerequisites while a
		/// MakefileLine reference still returns the raw line.
		/// </summary>
		public new string Text {
			get {
				return this.prerequisiteText;
			}
		}

		/// <summary>
		/// The target is everything in Code before the first ":", untrimmed, and the prerequisites
		/// are everything after it.
		/// </summary>
		public RuleLine(string text, int startLine, int endLine) : base(text, startLine, endLine) {
			string code = this.Code;
			int index = code.IndexOf(':');
			if (index >= 0) {
				this.targetName = code.Substring(0, index);
				if (index + 1 < code.Length)
					this.prerequisiteText = code.Substring(index + 1);
			}
		}

		protected override string BuildText() {
			return this.Indent + this.targetName + ":" + this.prerequisiteText + this.CommentSuffix();
		}

		/// <summary>
		/// A line starting with a tab never counts as a rule, whatever the current recipe prefix
		/// is. An "=" before the first ":", or a ":" directly followed by "=", marks an assignment.
		/// For example, "all: main.o" passes and "X := 1" fails.
		/// </summary>
		public static bool IsRuleLine(string text) {
			if (string.IsNullOrEmpty(text))
				return false;
			if (text.StartsWith("\t"))
				return false;
			int colonIndex = text.IndexOf(':');
			int equalsIndex = text.IndexOf('=');
			if (equalsIndex >= 0 && equalsIndex < colonIndex)
				return false;
			if (colonIndex >= 0) {
				if (colonIndex + 1 == text.Length || text[colonIndex + 1] != '=')
					return true;
			}
			return false;
		}
	}

	internal class RecipeLine : MakefileDocument.MakefileLine {
		public RecipeLine(string text, int startLine, int endLine) : base(text, startLine, endLine) {
		}

		public static bool IsRecipeLine(string text, string prefix = "\t") {
			if (string.IsNullOrEmpty(text))
				return false;
			// The prefix must be the very first character; leading whitespace is not skipped.
			return text.StartsWith(prefix);
		}
	}

	internal class CommentLine : MakefileDocument.MakefileLine {
		public CommentLine(string text, int startLine, int endLine) : base(text, startLine, endLine) {
		}

		protected override string BuildText() {
			return this.Indent + this.CommentSuffix();
		}

		/// <summary>
		/// Blank and whitespace-only lines are also classed as comments, so they keep their place
		/// in the document.
		/// </summary>
		public static bool IsCommentLine(string text) {
			if (text == null)
				return false;
			if (text.Trim() == "")
				return true;
			return text.TrimStart()
			       .StartsWith("#");
		}
	}

	internal class DirectiveLine : MakefileDocument.MakefileLine {
		protected MakefileDocument.DirectiveKind directive = MakefileDocument.DirectiveKind.None;
		private readonly string argumentSeparator = "";
		private readonly string trailingSpace = "";
		protected string argument = "";

		public DirectiveLine(string text, int startLine, int endLine) : base(text, startLine, endLine) {
			// The loop does not stop at the first match, so if several keywords prefix the code,
			// the one later in the enum wins.
			foreach (MakefileDocument.DirectiveKind kind in Enum.GetValues(typeof(MakefileDocument.DirectiveKind))) {
				if (kind != MakefileDocument.DirectiveKind.None) {
					string keyword = MakefileDocument.ToDirectiveText(kind);
					if (this.Code.StartsWith(keyword)) {
						this.directive = kind;
						this.argument = this.Code.Substring(keyword.Length);
					}
				}
			}
			// The spacing before the argument is kept for BuildText and defaults to one space.
			// Trailing whitespace is split off next, so the argument itself carries no outer
			// spaces.
			this.argumentSeparator = MakefileDocument.MakefileLine.SplitIndent(this.argument, out this.argument);
			if (string.IsNullOrEmpty(this.argumentSeparator))
				this.argumentSeparator = " ";
			this.trailingSpace = MakefileDocument.MakefileLine.SplitTrailing(this.argument, out this.argument);
			if (this.trailingSpace == null)
				this.trailingSpace = "";
		}

		public string GetArgument() {
			return this.argument;
		}

		public MakefileDocument.DirectiveKind GetDirective() {
			return this.directive;
		}

		protected override string BuildText() {
			return this.Indent + MakefileDocument.ToDirectiveText(this.directive) + this.argumentSeparator + this.argument + this.trailingSpace + this.CommentSuffix();
		}

		public static bool IsDirectiveLine(string text) {
			MakefileDocument.DirectiveKind kind;
			return MakefileDocument.DirectiveLine.TryParseDirective(text, out kind);
		}

		/// <summary>
		/// Kinds are tried in enum order and the first match wins. Most keywords must be followed
		/// by a space. Else, endif and endef must stand alone or be followed only by a comment, so
		/// "endif # x" matches EndIf.
		/// </summary>
		public static bool TryParseDirective(string text, out MakefileDocument.DirectiveKind directive) {
			directive = MakefileDocument.DirectiveKind.None;
			if (string.IsNullOrEmpty(text))
				return false;
			string str = text.TrimStart();
			foreach (MakefileDocument.DirectiveKind kind in Enum.GetValues(typeof(MakefileDocument.DirectiveKind))) {
				if (kind != MakefileDocument.DirectiveKind.None) {
					if (MakefileDocument.IsBlockDirective(kind)) {
						if (!str.StartsWith(MakefileDocument.ToDirectiveText(kind) + " "))
							continue;
						directive = kind;
						return true;
					}
					string keyword = MakefileDocument.ToDirectiveText(kind);
					if (keyword.Length <= str.Length) {
						string rest = str.Substring(keyword.Length)
						             .Trim();
						if (str.StartsWith(keyword) && (rest == "" || rest.StartsWith("#"))) {
							directive = kind;
							return true;
						}
					}
				}
			}
			return false;
		}
	}

	internal class TextLine : MakefileDocument.MakefileLine {
		public TextLine(string text, int startLine, int endLine) : base(text, startLine, endLine) {
		}

		/// <summary>
		/// TextLine is the fallback for any line that fits no other kind, so this test accepts
		/// everything.
		/// </summary>
		public static bool IsAnyLine(string text) {
			return true;
		}
	}
}
