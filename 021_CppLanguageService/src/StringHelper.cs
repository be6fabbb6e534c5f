using System.IO;

/// <summary>
/// Text helpers of the language service's tooltips.
/// </summary>
internal static class StringHelper
{
	/// <summary>
	/// The text of a link to a place in a file: the file's name and the line as the editor counts
	/// it ("main.cpp, line 12"); null without a file.
	/// </summary>
	public static string FormatSourceLink(SourceLocation location)
	{
		if (string.IsNullOrEmpty(location.File))
			return null;
		return string.Format("{0}, line {1}", Path.GetFileName(location.File), location.Line + 1);
	}

	/// <summary>
	/// The text before the first separator; whole when there is none ("id@1.2" gives "id").
	/// </summary>
	public static string GetPartBefore(string text, char separator, string whole)
	{
		int idx = text?.IndexOf(separator) ?? -1;
		return idx < 0 ? whole : text.Substring(0, idx);
	}

	/// <summary>
	/// The text before and after the first separator; whole and rest when there is none.
	/// </summary>
	public static System.Collections.Generic.KeyValuePair<string, string> SplitAt(string text, char separator, string whole, string rest)
	{
		int idx = text?.IndexOf(separator) ?? -1;
		if (idx < 0)
			return new System.Collections.Generic.KeyValuePair<string, string>(whole, rest);
		return new System.Collections.Generic.KeyValuePair<string, string>(text.Substring(0, idx), text.Substring(idx + 1));
	}
}
