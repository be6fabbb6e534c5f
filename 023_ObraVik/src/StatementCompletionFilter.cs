using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Statement completion in a tool window view (the debugger's immediate and watch windows): the
/// view's text is completed against the source file the debugger names through
/// SetCompletionContext. Installed in the view's command chain while the window asks for it.
/// </summary>
class StatementCompletionFilter : IVsTextViewFilter, IOleCommandTarget, IDisposable
{
	/// <summary>
	/// What a completion request in the view is about: the view, the statement spans in the source
	/// file (b) and that file's path (c).
	/// </summary>
	public class CompletionContext
	{
		public IVsTextView View;
		public TextSpan[] b;
		public string c;
	}

	private readonly IVsTextView m_View;
	private IOleCommandTarget m_Next;
	private bool m_Enabled;
	private SourceBuffer m_Source;
	private CompletionContext m_Context;

	public StatementCompletionFilter(CodeLanguageService service, IVsTextView view)
	{
		m_View = view;
		ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out m_Next));
	}

	/// <summary>
	/// The two other arguments (the window's pool and read-only flags) do not change how
	/// completion is offered.
	/// </summary>
	public void SetEnabled(bool enabled, int pool, int readOnly)
	{
		m_Enabled = enabled;
	}

	/// <summary>
	/// The debugger moved to another statement: completion now runs against that file.
	/// </summary>
	public void HintTextChanged(string filePath, SourceBuffer source, IVsTextLines lines, TextSpan[] statementSpans, object context)
	{
		m_Source = source;
		m_Context = new CompletionContext { View = m_View, b = statementSpans, c = filePath };
	}

	public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
	{
		int hr = m_Next.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		if (ErrorHandler.Succeeded(hr) && m_Enabled && m_Source != null && m_Context != null && pguidCmdGroup == VSConstants.VSStd2K)
		{
			// After the character is in the view, the source file's language decides from the text
			// before the caret whether a member list or a method tip opens; the explicit commands
			// add their trigger to that.
			switch ((VSConstants.VSStd2KCmdID)nCmdID)
			{
				case VSConstants.VSStd2KCmdID.TYPECHAR:
				case VSConstants.VSStd2KCmdID.BACKSPACE:
					m_Source.ShowCompletionOrTip(m_Context);
					break;
				case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
				case VSConstants.VSStd2KCmdID.COMPLETEWORD:
					m_Source.ShowCompletionOrTip(m_Context, ColorCategory.TriggerCompletion);
					break;
				case VSConstants.VSStd2KCmdID.PARAMINFO:
					m_Source.ShowCompletionOrTip(m_Context, ColorCategory.MethodTip);
					break;
			}
		}
		return hr;
	}

	public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
	{
		return m_Next.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
	}

	public int GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] pSpan)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
	{
		pbstrText = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetPairExtents(int iLine, int iIndex, TextSpan[] pSpan)
	{
		return VSConstants.E_NOTIMPL;
	}

	public void Dispose()
	{
		if (m_Next != null)
		{
			m_View.RemoveCommandFilter(this);
			m_Next = null;
		}
	}
}
