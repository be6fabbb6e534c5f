/// <summary>
/// A running completion session, as handed back by ICompletionProvider.BeginCompletion; the
/// popup window's own session class derives from it.
/// </summary>
public abstract class CompletionSessionBase
{
}
