/*
 * Reads a text buffer's line count, line lengths and text spans, returning results through out
 * parameters.
 */
namespace Dravidor.LanguageServices.Interfaces
{
	public interface IVsTextLinesWrapper
	{
		int GetLineCount(out int piLineCount);
		int GetLengthOfLine(int iLine, out int piLength);
		int GetLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string pbstrBuf);
	}
}
