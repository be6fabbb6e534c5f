using System.Text;

/// <summary>
/// Writes tokens (SourceTokens.SourceToken) back as text: each token after the blanks that stood
/// before it, a token that starts a line on a new line, or, for a single line (a debugger
/// expression), after a blank.
/// </summary>
internal static class SourceTextBuilder
{
	public static string Build(SourceTokens.SourceToken[] tokens, bool singleLine)
	{
		StringBuilder text = new StringBuilder();
		foreach (SourceTokens.SourceToken token in tokens)
		{
			if (!token.g())
				continue;
			if (token.a && text.Length > 0)
			{
				if (singleLine)
					text.Append(' ');
				else
					text.AppendLine();
			}
			if (!(singleLine && token.a))
				text.Append(token.f);
			text.Append(token.b);
		}
		return text.ToString();
	}
}
