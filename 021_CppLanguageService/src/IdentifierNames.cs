using System;

/// <summary>
/// Implements common formatting and code generation routines for identifiers
/// </summary>
static class IdentifierNames
{
	/// <summary>
	/// Strips underscore characters at the start of the identifier, or a one-letter prefix followed by an underscore
	/// </summary>
	static public string StripPrefix(string source_data)
	{
		// Null or empty input gives "", so callers receive a non-null string.
		if (string.IsNullOrEmpty(source_data))
			return "";
		if (source_data[0] == '_')
			return source_data.TrimStart(new char[] { '_' });
		// E.g. "m_value" becomes "value"; length 3 or more is required so a name such as "a_" is
		// kept as it is.
		if (source_data.Length >= 3 && source_data[1] == '_')
			return source_data.Substring(2);
		return source_data;
	}

	/// <summary>
	/// Case insensitive comparing that ignores prefixes and underscores in 'first' and 'second'
	/// </summary>
	static public bool NamesEqual(string first, string second)
	{
		first = IdentifierNames.StripPrefix(first);
		second = IdentifierNames.StripPrefix(second);

		// After prefix stripping, inner underscores are ignored too: "m_itemCount" and "ItemCount"
		// compare equal.
		first = first.Replace("_", "");
		second = second.Replace("_", "");
		return StringComparer.InvariantCultureIgnoreCase.Compare(first, second) == 0;
	}

	/// <summary>
	/// Optionally strips the prefix, changes the case of the first letter and prepends headerPrefix
	/// </summary>
	static public string FormatIdentifier(string source_data, string headerPrefix, CppLanguageService.CppLanguageServiceSettings.IdentifierCase identifierCase, bool removePrefix)
	{
		if (removePrefix)
			source_data = StripPrefix(source_data);

		// An empty name gets no case change, only the header prefix.
		if (source_data.Length > 0)
		{
			switch (identifierCase)
			{
				case CppLanguageService.CppLanguageServiceSettings.IdentifierCase.Uppercase:
					source_data = char.ToUpper(source_data[0]).ToString() + source_data.Substring(1);
					break;
				case CppLanguageService.CppLanguageServiceSettings.IdentifierCase.Lowercase:
					source_data = char.ToLower(source_data[0]).ToString() + source_data.Substring(1);
					break;
			}
		}

		return headerPrefix + source_data;
	}
}
