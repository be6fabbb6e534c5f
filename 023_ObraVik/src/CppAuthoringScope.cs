using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// What the editor gets back from a parse: it answers the editor's questions (completion list,
/// quick info, go-to, method tip) from the language's ParseResult. A scope made without a result
/// answers none of them.
/// </summary>
class CppAuthoringScope : AuthoringScope
{
	private readonly ParseResult m_Result;
	private readonly IVsTextView m_View;
	private readonly LanguageSource m_Source;

	/// <summary>
	/// The method tip kept from an earlier parse: its overloads, their count and where the argument
	/// list starts.
	/// </summary>
	internal DeclarationInfo[] m_listMembers;
	internal int m_listIM;
	internal ParseResult.ArgumentHint m_listQm;

	public CppAuthoringScope(ParseResult result, IVsTextView view, CodeLanguageService service, LanguageSource source)
	{
		m_Result = result;
		m_View = view;
		m_Source = source;
	}

	public override string GetDataTipText(int line, int col, out TextSpan span)
	{
		span = new TextSpan();
		if (m_Result == null || m_Result.QuickInfo == null)
			return null;

		KeyValuePair<string, SourceSpan> info = m_Result.QuickInfo.GetVariableSpan(m_View, line, col);
		span = TokenConverters.ToTextSpan(info.Value);
		return info.Key;
	}

	public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
	{
		if (m_Result == null || m_Result.Completions == null)
			return null;

		ICompletionProvider provider = m_Result.Completions.GetCompletions(view, line, col, m_Source);
		if (provider == null)
			return null;
		return new ProviderDeclarations(provider);
	}

	public override Methods GetMethods(int line, int col, string name)
	{
		if (m_listMembers == null || m_listIM == 0)
			return null;

		var overloads = new OverloadEntry[Math.Min(m_listIM, m_listMembers.Length)];
		for (int i = 0; i < overloads.Length; i++)
		{
			DeclarationInfo decl = m_listMembers[i];
			var entry = new OverloadEntry { Name = decl.Title, Description = decl.Language, Type = decl.Version };
			if (decl.Parts != null)
			{
				entry.Parameters = new OverloadEntry.Parameter[decl.Parts.Length];
				for (int j = 0; j < decl.Parts.Length; j++)
					entry.Parameters[j] = new OverloadEntry.Parameter { Name = decl.Parts[j].Display, Display = decl.Parts[j].Prefix, Description = decl.Parts[j].Suffix };
			}
			overloads[i] = entry;
		}

		return new MethodOverloads(overloads, GetActiveParameter(line, col), m_listQm);
	}

	/// <summary>
	/// The argument the position is in: the separators between the start of the argument list and
	/// the position that are not inside nested brackets or quotes.
	/// </summary>
	private int GetActiveParameter(int line, int col)
	{
		TextPoint start = m_listQm.Start;
		if (m_Source == null || start.Line < 0 || start.Line > line || (start.Line == line && start.Column >= col))
			return 0;

		string text = ((CompletionContext)m_Source).GetText(start.Line, start.Column, line, col);
		if (text == null)
			return 0;

		char open = m_listQm.Open != 0 ? m_listQm.Open : '(';
		char close = m_listQm.Close != 0 ? m_listQm.Close : ')';
		int depth = 0, parameter = 0;
		char quote = '\0';
		// The text starts at the opening bracket of the list itself.
		for (int i = 1; i < text.Length; i++)
		{
			char c = text[i];
			if (quote != '\0')
			{
				if (c == '\\')
					i++;
				else if (c == quote)
					quote = '\0';
			}
			else if (c == '"' || c == '\'')
				quote = c;
			else if (c == '(' || c == '[' || c == '{' || c == open)
				depth++;
			else if (c == ')' || c == ']' || c == '}' || c == close)
				depth--;
			else if (c == ',' && depth == 0)
				parameter++;
		}
		return parameter;
	}

	public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
	{
		span = new TextSpan();
		if (m_Result == null || m_Result.NavigationTarget == null)
			return null;

		KeyValuePair<string, SourceSpan> target = m_Result.NavigationTarget.GetVariableValueLocation(TokenConverters.ToNavigationKind(cmd), textView, line, col);
		span = TokenConverters.ToTextSpan(target.Value);
		return target.Key;
	}

	/// <summary>
	/// The language's completion list as the editor's declarations; the list is disposed with them.
	/// </summary>
	private class ProviderDeclarations : Declarations
	{
		private readonly ICompletionProvider m_Provider;

		public ProviderDeclarations(ICompletionProvider provider)
		{
			m_Provider = provider;
		}

		public override int GetCount()
		{
			return m_Provider.ItemCount;
		}

		public override string GetDisplayText(int index)
		{
			return m_Provider.GetItemText(index);
		}

		public override string GetName(int index)
		{
			return m_Provider.GetItemText(index);
		}

		public override string GetDescription(int index)
		{
			return m_Provider.GetItemDescription(index);
		}

		public override int GetGlyph(int index)
		{
			return m_Provider.GetItemImageIndex(index);
		}

		public override void Dispose()
		{
			m_Provider.Dispose();
			base.Dispose();
		}
	}
}
