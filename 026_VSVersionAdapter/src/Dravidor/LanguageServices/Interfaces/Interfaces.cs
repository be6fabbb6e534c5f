using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using EnvDTE;
using System.Windows.Forms;
using System.Drawing;
using System.Windows;
using System.Collections;

namespace Dravidor.LanguageServices.Interfaces
{
	public struct UniversalMethod
	{
		public string Name;
		public string Description;
		public string Type;
		public struct Parameter
		{
			public string Name;
			public string Display;
			public string Description;
		}
		public Parameter [] Parameters;
	}

	public struct RunningDocument
	{
		public string Path;
		public uint Id;
		public IVsTextLines Lines;
	}
	#region Universal IntelliSense interface

	/// <summary>
	/// Values are bit flags although the enum lacks [Flags]; MemberSelect is 1 and MatchBraces is
	/// 2, so the numeric order differs from the declaration order.
	/// </summary>
	public enum TokenTriggersWrapper
	{
		None = 0,
		MatchBraces = 2,
		MemberSelect = 1,
		ParameterStart = 16,
		ParameterNext = 32,
		ParameterEnd = 64,
		/// <summary>
		/// MethodTip is 240, the union of ParameterStart, ParameterNext, ParameterEnd and Parameter
		/// (16 + 32 + 64 + 128), so test individual bits rather than comparing for equality with
		/// it.
		/// </summary>
		MethodTip = 240,
		Parameter = 128
	}

	public enum TokenTypeWrapper
	{
		Unknown = 0,
		Text = 1,
		Keyword = 2,
		Identifier = 3,
		String = 4,
		Literal = 5,
		Operator = 6,
		Delimiter = 7,
		WhiteSpace = 8,
		LineComment = 9,
		Comment = 10,
	}

	public struct InvariantCommentInfo
	{
		public bool UseLineComments;
		public string BlockEnd, BlockStart, LineStart;
	}
	/// <summary>
	/// Color and InternalTokenType belong to the tokenizer, while Trigger and Type use the shared
	/// wrapper enums.
	/// </summary>
	public struct UniversalTokenInfo
	{
		public int StartIndex;
		public int EndIndex;
		public int InternalTokenType;
		public uint Color;
		public TokenTriggersWrapper Trigger;
		public TokenTypeWrapper Type;
	}

	/// <summary>
	/// Values combine bitwise; FF_BOLD | FF_STRIKETHROUGH is 3, and FF_DEFAULT (0) means no flag is
	/// set.
	/// </summary>
	[Flags]
	public enum InvariantFONTFLAGS
	{
		FF_DEFAULT = 0,
		FF_BOLD = 1,
		FF_STRIKETHROUGH = 2,
	}

	public enum ParseReasonWrapper
	{
		None,
		MemberSelect,
		HighlightBraces,
		MemberSelectAndHighlightBraces,
		MatchBraces,
		Check,
		CompleteWord,
		DisplayMemberList,
		QuickInfo,
		MethodTip,
		Autos,
		CodeSpan,
		Goto
	}

	public enum InvariantCOLORINDEX
	{
		CI_SYSTEXT_FG = 0,
		CI_SYSTEXT_BK,
		CI_BLACK,
		CI_WHITE,
		CI_MAROON,
		CI_DARKGREEN,
		CI_BROWN,
		CI_DARKBLUE,
		CI_PURPLE,
		CI_AQUAMARINE,
		CI_LIGHTGRAY,
		CI_DARKGRAY,
		CI_RED,
		CI_GREEN,
		CI_YELLOW,
		CI_BLUE,
		CI_MAGENTA,
		CI_CYAN,
		CI_SYSSEL_FG,
		CI_SYSSEL_BK,
		CI_SYSINACTSEL_FG,
		CI_SYSINACTSEL_BK,
		CI_SYSWIDGETMGN_BK,
		CI_SYSPLAINTEXT_FG,
		CI_SYSPLAINTEXT_BK,
		/// <summary>
		/// CI_PALETTESIZE is 25, the count of the entries above it, and the value after
		/// CI_SYSPLAINTEXT_BK.
		/// </summary>
		CI_PALETTESIZE,
		/// <summary>
		/// CI_USERTEXT_FG and CI_USERTEXT_BK reuse 0 and 1, so they alias CI_SYSTEXT_FG and
		/// CI_SYSTEXT_BK and cannot be told apart after conversion or in a switch.
		/// </summary>
		CI_USERTEXT_FG = 0,
		CI_USERTEXT_BK = 1,
		/// <summary>
		/// The fixed range runs from CI_BLACK (2) to CI_CYAN (17), sixteen entries in all.
		/// </summary>
		CI_FIRSTFIXEDCOLOR = CI_BLACK,
		CI_LASTFIXEDCOLOR = CI_CYAN,
		/// <summary>
		/// 26 is one past CI_PALETTESIZE, so it never collides with a palette index.
		/// </summary>
		CI_FORBIDCUSTOMIZATION = 26,
	}

	public enum SeverityWrapper
	{
		Hint,
		Warning,
		Error,
		Fatal
	}

	public struct IntelliSenseErrorFilter
	{
		public bool ShowErrors;
		public bool ShowWarnings;
		public bool ShowNotes;
	}

	public interface IUniversalTokenizerEx : IUniversalTokenizer
	{
		/// <summary>
		/// Tokenizes a line. This overload is used for live source tokenization, because the line can be retrieved from textBuffer.
		/// </summary>
		IEnumerable<UniversalTokenInfo> TokenizeLineEx(IVsTextLines textBuffer, int lineNumber, string lineText, ref int state, ISourceFileBackend sourceFile);
	}
	/// <summary>
	/// The state passed by ref carries the lexer state from the end of one line into the next, so
	/// lines must be tokenized in order for the state to be correct.
	/// </summary>
	public interface IUniversalTokenizer
	{
		/// <summary>
		/// An implementation returns one entry per token found on the line, with StartIndex and
		/// EndIndex as positions inside that line.
		/// </summary>
		IEnumerable<UniversalTokenInfo> TokenizeLine(IVsTextLines textBuffer, string line, ref int state, ISourceFileBackend sourceFile);
	}

	public interface ISourceFileBackend : IDisposable
	{
		/// <summary>
		/// The out flag lets the implementation ask for an immediate reparse instead of waiting for
		/// the next scheduled one.
		/// </summary>
		void OnSourceSaved(out bool reparseImmediately);
		/// <summary>
		/// The last flag marks the final change in a batch, so work can be put off until that call
		/// arrives.
		/// </summary>
		void OnSourceModified(ISourceObject obj, SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool last);
		void OnCharacterTyped(IVsTextView textView, char ch, ISourceObject obj);
		/// <summary>
		/// Setting suppress stops the typed character from being handled further; OnCharacterTyped
		/// then follows for characters that were not suppressed.
		/// </summary>
		void OnCharacterTyping(IVsTextView textView, char ch, ISourceObject obj, ref bool suppress);
		void OnSourceFileActivated(out bool reparseImmediately);
		void OnAuthoringSinkCreating(ParseReasonWrapper parseReason, int changeCount, int line, int col, ISourceObject sourceObj);

		bool BraceMatchingYieldsLocalReferences { get; }


		Guid ExtensionCommandGuid { get; }

		/// <summary>
		/// Handle QueryStatus events for the extension command identified with ExtensionCommandGuid.
		/// </summary>
		int QueryExtensionCommandStatus(IVsTextView view, ISourceObject obj, uint nCmdId);

		/// <summary>
		/// Handle Exec events for the extension command identified with ExtensionCommandGuid.
		/// </summary>
		int ExecExtensionCommand(IVsTextView view, ISourceObject obj, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut);
		void OnCaretLineChanged(IVsTextView view, ISourceObject obj, int line, int col);

		/// <summary>
		/// Returns the last token from the code. Should ignore whitespace and comments.
		/// </summary>
		/// <param name="precedingText">Text preceding the desired position</param>
		UniversalTokenInfo GetLastImmediateWindowToken(IVsTextLines buffer, string precedingText);

		string[] GetProximityExpressions(IVsTextLines buffer, ISourceObject src, int line, int col, int cLines);
		SourceRange GetExpressionSpan(IVsTextView TextView, ISourceObject source, SourceCoordinates coord);

		/// <summary>
		/// Called to compute the IDE-provided indentation for the new line
		/// </summary>
		/// <param name="insertTabs">True if indentation should be performed using tabs</param>
		/// <param name="indentSize">Number of spaces in one indentation step, or tabs size if insertTabs==true</param>
		string ComputeIndentationForNewLine(IVsTextView TextView, ISourceObject source, int line, int indentSize, bool insertTabs, out string extraLineToInsert);

		/// <summary>
		/// Called when the user requests an automatic reformatting of the source file
		/// </summary>
		/// <param name="pasting">True - called when pasting, false - called when manually  invoking the reformatting command</param>
		IEnumerable<KeyValuePair<TextSpan, string>> ReformatSpan(IVsTextView TextView, ISourceObject source, TextSpan span, bool pasting);

		/// <summary>
		/// Returns the smart tag manager for the extension
		/// </summary>
		IUniversalSmartTagManager SmartTagManager { get; }

		void OnCaretMoved(IVsTextView textView, ISourceObject obj, SourceCoordinates newCoordinates);
		void OnCodeWindowAttached(IVsCodeWindow codeWindow, bool attached);
		bool IsHookedCommandEnabled(HookedVSCommand command, IVsTextView textView, ISourceObject obj);
		void ExecuteHookedCommand(HookedVSCommand command, IVsTextView textView, ISourceObject obj, ICodeMapProvider provider);
		/// <summary>
		/// The cookie produced here is handed back to OnAfterCopyToClipboard, so state can pass
		/// between the two calls.
		/// </summary>
		void OnBeforeCopyToClipboard(IVsTextView textView, ISourceObject obj, out object cookie);
		void OnAfterCopyToClipboard(IVsTextView textView, ISourceObject obj, object cookie);
		/// <summary>
		/// doPaste is passed in so that the implementation can perform the paste itself at the
		/// point it chooses.
		/// </summary>
		bool CycleClipboardRing(IVsTextView textView, ISourceObject obj, System.Threading.ThreadStart doPaste);
		void OnTextViewFocused(IVsTextView view);

		/// <summary>
		/// Triggered when the user manually requests code commenting/uncommenting
		/// </summary>
		/// <param name="comment">If true, then target should be commented. If false, it should be uncommented.</param>
		bool CommentOrUncommentSpan(ISourceObject obj, ref TextSpan span, bool comment);
		Guid LanguageServiceForCodeSnippets { get; }
	}

	/// <summary>
	/// Every index-based getter expects an index from 0 up to Count - 1.
	/// </summary>
	public interface IUniversalDeclarationCollection : IDisposable
	{
		int Count { get; }
		string GetDescription(int index);
		string GetDisplayText(int index);
		int GetGlyph(int index);
		string GetName(int index);
		/// <summary>
		/// The nullable result allows three answers: commit, do not commit, or no opinion.
		/// </summary>
		bool? IsCommitChar(string textSoFar, int selected, char commitCharacter);

		/// <summary>
		/// Called when the user presses a commit character.
		/// </summary>
		/// <param name="textSoFar">Text typed so far</param>
		/// <param name="index">Suggestion index</param>
		/// <param name="selected">Currently selected suggestion index</param>
		/// <param name="commitChar">Character typed by the user</param>
		/// <param name="fallbackCompleteWord">Final text to be inserted instead of the current text (works only if the method returns true). Optional - can be null.</param>
		/// <returns>True if the completion was committed by the extension</returns>
		bool PerformCustomFinalCommit(IVsTextView textView, string textSoFar, int index, int selected, char commitChar, out string fallbackCompleteWord);

		/// <summary>
		/// Called when the suggestion list is opened.
		/// </summary>
		ICustomSuggestionListPresenter ShowCustomCompletionPresenter(IVsTextView view, IVsCompletionSet set, System.Drawing.Point location, int lineHeight, ImageList imageList, bool completeWord);
		bool SupportsCustomCompletionPresenter { get; }

		/// <summary>
		/// Looks up an item that best matches the text typed so far and returns its index
		/// </summary>
		/// <param name="value">Text typed so far</param>
		/// <param name="index">Recommended index in the current suggestion list</param>
		/// <param name="uniqueMatch">True if the match is unique</param>
		bool TryGetBestMatch(string value, out int index, out bool uniqueMatch);

		void OnCompletionSessionStarting(IVsTextView textView);
	}
	#endregion

	#region Smart tag interface

	public interface IUniversalSmartTag : IDisposable
	{
		/// <summary>
		/// An ephemeral tag is one that is meant to be short-lived.
		/// </summary>
		bool IsEphemeral { get; }
		IEnumerable<IUniversalSmartTagAction> Actions { get; }
	}

	public interface IUniversalSmartTagAction
	{
		void Invoke();
		Image Image { get; }
		bool Enabled { get; }
		string Text { get; }
	}

	public interface IUniversalSmartTagBackend
	{
		void AttachProvider(IUniversalSmartTagManager provider);
		void DetachProvider();
		void SetStaticTags(IEnumerable<IStaticSmartTag> tags);
		void RemoveDynamicTag(IUniversalSmartTag tag);
		/// <summary>
		/// Dynamic tags are added and moved with a FlatSpan, while static tags carry their own
		/// InitialOffset and InitialLength.
		/// </summary>
		void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span);
		void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden);
	}

	public interface IUniversalSmartTagBackendClient
	{
		void OnBackendAvailable(IUniversalSmartTagBackend backend);
	}

	/// <summary>
	/// This is the counterpart of IUniversalSmartTagBackend: the backend attaches itself here and
	/// reports its exceptions through OnBackendException.
	/// </summary>
	public interface IUniversalSmartTagManager
	{
		void OnBackendAttached(IUniversalSmartTagBackend mgr);
		void OnBackendDetached();
		void OnBackendException(Exception ex);
		void RemoveDynamicTag(IUniversalSmartTag tag);
	}


	public interface IStaticSmartTag : IUniversalSmartTag
	{
		int InitialOffset { get; }
		int InitialLength { get; }
		/// <summary>
		/// Raised when the tag is removed, so holders of the tag can drop their references to it.
		/// </summary>
		event EventHandler TagRemoved;
	}

	#endregion

	public interface ISourceObject
	{
		UniversalTokenInfo GetTokenInfo(int line, int col);
		string GetText();
		string GetLine(int line);
		string GetText(int startLine, int startCol, int endLine, int endCol);
		IVsTextLines GetTextLines();
		/// <summary>
		/// ChangeCount lets a caller compare results against the buffer version they were computed
		/// for.
		/// </summary>
		int ChangeCount { get; }
		int GetLineCount();
		int GetColorStateAtStartOfLine(int line);

		/// <summary>
		/// Applies a list of span and replacement pairs, the same shape that ReformatSpan returns.
		/// </summary>
		void CommitChangeList(IEnumerable<KeyValuePair<TextSpan, string>> changeList, IVsTextView view);

		string GetNewLine(int lineNumber);

		void SetPendingExpansion(object vsExpansion, TextSpan span);
	}
}
