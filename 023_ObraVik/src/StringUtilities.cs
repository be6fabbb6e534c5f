using System.Collections.Generic;

/// <summary>
/// Splitting strings at a separator; where the separator is missing the caller's fallback is returned.
/// </summary>
public static class StringUtilities
{
	/// <summary>The parts before and after the first separator, e.g. "Debug|ARM" gives ("Debug", "ARM")</summary>
	public static KeyValuePair<string, string> SplitPair(string text, char separator, string keyIfMissing, string valueIfMissing)
	{
		int index = text == null ? -1 : text.IndexOf(separator);
		if (index == -1)
			return new KeyValuePair<string, string>(keyIfMissing, valueIfMissing);
		return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + 1));
	}

	/// <summary>The text before the first separator, e.g. "17.0" gives "17"</summary>
	public static string SubstringBefore(string text, char separator, string fallback)
	{
		int index = text == null ? -1 : text.IndexOf(separator);
		return index == -1 ? fallback : text.Substring(0, index);
	}

	/// <summary>The text after the last separator, e.g. "Memory 2" gives "2"</summary>
	public static string GetLastToken(string text, char separator, string fallback)
	{
		int index = text == null ? -1 : text.LastIndexOf(separator);
		return index == -1 ? fallback : text.Substring(index + 1);
	}

	/// <summary>A path without its extension, e.g. "C:\p\App.vcxproj" gives "C:\p\App"; a separator inside
	/// a folder name does not count</summary>
	public static string DropExtension(string path, char separator, string fallback)
	{
		int index = path == null ? -1 : path.LastIndexOf(separator);
		if (index == -1 || index < path.LastIndexOfAny(new[] { '\\', '/' }))
			return fallback;
		return path.Substring(0, index);
	}
}
