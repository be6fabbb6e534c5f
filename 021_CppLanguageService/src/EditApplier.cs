using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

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
}
