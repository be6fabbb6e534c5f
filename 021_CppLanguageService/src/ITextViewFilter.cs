/*
 * Declares a disposable filter for Visual Studio text views that reports command state and
 * executes commands by group GUID. It also reacts to typed characters, key presses and caret
 * moves, and requests parses with a reason. It supplies tagged spans, completion text and
 * declaration lookups as well. Most members take a CompletionContext along with the view, so each
 * call gets the context it works on.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Threading;
using Dravidor.LanguageServices.Interfaces;
using System.Windows.Forms;
using Guid = System.Guid;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices;

public interface ITextViewFilter : IDisposable
{
    /// <summary>
    /// Because the range is passed by ref, an implementation may change the caller's span in place,
    /// and the bool result reports whether it did so.
    /// </summary>
    bool TryAdjustSpan(CompletionContext snapshot, ref TextSpan range, bool movePositionToBeforeTheTag);

    Guid CommandGroupId { get; }

    Guid ServiceId { get; }

    bool IsEnabled { get; }

    bool ShouldSuppressCommand(HookedVSCommand tagPtr, IVsTextView view, CompletionContext ss);

    void DetachView(IVsTextView view, CompletionContext snapshot, TextPoint spans);

    bool TryInvokeOnUiThread(IVsTextView view, CompletionContext snapshot, ThreadStart parseRequest);

    void HandleKeyDown(CompletionContext snapshot, TextPoint selection, TextPoint gray, TextPoint outlined, bool update);

    void MoveCaret(IVsTextView view, CompletionContext snapshot, int ch, int globalPos);

    int GetCommandState(IVsTextView view, CompletionContext e, uint index);

    /// <summary>
    /// The int result and the raw IntPtr in and out arguments follow the shape of the COM
    /// command-target calls in Visual Studio.
    /// </summary>
    int ExecuteCommand(IVsTextView view, CompletionContext e, uint commandId, uint txFlags, IntPtr inObj, IntPtr outObj);

    /// <summary>
    /// The ParseReasonWrapper value says why the parse is wanted, such as member select, brace
    /// matching or go to definition, together with a line, column and state mask.
    /// </summary>
    void RequestParse(ParseReasonWrapper reason, int line, int col, int stateMask, CompletionContext snapshot);

    void QueryTypedChar(IVsTextView view, char ch, CompletionContext snapshot, ref bool suppressCompletionList);

    void HandleTypedChar(IVsTextView view, char ch, CompletionContext snapshot);

    void RegisterCodeMap(HookedVSCommand tagPtr, IVsTextView sender, CompletionContext snapshot, ICodeMapProvider map);

    void CloseView(IVsTextView view);

    void IsSessionActive(IVsTextView view, out bool supportsTags);

    IUniversalSmartTagManager SmartTagManager { get; }

    void QueryEnabled(out bool result);

    void GetPropertyValue(IVsTextView view, CompletionContext snapshot, out object data);

    void SetPropertyValue(IVsTextView view, CompletionContext snapshot, object data);

    IEnumerable<KeyValuePair<TextSpan, string>> GetTaggedSpans(IVsTextView e, CompletionContext snapshot, TextSpan r, bool keepOtherTags);

    void SetCodeWindowState(IVsCodeWindow window, bool add);

    TokenSpan FindDeclaration(IVsTextLines lines, string fileName);

    string[] GetLineTexts(IVsTextLines ivsTextLines, CompletionContext snapshot, int line, int column, int token);

    string GetCompletionText(IVsTextView view, CompletionContext snapshot, int position, int column, bool runtimeHoverHelp, out string scopeTag);

    ReferenceQuery CreateSession(IVsTextView view, CompletionContext snapshot, TextPoint point);

}
