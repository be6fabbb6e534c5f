/*
 * Feeds tokens one at a time to the editor's colorizer from a sequence the TokenSource builds
 * lazily. SetSource stores the text and drops any previous sequence and enumerator; the next
 * ScanTokenAndProvideInfoAboutIt call builds a new sequence with Provider.e_2, and each call then
 * advances it and copies the current token into tinfo through TokenHelper.j. The state passed by
 * reference reaches e_2 only on that first call.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices;

class TokenScanner : IScanner, IDisposable
{
    public readonly TokenSource Provider;

    internal readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines;
    protected string source;
    protected int offset;

    IEnumerable<Token> m_SrcTokens;
    IEnumerator<Token> m_Iterator;
    private readonly ScanOptions mHints;

    public TokenScanner(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines, TokenSource lexer, ScanOptions hints)
    {
        mHints = hints;
        this.textLines = textLines; 
        Provider = lexer;
    }

    public bool ScanTokenAndProvideInfoAboutIt(Microsoft.VisualStudio.Package.TokenInfo tinfo, ref int internalState)
    {
        if (tinfo == null)
            return false;

        var it = m_Iterator;

        // A null tinfo or Provider, a null sequence, or the end of the sequence all return false.
        if (m_SrcTokens == null || it == null)
        {
            if (Provider == null)
                return false;

            m_SrcTokens = Provider.e_2(textLines, source, ref internalState, mHints);
            if (m_SrcTokens == null)
                return false;

            it = m_Iterator = m_SrcTokens.GetEnumerator();
        }

        if (m_Iterator == null || !m_Iterator.MoveNext())
            return false;

        TokenHelper.j(m_Iterator.Current, tinfo);

        return true;
    }

    public void SetSource(string source, int offset)
    {
        this.source = source;
        this.offset = offset;
        if (m_Iterator != null)
            m_Iterator.Dispose();
        m_Iterator = null;
        // The sequence is disposed as well when it implements IDisposable, so the next scan starts
        // from a fresh one.
        if (m_SrcTokens as IDisposable != null)
            (m_SrcTokens as IDisposable).Dispose();
        m_SrcTokens = null;
    }

    public void Dispose()
    {
        if (m_Iterator != null)
            m_Iterator.Dispose();
        m_Iterator = null;
        if (m_SrcTokens as IDisposable != null)
            (m_SrcTokens as IDisposable).Dispose();
        m_SrcTokens = null;
    }
}
