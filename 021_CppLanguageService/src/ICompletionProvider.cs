/*
 * Declares a disposable completion provider that begins a session for a text view, answers commit
 * and typed-character queries, and exposes its items by index up to ItemCount.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System.Drawing;
using System.Windows.Forms;

public interface ICompletionProvider : System.IDisposable
{
    CompletionSessionBase BeginCompletion(IVsTextView view, IVsCompletionSet completionSet, Point location, int exactPos, ImageList _autoCompleteImages,
                      bool forceToSelectWord);
    bool TryResolveSymbol(string sLine, out int caretIndex, out bool supportsVARINTSpecification);

    /// <summary>
    /// The nullable result gives callers three outcomes to handle: true, false and null.
    /// </summary>
    bool? TryCommitItem(string bareTypeName, int caretIndex, char lastTypedChar);

    bool ShouldCommitOnChar(IVsTextView view, string line, int col, int caretIndex, char c, out string instance);

    void ResetCompletion(IVsTextView view);

    bool IsHidden { get; }

    string GetItemText(int index);

    int ItemCount { get; }

    string GetItemDescription(int index);

    int GetItemImageIndex(int index);

    string GetItemSortKey(int index);
}
