/*
 * Converts between the language service's own token, severity and span types and the editor
 * package's equivalents. The two flag mappings pair the same seven flags in opposite directions,
 * and the two token-type switches mirror each other. Unmatched values become None, 0 or Unknown.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

public class TokenConverters
{
	public static TokenTriggers ToTokenTriggers(ColorCategory tt)
	{
		TokenTriggers res = TokenTriggers.None;

		if ((tt & ColorCategory.Brace) != 0)
			res |= TokenTriggers.MatchBraces;
		if ((tt & ColorCategory.TriggerCompletion) != 0)
			res |= TokenTriggers.MemberSelect;
		if ((tt & ColorCategory.MethodTip) != 0)
			res |= TokenTriggers.MethodTip;
		if ((tt & ColorCategory.Parameter) != 0)
			res |= TokenTriggers.Parameter;
		if ((tt & ColorCategory.CloseBracket) != 0)
			res |= TokenTriggers.ParameterEnd;
		if ((tt & ColorCategory.ParameterSeparator) != 0)
			res |= TokenTriggers.ParameterNext;
		if ((tt & ColorCategory.OpenBracket) != 0)
			res |= TokenTriggers.ParameterStart;

		return res;
	}

	/// <summary>
	/// The four known kinds map by name. Any other value is cast numerically to Severity.
	/// </summary>
	public static Severity ToSeverity(ErrorKind ts)
	{
		switch (ts)
		{
			case ErrorKind.Error:
				return Severity.Error;
			case ErrorKind.Fatal:
				return Severity.Fatal;
			case ErrorKind.Hint:
				return Severity.Hint;
			case ErrorKind.Warning:
				return Severity.Warning;
		}

		// Relies on both enums sharing numeric values for any kind not listed above.
		return (Severity)ts;
	}

	public static ColorCategory ToTriggerFlags(TokenTriggers tt)
	{
		ColorCategory res = 0;
		if ((tt & TokenTriggers.MatchBraces) != 0)
			res |= ColorCategory.Brace;
		if ((tt & TokenTriggers.MemberSelect) != 0)
			res |= ColorCategory.TriggerCompletion;
		if ((tt & TokenTriggers.MethodTip) != 0)
			res |= ColorCategory.MethodTip;
		if ((tt & TokenTriggers.Parameter) != 0)
			res |= ColorCategory.Parameter;
		if ((tt & TokenTriggers.ParameterEnd) != 0)
			res |= ColorCategory.CloseBracket;
		if ((tt & TokenTriggers.ParameterNext) != 0)
			res |= ColorCategory.ParameterSeparator;
		if ((tt & TokenTriggers.ParameterStart) != 0)
			res |= ColorCategory.OpenBracket;
		return res;
	}

	/// <summary>
	/// Any colour type not listed becomes TokenType.Unknown.
	/// </summary>
	public static TokenType ToPackageTokenType(ColorType t)
	{
		switch (t)
		{
			case ColorType.WhiteSpace: return TokenType.WhiteSpace;
			case ColorType.Delimiter: return TokenType.Delimiter;
			case ColorType.Identifier: return TokenType.Identifier;
			case ColorType.Keyword: return TokenType.Keyword;
			case ColorType.Comment: return TokenType.Comment;
			case ColorType.Literal: return TokenType.Literal;
			case ColorType.Operator: return TokenType.Operator;
			case ColorType.String: return TokenType.String;
			case ColorType.Text: return TokenType.Text;
			case ColorType.Unknown: return TokenType.Unknown;
			case ColorType.LineComment: return TokenType.LineComment;
		}

		return TokenType.Unknown;
	}

	public static ColorType ToTokenKind(TokenType t)
	{
		switch (t)
		{
			case TokenType.WhiteSpace: return ColorType.WhiteSpace;
			case TokenType.Delimiter: return ColorType.Delimiter;
			case TokenType.Identifier: return ColorType.Identifier;
			case TokenType.Keyword: return ColorType.Keyword;
			case TokenType.Comment: return ColorType.Comment;
			case TokenType.Literal: return ColorType.Literal;
			case TokenType.Operator: return ColorType.Operator;
			case TokenType.String: return ColorType.String;
			case TokenType.Text: return ColorType.Text;
			case TokenType.Unknown: return ColorType.Unknown;
			case TokenType.LineComment: return ColorType.LineComment;
		}

		return ColorType.Unknown;
	}

	/// <summary>
	/// TokenType and Color are swapped across the cast: the numeric TokenType fills Color, and the
	/// ColorType Color is mapped to the package Type.
	/// </summary>
	public static TokenInfo ToTokenInfo(TokenSpan info)
	{
		return new TokenInfo
		{
			Color = (TokenColor)info.TokenType,
			EndIndex = info.End,
			StartIndex = info.Start,
			Token = info.State,
			Trigger = ToTokenTriggers(info.Flags),
			Type = ToPackageTokenType(info.Color)
		};
	}

	public static TokenSpan ToTokenRecord(TokenInfo info)
	{
		return new TokenSpan
		{
			TokenType = (uint)info.Color,
			End = info.EndIndex,
			Start = info.StartIndex,
			State = info.Token,
			Flags = ToTriggerFlags(info.Trigger),
			Color = ToTokenKind(info.Type)
		};
	}

	/// <summary>
	/// Writes into an existing TokenInfo with the same field mapping as ToTokenInfo.
	/// </summary>
	public static void CopyToTokenInfo(TokenSpan res, TokenInfo info)
	{
		info.Color = (TokenColor)res.TokenType;
		info.EndIndex = res.End;
		info.StartIndex = res.Start;
		info.Token = res.State;
		info.Trigger = ToTokenTriggers(res.Flags);
		info.Type = ToPackageTokenType(res.Color);
	}

	/// <summary>
	/// A null span becomes a default TextSpan.
	/// </summary>
	public static TextSpan ToTextSpan(SourceSpan sp)
	{
		if (sp == null)
			return new TextSpan();

		return new TextSpan
		{
			iEndIndex = sp.EndIndex,
			iEndLine = sp.EndLine,
			iStartIndex = sp.StartIndex,
			iStartLine = sp.StartLine
		};
	}

	public static SourceSpan ToSpanData(TextSpan tp)
	{
		return new SourceSpan
		{
			EndIndex = tp.iEndIndex,
			EndLine = tp.iEndLine,
			StartIndex = tp.iStartIndex,
			StartLine = tp.iStartLine
		};
	}

	/// <summary>
	/// Each element is converted with ToTextSpan, so null entries become default spans.
	/// </summary>
	public static TextSpan[] ToTextSpans(SourceSpan[] spans)
	{
		var res = new TextSpan[spans.Length];
		for (int i = 0; i < res.Length; i++)
			res[i] = ToTextSpan(spans[i]);
		return res;
	}

	/// <summary>
	/// Go To Reference and Find References both map to References. Any other command becomes None.
	/// </summary>
	public static ParseResult.NavigationKind ToNavigationKind(VSConstants.VSStd97CmdID cmd)
	{
		switch (cmd)
		{
			case VSConstants.VSStd97CmdID.GotoDecl:
				return ParseResult.NavigationKind.Declaration;
			case VSConstants.VSStd97CmdID.GotoDefn:
				return ParseResult.NavigationKind.Definition;
			case VSConstants.VSStd97CmdID.GotoRef:
			case VSConstants.VSStd97CmdID.FindReferences:
				return ParseResult.NavigationKind.References;
		}
		return ParseResult.NavigationKind.None;
	}
}
