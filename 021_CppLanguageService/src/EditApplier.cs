using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// Edits a document through the editor's buffer, so the change shows in the open editor and can be
/// undone there.
/// </summary>
internal static class EditApplier
{
	/// <summary>
	/// Inserts lines into a file at a line and column (the file is opened in the editor when it is
	/// not open): the first line goes at the position, each further one on a new line. A line of -1
	/// appends them at the end of the file.
	/// </summary>
	public static void InsertLines(CppEngine2 engine, string file, int line, string[] lines, int column)
	{
		IVsTextView view = engine.HostServices.OpenDocumentAt(file, null, false);
		if (view == null)
			throw new Exception("Cannot open " + file);

		IVsTextLines buffer;
		ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));

		if (line < 0)
		{
			int lineCount;
			ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out lineCount));
			line = Math.Max(lineCount - 1, 0);
			ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out column));
		}

		string text = string.Join(Environment.NewLine, lines);
		IntPtr textPtr = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(text);
		try
		{
			TextSpan[] changed = new TextSpan[1];
			ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(line, column, line, column, textPtr, text.Length, changed));
		}
		finally
		{
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem(textPtr);
		}
	}
	/// <summary>
	/// Replaces the text between two points of a buffer.
	/// </summary>
	public static void ReplaceText(IVsTextLines buffer, TextPoint start, TextPoint end, string text)
	{
		IntPtr textPtr = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(text);
		try
		{
			TextSpan[] changed = new TextSpan[1];
			ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(start.Line, start.Column, end.Line, end.Column, textPtr, text.Length, changed));
		}
		finally
		{
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem(textPtr);
		}
	}

	/// <summary>
	/// Where an edit lies against a range: wholly before it (the range moves with the text),
	/// overlapping it, or wholly after it (the range stays). An insertion at the range's start
	/// counts as before it, one at its end as after it.
	/// </summary>
	public enum RemapResult
	{
		EditBefore,
		EditInside,
		EditAfter,
	}

	public static RemapResult Remap(ReferenceQuery range, EditContext edit)
	{
		if (TextPoint.IsAtOrBefore(edit.OldEnd, range.Start))
			return RemapResult.EditBefore;
		if (TextPoint.IsAtOrAfter(edit.Start, range.End))
			return RemapResult.EditAfter;
		return RemapResult.EditInside;
	}

	/// <summary>
	/// Where a point is after the edit: points before the edit stay, points after the replaced
	/// text move with it, and points inside it go to the end of the new text.
	/// </summary>
	public static TextPoint Remap(TextPoint point, EditContext edit)
	{
		if (TextPoint.IsBefore(point, edit.OldEnd))
			return TextPoint.IsAtOrBefore(point, edit.Start) ? point : edit.NewEnd;
		return edit.NewEnd + (point - edit.OldEnd);
	}

	/// <summary>
	/// The buffer offsets of the text from a point, length characters long on its line.
	/// </summary>
	public static FlatSpan GetFlatSpan(TextPoint start, int length, CompletionContext document)
	{
		return CreateFlatSpan(start, new TextPoint(start.Line, start.Column + length), document);
	}

	/// <summary>
	/// The buffer offsets of the text between two points.
	/// </summary>
	public static FlatSpan CreateFlatSpan(TextPoint start, TextPoint end, CompletionContext document)
	{
		IVsTextLines lines = document.GetTextLines();
		int startPos, endPos;
		ErrorHandler.ThrowOnFailure(lines.GetPositionOfLineIndex(start.Line, start.Column, out startPos));
		ErrorHandler.ThrowOnFailure(lines.GetPositionOfLineIndex(end.Line, end.Column, out endPos));
		return new FlatSpan { Start = startPos, Length = endPos - startPos };
	}
}
