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
}
