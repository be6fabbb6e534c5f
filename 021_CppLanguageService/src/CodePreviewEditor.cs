/*
 * A text editor control that previews a snippet inserted into a fixed base text, greying out and
 * locking every line outside the inserted range. SetText stores the base text, and LoadPreview
 * restores it, inserts the snippet at a line offset and records that range in m_insertionStrart
 * and m_insertionCount. OnTextReplaced, GetLineMarkers, OnSelectionChanging and GetPreviewLines
 * all read this range. m_systemReplacing marks LoadPreview's own edits so they neither resize the
 * range nor toggle read-only. Definition lookups use the tokenizer given to SetTokenizer, through
 * the callback wired in InitializeComponent.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;

public class CodePreviewEditor : CodeEditor
{
	/// <summary>
	/// Start line of the inserted range, or -1 before any preview is loaded, and how many lines it
	/// spans.
	/// </summary>
	private int m_insertionStrart = -1, m_insertionCount = 0;
	private string m_initialText;
	private bool m_systemReplacing;
	private CompletionMode m_tokenizer;
	private System.ComponentModel.IContainer components = null;

	public CodePreviewEditor()
	{
		InitializeComponent();
	}

	public void SetText(string newText)
	{
		Text = m_initialText = newText;
	}

	private string GetInsertedText()
	{
		// Yields null when no preview is loaded or the range is empty; otherwise converts the text
		// spanning the recorded range.
		if (m_insertionStrart == -1 || m_insertionCount == 0)
			return null;
		else
			return ((TextBufferBase)TextBuffer).GetConvertedText(new TextBufferBase.TextPosition(0, m_insertionStrart), new TextBufferBase.TextPosition(0, m_insertionStrart + m_insertionCount));
	}

	public void LoadPreview(SourceText package, int lineOffset)
	{
		// Restoring the base text first keeps repeated previews from stacking on earlier inserts.
		Text = m_initialText;
		int totalInserted = package.Text.Count;
		m_insertionStrart = lineOffset;
		m_insertionCount = totalInserted;
		try
		{
			SetReadOnly(false);
			// While set, OnTextReplaced leaves the range alone and OnSelectionChanging skips its
			// lock checks; the finally block clears it even if insertion throws.
			m_systemReplacing = true;
			Insert(new TextBufferBase.TextPosition(0, lineOffset), default(TextBufferBase.TextPosition), true, "\n");
			ScrollToPosition(new TextBufferBase.TextPosition(0, lineOffset), EngineLogBoxBase.ScrollAlignment.Center);
			InsertSnippet(package);
			Sync();

		}
		finally { m_systemReplacing = false; }

		// Redraws each inserted line so the range markers from GetLineMarkers take effect.
		for (int i = 0; i < totalInserted; i++)
			Refresh(lineOffset + i);

		UnFold();
		// Centres the range, e.g. start 40 and count 10 give middle 45, and with 20 visible lines
		// scrolling goes to 35, clamped at 0.
		int middle = m_insertionStrart + m_insertionCount / 2;
		ScrollTo(Math.Max(0, middle - m_visibleLines / 2));
	}

	protected override void OnTextReplaced(TextBufferBase.TextPosition start, TextBufferBase.TextPosition end, TextBufferBase.TextPosition newEnd)
	{
		base.OnTextReplaced(start, end, newEnd);
		if (m_systemReplacing)
			return;
		// Only edits lying wholly inside the range resize it.
		if (start.Line >= m_insertionStrart && end.Line < m_insertionStrart + m_insertionCount)
		{
			int lineChange = newEnd.Line - end.Line;
			// A change larger than the whole range is ignored so the count never goes negative.
			if (lineChange < -m_insertionCount)
				return;
			m_insertionCount += lineChange;
		}
	}

	/// <summary>
	/// Walks the lines while summing their lengths into character offsets. It finds the first line
	/// starting after offset, or containing it, and takes the text of the line containing
	/// textOffset. Before the match it remembers the last line whose editor text length differs
	/// from the buffer's, used when textOffset lies past the end.
	/// </summary>
	public LineQueryResult FindLineAt(int offset, bool lineAfterOffset, int textOffset, bool applyIndent, int indent, bool indentFlag)
	{
		int lineStart = 0;
		int foundLine = -1;
		string textAtOffset = null;
		string lastModifiedLine = null;
		for (int line = 0; line < ((TextBufferBase)TextBuffer).GetLineCount(); line++)
		{
			int lineEnd = lineStart + ((TextBufferBase)TextBuffer).GetLineLength(line);
			if (foundLine == -1)
			{
				if (lineAfterOffset && lineStart > offset)
					foundLine = line;
				else if (!lineAfterOffset && lineEnd > offset)
					foundLine = line;
			}
			if (foundLine == -1)
			{
				string bufferLine = ((TextBufferBase)TextBuffer).GetLineText(line);
				string editorLine = GetSourceLineText(line);
				if (bufferLine.Length != editorLine.Length)
					lastModifiedLine = editorLine;
			}
			if (lineEnd > textOffset && textAtOffset == null)
				textAtOffset = GetSourceLineText(line);
			if (textAtOffset != null && foundLine != -1)
				break;
			lineStart = lineEnd;
		}
		// With no match, the result is one past the last line when looking after the offset,
		// otherwise 0.
		if (foundLine == -1)
			foundLine = lineAfterOffset ? ((TextBufferBase)TextBuffer).GetLineCount() : 0;

		string result;
		if (textAtOffset != null)
		{
			result = textAtOffset;
			if (applyIndent)
				IndentationHelper.ApplyIndent(ref result, indent, indentFlag);
		}
		else if (lastModifiedLine != null)
			result = lastModifiedLine;
		else
			result = "";
		return new LineQueryResult { Text = result, LineIndex = foundLine };
	}

	public struct LineQueryResult
	{
		public int LineIndex;
		public string Text;
	}

	protected override EngineLogBoxBase.TextMarker[] GetLineMarkers(int i)
	{
		// Lines outside the inserted range get a grey background across the whole line.
		if (i < m_insertionStrart || i >= m_insertionStrart + m_insertionCount)
			return new EngineLogBoxBase.TextMarker[] { new EngineLogBoxBase.TextMarker() { Background = Brushes.Gray, Start=0, End=int.MaxValue } };
		else
			return base.GetLineMarkers(i);
	}

	protected override void OnSelectionChanging(TextBufferBase.TextPosition ptStart, TextBufferBase.TextPosition ptEnd, bool dragging, EngineLogBoxBase.TextPointerArgs mode)
	{
		base.OnSelectionChanging(ptStart, ptEnd, dragging, mode);
		bool isReadOnly = false;
		if (!m_systemReplacing)
		{
			// Locks editing when the selection end leaves the range; while dragging, the anchor
			// must also lie inside.
			if (ptEnd.Line < m_insertionStrart || ptEnd.Line >= m_insertionStrart + m_insertionCount)
				isReadOnly = true;
			else if (dragging)
			{
				if (SelectionPoint.Line < m_insertionStrart || SelectionPoint.Line >= m_insertionStrart + m_insertionCount)
					isReadOnly = true;
			}
			// Placing the caret after the last character of the final inserted line also locks
			// editing.
			if (ptEnd.Line == m_insertionStrart + m_insertionCount - 1 && ptEnd.Character > GetTextOfLine(ptEnd.Line).Length - 1)
				isReadOnly = true;
		}
		SetReadOnly(isReadOnly);
	}

	public new event PreviewKeyDownHandler PreviewKeyDown;
	/// <summary>
	/// A subscriber can set handled to stop the base key handling.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		bool handled = false;
		if (PreviewKeyDown != null)
			PreviewKeyDown(e, ref handled);
		if (!handled)
			base.OnKeyDown(e);
	}

	internal void SetTokenizer(CompletionMode tokenizer)
	{
		m_tokenizer = tokenizer;
	}

	/// <summary>
	/// Returns false if the tokenizer is null or anything throws. The line number travels in and
	/// out of QueryDefinitions through the TokenKind cast. Each definition reaches the sink as 1
	/// for functions, 2 for variables, 3 for macros and 0 for any other kind.
	/// </summary>
	public static bool Tokenize(CompletionMode tokenizer, int projectLine, string name, LensTypes.IHighlightSink sink, out int updatedLine, bool expandIncludes)
	{
		updatedLine = projectLine;
		try
		{
			if (tokenizer == null)
				return false;
			updatedLine = projectLine;
			var tryAgain = (CompletionMode.TokenKind) projectLine;
			var defs = tokenizer.QueryDefinitions(name, ref tryAgain, expandIncludes);
			updatedLine = (int)tryAgain;
			foreach (var d in defs)
			{
				int type = 0;
				switch (d.kind)
				{
					case (CompletionMode.TokenKind.kindFunctionDefinition):
					case (CompletionMode.TokenKind.kindFunctionPrototype):
						type = 1;
						break;
					case (CompletionMode.TokenKind.kindVariableDefinition):
					case (CompletionMode.TokenKind.kindVariableDeclaration):
						type = 2;
						break;
					case (CompletionMode.TokenKind.kindDefineMacro):
						type = 3;
						break;
				}
				sink.AddDefinition(type, d.fileName, d.lineInFile);
			}

			return true;
		}
		catch { return false; }
	}

	public delegate void PreviewKeyDownHandler(KeyEventArgs e, ref bool handled);

	static System.Drawing.SolidBrush ReplaceWithDefaultIfTransparent(System.Drawing.Color customColor, System.Drawing.Color defaultColor)
	{
		// An unset (default) colour falls back to the given default.
		return new System.Drawing.SolidBrush((customColor == default(System.Drawing.Color)) ? defaultColor : customColor);
	}

	static internal void ApplyVisualSettings(CodeEditor editor, GalleRio.CppEngine.CodeVisualSettings r, params System.Windows.Forms.Control[] panels)
	{
		// Colours are applied only when both background and text colour are set.
		if (r.TextEditorBackground != default(System.Drawing.Color) && r.NormalText != default(System.Drawing.Color))
		{
			editor.BackColor = r.TextEditorBackground;
			editor.ForeColor = r.NormalText;
			foreach (var p in panels)
				p.BackColor = r.TextEditorBackground;
		}
		// Schema order is normal text, keyword, string, comment, with unset entries falling back
		// to the editor's text colour.
		editor.ColorSchema = new Brush[4]{
			ReplaceWithDefaultIfTransparent(editor.ForeColor, editor.ForeColor),
			ReplaceWithDefaultIfTransparent(r.Keyword, editor.ForeColor),
			ReplaceWithDefaultIfTransparent(r.String, editor.ForeColor),
			ReplaceWithDefaultIfTransparent(r.Comment, editor.ForeColor)};
	}

	private bool QueryDefinitionLocation(int projectLine, string name, LensTypes.IHighlightSink sink, out int updatedLine)
	{
		return Tokenize(m_tokenizer, projectLine, name, sink, out updatedLine, true);
	}

	public string[] GetPreviewLines()
	{
		// Reads the current text of each line in the range, so user edits are included.
		string[] ret = new string[m_insertionCount];
		for (int i = 0; i < m_insertionCount; i++)
			ret[i] = GetTextOfLine(m_insertionStrart + i);
		return ret;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	private void InitializeComponent()
	{
		this.SuspendLayout();
		// 
		// CodePreviewEditor
		// 
		this.ReadOnly = true;
		this.Name = "CodePreviewEditor";
		this.queryTextObject = new LensTypes.ColorizeCallback(QueryDefinitionLocation);
		this.ResumeLayout(false);

	}

	#endregion
}
