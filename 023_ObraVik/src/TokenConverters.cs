using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

/// <summary>
/// Converts tokens, triggers, severities, spans and navigation commands between the add-in's types
/// and the MPF language-service types.
/// </summary>
public class TokenConverters
{
	/// <summary>
	/// Each flag is mapped by name, so the two enums may use different bit values. Flags with no
	/// counterpart are dropped.
	/// </summary>
	public static TokenTriggers ToTokenTriggers(TokenTriggerFlags tt)
	{
		TokenTriggers res = TokenTriggers.None;

		if ((tt & TokenTriggerFlags.MatchBraces) != 0)
			res |= TokenTriggers.MatchBraces;
		if ((tt & TokenTriggerFlags.MemberSelect) != 0)
			res |= TokenTriggers.MemberSelect;
		if ((tt & TokenTriggerFlags.MethodTip) != 0)
			res |= TokenTriggers.MethodTip;
		if ((tt & TokenTriggerFlags.Parameter) != 0)
			res |= TokenTriggers.Parameter;
		if ((tt & TokenTriggerFlags.ParameterEnd) != 0)
			res |= TokenTriggers.ParameterEnd;
		if ((tt & TokenTriggerFlags.ParameterNext) != 0)
			res |= TokenTriggers.ParameterNext;
		if ((tt & TokenTriggerFlags.ParameterStart) != 0)
			res |= TokenTriggers.ParameterStart;

		return res;
	}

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

		// Kinds not listed are cast by their numeric value, so that value must line up with a
		// Severity member.
		return (Severity)ts;
	}

	public static TokenTriggerFlags ToTriggerFlags(TokenTriggers tt)
	{
		TokenTriggerFlags res = 0;
		if ((tt & TokenTriggers.MatchBraces) != 0)
			res |= TokenTriggerFlags.MatchBraces;
		if ((tt & TokenTriggers.MemberSelect) != 0)
			res |= TokenTriggerFlags.MemberSelect;
		if ((tt & TokenTriggers.MethodTip) != 0)
			res |= TokenTriggerFlags.MethodTip;
		if ((tt & TokenTriggers.Parameter) != 0)
			res |= TokenTriggerFlags.Parameter;
		if ((tt & TokenTriggers.ParameterEnd) != 0)
			res |= TokenTriggerFlags.ParameterEnd;
		if ((tt & TokenTriggers.ParameterNext) != 0)
			res |= TokenTriggerFlags.ParameterNext;
		if ((tt & TokenTriggers.ParameterStart) != 0)
			res |= TokenTriggerFlags.ParameterStart;
		return res;
	}

	/// <summary>
	/// Both token enums map one to one by name. Any other value becomes Unknown.
	/// </summary>
	public static TokenType ToPackageTokenType(TokenKind t)
	{
		switch (t)
		{
			case TokenKind.WhiteSpace: return TokenType.WhiteSpace;
			case TokenKind.Delimiter: return TokenType.Delimiter;
			case TokenKind.Identifier: return TokenType.Identifier;
			case TokenKind.Keyword: return TokenType.Keyword;
			case TokenKind.Comment: return TokenType.Comment;
			case TokenKind.Literal: return TokenType.Literal;
			case TokenKind.Operator: return TokenType.Operator;
			case TokenKind.String: return TokenType.String;
			case TokenKind.Text: return TokenType.Text;
			case TokenKind.Unknown: return TokenType.Unknown;
			case TokenKind.LineComment: return TokenType.LineComment;
		}

		return TokenType.Unknown;
	}

	public static TokenKind ToTokenKind(TokenType t)
	{
		switch (t)
		{
			case TokenType.WhiteSpace: return TokenKind.WhiteSpace;
			case TokenType.Delimiter: return TokenKind.Delimiter;
			case TokenType.Identifier: return TokenKind.Identifier;
			case TokenType.Keyword: return TokenKind.Keyword;
			case TokenType.Comment: return TokenKind.Comment;
			case TokenType.Literal: return TokenKind.Literal;
			case TokenType.Operator: return TokenKind.Operator;
			case TokenType.String: return TokenKind.String;
			case TokenType.Text: return TokenKind.Text;
			case TokenType.Unknown: return TokenKind.Unknown;
			case TokenType.LineComment: return TokenKind.LineComment;
		}

		return TokenKind.Unknown;
	}

	public static TokenInfo ToTokenInfo(TokenItem info)
	{
		return new TokenInfo
		{
			Color = (TokenColor)info.Color,
			EndIndex = info.EndIndex,
			StartIndex = info.StartIndex,
			Token = info.Token,
			Trigger = ToTokenTriggers(info.Trigger),
			Type = ToPackageTokenType(info.Type)
		};
	}

	public static TokenItem ToTokenRecord(TokenInfo info)
	{
		return new TokenItem
		{
			Color = (uint)info.Color,
			EndIndex = info.EndIndex,
			StartIndex = info.StartIndex,
			Token = info.Token,
			Trigger = ToTriggerFlags(info.Trigger),
			Type = ToTokenKind(info.Type)
		};
	}

	/// <summary>
	/// Fills in an existing TokenInfo instead of making a new one, so the caller's instance
	/// receives the values.
	/// </summary>
	public static void CopyToTokenInfo(TokenItem res, TokenInfo info)
	{
		info.Color = (TokenColor)res.Color;
		info.EndIndex = res.EndIndex;
		info.StartIndex = res.StartIndex;
		info.Token = res.Token;
		info.Trigger = ToTokenTriggers(res.Trigger);
		info.Type = ToPackageTokenType(res.Type);
	}

	public static TextSpan ToTextSpan(CommentSpanState sp)
	{
		// A null span gives an empty TextSpan with every field set to zero.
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

	public static CommentSpanState ToSpanData(TextSpan tp)
	{
		return new CommentSpanState
		{
			EndIndex = tp.iEndIndex,
			EndLine = tp.iEndLine,
			StartIndex = tp.iStartIndex,
			StartLine = tp.iStartLine
		};
	}

	public static TextSpan[] ToTextSpans(CommentSpanState[] spans)
	{
		// Null entries in the array become empty spans. A null array itself is not accepted.
		var res = new TextSpan[spans.Length];
		for (int i = 0; i < res.Length; i++)
			res[i] = ToTextSpan(spans[i]);
		return res;
	}

	public static NavigationHelper.NavigationKind ToNavigationKind(VSConstants.VSStd97CmdID cmd)
	{
		switch (cmd)
		{
			case VSConstants.VSStd97CmdID.GotoDecl:
				return NavigationHelper.NavigationKind.Declaration;
			case VSConstants.VSStd97CmdID.GotoDefn:
				return NavigationHelper.NavigationKind.Definition;
			case VSConstants.VSStd97CmdID.GotoRef:
			// Go To Reference and Find References both map to References. Any other command gives
			// None.
			case VSConstants.VSStd97CmdID.FindReferences:
				return NavigationHelper.NavigationKind.References;
		}
		return NavigationHelper.NavigationKind.None;
	}
}
