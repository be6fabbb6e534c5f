using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// What one parse found: matched brace pairs, outline regions, and the sources the editor asks for
/// completions, quick info, method tips and go-to targets at the request's position.
/// </summary>
public class ParseResult
{
	/// <summary>
	/// Each entry holds the spans of one matched pair (or set) of braces.
	/// </summary>
	public List<SourceSpan[]> BraceMatches;
	public List<ParseResult.OutlineRegion> CollapsibleRegions;
	public ParseResult.ICompletionSource Completions;
	public ParseResult.INavigationTarget NavigationTarget;
	public ParseResult.IMethodTipSource MethodTip;
	public ParseResult.IQuickInfoSource QuickInfo;
	/// <summary>
	/// Set when the language shows the results of a check itself; the host then leaves the
	/// outline and the error list to it.
	/// </summary>
	public RegionTracker ParserOutput;
	/// <summary>
	/// The errors found, for the error list.
	/// </summary>
	public FileSpan[] TaskList;

	public ParseResult()
	{
	}

	/// <summary>
	/// A source that also answers quick info or go-to requests is used for those as well.
	/// </summary>
	public ParseResult(ParseResult.ICompletionSource source)
	{
		this.Completions = source;
		this.QuickInfo = source as ParseResult.IQuickInfoSource;
		this.NavigationTarget = source as ParseResult.INavigationTarget;
	}

	public interface ICompletionSource
	{
		ICompletionProvider GetCompletions(IVsTextView view, int line, int column, CompletionContext context);
	}

	/// <summary>
	/// Returns the text to show and the span it describes; a default pair when there is nothing.
	/// </summary>
	public interface IQuickInfoSource
	{
		KeyValuePair<string, SourceSpan> GetVariableSpan(IVsTextView view, int line, int column);
	}

	/// <summary>
	/// Returns the file and span to go to; a default pair when there is none.
	/// </summary>
	public interface INavigationTarget
	{
		KeyValuePair<string, SourceSpan> GetVariableValueLocation(ParseResult.NavigationKind kind, IVsTextView view, int line, int column);
	}

	/// <summary>
	/// The overloads shown in a method tip. The host keeps it between requests while the caret stays
	/// in the same argument list, and disposes it when it is replaced.
	/// </summary>
	public interface IMethodTipSource
	{
		DeclarationInfo[] Overloads { get; }

		int OverloadCount { get; }

		/// <summary>
		/// False when the position or text no longer belongs to this tip's argument list.
		/// </summary>
		bool TrySetCurrentParameter(int line, int column, string text);

		ParseResult.ArgumentHint ArgumentSpan { get; }
	}

	/// <summary>
	/// Where a method's argument list starts and the brackets around it; a zero character means the
	/// default one.
	/// </summary>
	public struct ArgumentHint
	{
		public TextPoint Start;
		public char Open;
		public char Close;
	}

	public enum NavigationKind
	{
		None,
		Declaration,
		Definition,
		References
	}

	/// <summary>
	/// A region the editor can fold; Banner is shown in its place when it is folded.
	/// </summary>
	public class OutlineRegion
	{
		public string Banner;
		public TextSpan Span;
		public bool IsCollapsed;
	}
}
