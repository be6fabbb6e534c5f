/*
 * Exposes an editor parse request through the language's parse-request interface. Most members
 * read or convert the wrapped request's fields. The text buffer and analyzer come from its sink
 * when that is a language ParseSink. The view name and source span are captured once, at
 * construction.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using GalleRio;

/// <summary>
/// Adapts an editor ParseRequest to the language's ParseRequest; most members read straight through to the wrapped
/// request.
/// </summary>
public class ParseRequestWrapper : ParseRequest
{
    readonly Microsoft.VisualStudio.Package.ParseRequest request;
    string viewName;
    SourceSpan sourceFile;

    public string FileName => request.FileName;
    public string Text => request.Text;
    public int Line => request.Line;
    public int Column => request.Col;
    public SourceSpan SourceFile => sourceFile;
    public string ViewName => viewName;

    /// <summary>
    /// Both values come from the completion context stored for the request's view. With no view or
    /// no stored context they stay unset, and HasName is false.
    /// </summary>
    internal ParseRequestWrapper (CodeLanguageService service, Microsoft.VisualStudio.Package.ParseRequest req)
    {
        request = req;
        if (req.View != null)
        {
            StatementCompletionFilter.CompletionContext context = service.GetStoredCompletionContext (req.View);
            if (context != null)
            {
                viewName = context.c;
                if (context.b != null && context.b.Length > 0)
                    sourceFile = TokenConverters.ToSpanData (context.b [0]);
            }
        }
    }

    /// <summary>
    /// True only when the sink is a ParseSink with atWordStart set; any other sink gives false.
    /// </summary>
    public bool IsBackground => request != null && (request.Sink is LanguageSource.ParseSink p && p.atWordStart);
    public ITextViewFilter ParseSource => (request.Sink as LanguageSource.ParseSink)?.owner.host.Analyzer;
    public IVsTextView View => request.View;
    public ParseReasonWrapper Reason => (ParseReasonWrapper)request.Reason;
    public TokenSpan TokenInfo => TokenConverters.ToTokenRecord (request.TokenInfo);

    /// <summary>
    /// For a ParseSink sink, the column change also sets Timestamp to the owner's current change
    /// count.
    /// </summary>
    public void SetColumn (int col)
    {
        request.Col = col;
        if (request.Sink is LanguageSource.ParseSink p)
            request.Timestamp = p.owner.ChangeCount;
    }

    public int Timestamp => request.Timestamp;
    public CompletionContext TextBuffer => (request != null && request.Sink is LanguageSource.ParseSink p) ? p.owner : null;
    /// <summary>
    /// Gives the default navigation kind when the buffer is not a LanguageSource.
    /// </summary>
    public ParseResult.NavigationKind ScanState => (this.TextBuffer is LanguageSource source) ? TokenConverters.ToNavigationKind (source.commandId) : default (ParseResult.NavigationKind);
    public bool HasName => viewName != null;
}
