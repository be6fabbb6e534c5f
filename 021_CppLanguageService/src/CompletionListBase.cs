/*
 * Base for completion lists. Subclasses supply the items: count, sort key, flag bit, inherited and
 * excluded status, and entry text. This class filters and ranks them against typed text.
 * SearchCompletionSet walks item indices in a presorted order and grades each with a MatchKind,
 * where lower means better. It keeps the best one and counts exact matches. BeginCompletion
 * fast-commits when exactly one exact match exists and otherwise hands the ranked result to the
 * engine's completion UI. Helpers locate the word at the caret, replace it with inserted text, and
 * replay typed characters either into the buffer or through the view's command chain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

internal abstract class CompletionListBase : ICompletionProvider, IDisposable
{
	protected readonly ParseContext Host;
	protected int DisplayFlags;
	protected readonly int ImageOffset;
	/// <summary>
	/// When set by EnableTextBuffer, InsertCompletion and ExecuteCharacter edit the text buffer
	/// directly instead of going through the view.
	/// </summary>
	bool useTextBuffer;
	int selectedIndex;

	public abstract int ItemCount { get; }
	public abstract string GetItemSortKey(int index);
	public abstract string GetItemDescription(int index);
	public abstract int GetItemImageIndex(int index);
	public abstract bool IsHidden { get; }
	public abstract bool IsInherited(int index);
	public abstract bool IsExcluded(int index);
	public abstract int DefaultIndex { get; }
	protected abstract int GetFlagBit(int index);
	public abstract string GetCompletionEntry(int index, bool detailed, out string description, out string insertionText, out EventHandler handler);
	protected abstract bool ShouldShowAll { get; }

	[DllImport("user32.dll", EntryPoint = "ClientToScreen")]
	static extern bool ClientToScreen(IntPtr hWnd, ref Point point);

	protected CompletionListBase(ParseContext host, int imageOffset, int displayFlags)
	{
		Host = host;
		ImageOffset = imageOffset;
		DisplayFlags = displayFlags;
	}

	protected void EnableTextBuffer()
	{
		useTextBuffer = true;
	}

	public string GetItemText(int index)
	{
		string description, insertionText;
		EventHandler handler;
		return GetCompletionEntry(index, false, out description, out insertionText, out handler);
	}

	/// <summary>
	/// Filters by name with every type bit allowed. It maps BestIndex, which is a position in the
	/// matches, back to an item index, giving -1 when there is none. It always returns true.
	/// </summary>
	public bool TryResolveSymbol(string text, out int index, out bool isUnique)
	{
		CompletionResult result = SearchCompletionSet(new CompletionResult.CompletionRequest(text, true, false, false, false, -1));
		if (result.Items == null || result.BestIndex < 0 || result.BestIndex >= result.Items.Count)
			index = -1;
		else
			index = result.Items[result.BestIndex].ItemIndex;
		isUnique = result.IsUnique;
		return true;
	}

	protected virtual int MaxGroup
	{
		get { return 0; }
	}

	protected virtual int GetGroup(int index)
	{
		return 0;
	}

	/// <summary>
	/// Lazily yields start through start+count-1. A count of zero or less yields nothing.
	/// </summary>
	public static IEnumerable<int> CreateRange(int start, int count)
	{
		for (int i = 0; i < count; i++)
			yield return start + i;
	}

	static List<int> Concatenate(params List<int>[] lists)
	{
		int total = 0;
		foreach (List<int> list in lists)
			total += list.Count;

		List<int> all = new List<int> { Capacity = total };
		foreach (List<int> list in lists)
			all.AddRange(list);
		return all;
	}

	/// <summary>
	/// Orders items as own before inherited and/or by group. With both options, MaxGroup 1 gives
	/// four lists: own g0, own g1, inherited g0, inherited g1. Any exception falls back to the
	/// natural order.
	/// </summary>
	IEnumerable<int> GetPresortedIndices(bool partitionNonInherited, bool groupByDepth)
	{
		int count = ItemCount;
		try
		{
			if (partitionNonInherited && groupByDepth)
			{
				List<int>[] lists = new List<int>[(MaxGroup + 1) * 2];
				for (int i = 0; i < lists.Length; i++)
					lists[i] = new List<int> { Capacity = count };
				for (int i = 0; i < count; i++)
				{
					int group = GetGroup(i);
					// Adding half the array length moves inherited items into the second half of
					// the lists, after all own groups.
					if (IsInherited(i))
						group += lists.Length / 2;
					lists[group].Add(i);
				}
				return Concatenate(lists);
			}
			if (partitionNonInherited)
			{
				List<int> own = new List<int> { Capacity = count };
				List<int> inherited = new List<int> { Capacity = count };
				for (int i = 0; i < count; i++)
				{
					if (IsInherited(i))
						inherited.Add(i);
					else
						own.Add(i);
				}
				return Concatenate(own, inherited);
			}
			if (groupByDepth)
			{
				List<int>[] lists = new List<int>[MaxGroup + 1];
				for (int i = 0; i < lists.Length; i++)
					lists[i] = new List<int> { Capacity = count };
				for (int i = 0; i < count; i++)
					lists[GetGroup(i)].Add(i);
				return Concatenate(lists);
			}
			return CreateRange(0, count);
		}
		catch (Exception ex)
		{
			Host.Logger.LogException(ex, "while trying to pre-sort suggestion list indicies");
			return CreateRange(0, count);
		}
	}

	public CompletionResult SearchCompletionSet(CompletionResult.CompletionRequest request)
	{
		// A null filter becomes empty, and a type mask of 0 becomes all bits.
		if (request.Text == null)
			request.Text = "";
		if (request.TypeMask == 0)
			request.TypeMask = -1;

		// When set, items whose sort key has more leading underscores than the filter are skipped.
		bool hideUnderscored = ShouldShowAll && (!request.FilterByName || request.Text == "");
		CompletionResult result = new CompletionResult { Filter = request, BestIndex = -1 };
		int exactCount = 0;
		string filter = request.Text;
		try
		{
			using (Host.Logger.BeginOperation("Searching completion set for \"{0}\"", new object[] { filter }))
			{
				int count = ItemCount;
				int filterUnderscores = CountLeadingUnderscores(filter);
				List<RankedItem> matches = new List<RankedItem> { Capacity = count };
				MatchKind bestMatch = MatchKind.NoMatch;
				// '\0' marks an empty filter, for which every surviving item grades Any.
				char firstChar = string.IsNullOrEmpty(filter) ? '\0' : char.ToLower(filter[0]);

				foreach (int index in GetPresortedIndices(request.PartitionNonInherited, request.GroupByDepth))
				{
					if (request.HideInaccessible && IsExcluded(index))
						continue;

					MatchKind match;
					if (firstChar == 0)
					{
						match = MatchKind.Any;
						if (hideUnderscored && GetUnderscoreCount(index) > filterUnderscores)
							continue;
					}
					else
					{
						string key = GetItemSortKey(index);
						if (hideUnderscored && CountLeadingUnderscores(key) > filterUnderscores || string.IsNullOrEmpty(key))
							continue;

						// A one-character filter is searched case-sensitively first, then in the
						// other case for letters. For example, "s" on "Set" misses 's' but finds
						// 'S' at 0, giving PrefixInsensitive.
						if (filter.Length == 1)
						{
							int pos = key.IndexOf(filter[0]);
							if (pos != -1)
								match = pos == 0 ? MatchKind.Prefix : MatchKind.Substring;
							else if (char.IsLetter(filter[0]))
							{
								char otherCase = char.IsLower(filter[0]) ? char.ToUpper(filter[0]) : char.ToLower(filter[0]);
								int otherPos = key.IndexOf(otherCase);
								if (otherPos != -1)
									match = otherPos == 0 ? MatchKind.PrefixInsensitive : MatchKind.SubstringInsensitive;
								else
									match = MatchKind.NoMatch;
							}
							else
								match = MatchKind.NoMatch;

							if (request.FilterByName && match == MatchKind.NoMatch)
								continue;
						}
						else
						{
							// For longer filters, a case-insensitive hit decides whether there is
							// a substring match at all. A case-sensitive search then picks the
							// better grade.
							int insensitivePos = key.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase);
							if (insensitivePos != -1)
							{
								int sensitivePos = key.IndexOf(filter, StringComparison.InvariantCulture);
								if (sensitivePos != -1)
									match = sensitivePos == 0 ? MatchKind.Prefix : MatchKind.Substring;
								else
									match = insensitivePos == 0 ? MatchKind.PrefixInsensitive : MatchKind.SubstringInsensitive;
							}
							else if (char.ToLower(key[0]) == firstChar)
							{
								bool allFound = true;
								int pos = 0;
								for (int i = 1; i < filter.Length; i++)
								{
									pos = key.IndexOf(new string(filter[i], 1), pos + 1, StringComparison.InvariantCultureIgnoreCase);
									if (pos == -1)
									{
										allFound = false;
										break;
									}
								}

								if (allFound)
								{
									bool caseMatches = false;
									if (filter[0] == key[0])
									{
										caseMatches = true;
										int casePos = 0;
										for (int i = 1; i < filter.Length; i++)
										{
											casePos = key.IndexOf(filter[i], casePos + 1);
											if (casePos == -1)
											{
												caseMatches = false;
												break;
											}
										}
									}
									match = caseMatches ? MatchKind.Substring : MatchKind.SubstringInsensitive;
								}
								else
									match = MatchKind.NoMatch;
							}
							else
								match = MatchKind.NoMatch;

							if (request.FilterByName && match == MatchKind.NoMatch)
								continue;
						}

						// A case-sensitive prefix as long as the key is an exact match and is
						// promoted to Any, the best grade.
						if (match == MatchKind.Prefix && key.Length == filter.Length)
							match = MatchKind.Any;
					}

					// Any, Prefix and PrefixInsensitive count as exact, even for items later
					// dropped by the type mask. IsUnique requires exactly one.
					if (match <= MatchKind.PrefixInsensitive)
						exactCount++;

					// MatchedMask collects the flag bits of all surviving items, including those
					// outside TypeMask.
					int bit = 1 << GetFlagBit(index);
					result.MatchedMask |= bit;
					if ((request.TypeMask & bit) != 0)
					{
						// A strict comparison keeps the first item at the best grade. BestIndex is
						// a position in matches.
						if (match < bestMatch)
						{
							bestMatch = match;
							result.BestIndex = matches.Count;
						}
						matches.Add(new RankedItem { ItemIndex = index, Match = match });
					}
				}

				result.IsUnique = exactCount == 1;
				Host.Logger.InfoFormat("Found {0} items matching {1} out of {2}, main index = {3}", new object[] { matches.Count, filter, count, result.BestIndex });
				// The flag is set only when the filter is non-empty and the best grade is
				// PrefixInsensitive or better.
				result.IsPartialMatch = filter != "" && !(bestMatch > MatchKind.PrefixInsensitive);
				result.Items = matches;
				return result;
			}
		}
		catch (Exception ex)
		{
			Host.Logger.LogException(ex, "while trying to search within a completion list");
			// On failure the result has null Items and BestIndex -1.
			return new CompletionResult { Filter = request, BestIndex = -1 };
		}
	}

	protected virtual int GetUnderscoreCount(int index)
	{
		return CountLeadingUnderscores(GetItemSortKey(index));
	}

	/// <summary>
	/// For example, "__init" gives 2 and an empty string gives 0.
	/// </summary>
	static int CountLeadingUnderscores(string text)
	{
		int count = 0;
		for (; count < text.Length; count++)
		{
			if (text[count] != '_')
				break;
		}
		return count;
	}

	public virtual int SelectedIndex
	{
		get { return selectedIndex; }
		set { selectedIndex = value; }
	}

	/// <summary>
	/// Converts the location to screen coordinates and searches with the word at the caret.
	/// PrioritizeNonInherited drives both partitioning and grouping, and SelectedIndex is passed as
	/// the type mask. A unique exact match with fast commit allowed is committed in place, the
	/// completion set is notified, and null is returned. Otherwise, or after any exception, the
	/// engine's form is shown with the result so far.
	/// </summary>
	public CompletionSessionBase BeginCompletion(IVsTextView view, IVsCompletionSet completionSet, Point location, int completionFlags, ImageList images, bool allowFastCommit)
	{
		ClientToScreen(view.GetWindowHandle(), ref location);
		CompletionResult result = default(CompletionResult);
		CppLanguageService.CppLanguageServiceSettings.CodeCompletionPreferences preferences = Host.Engine.Settings.CodeCompletion.Preferences;
		try
		{
			int line, col;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out col));
			TextSpan span = GetWordSpanAtCaret(view, line, col);
			string word;
			// An empty span gives an empty word without reading text from the view.
			if (span.iStartLine == span.iEndLine && span.iStartIndex == span.iEndIndex)
				word = "";
			else
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out word));

			result = SearchCompletionSet(new CompletionResult.CompletionRequest(word, preferences.FilterByName, preferences.HideInaccessibleEntries, preferences.PrioritizeNonInherited, preferences.PrioritizeNonInherited, SelectedIndex));
			string completeWord;
			if (result.Items != null && result.IsUnique && allowFastCommit && result.BestIndex >= 0 && result.BestIndex < result.Items.Count
				&& completionSet.OnCommit(word, result.Items[result.BestIndex].ItemIndex, 1, 0, out completeWord) == VSConstants.S_OK)
			{
				if (!string.IsNullOrEmpty(completeWord))
					view.ReplaceTextOnLine(line, span.iStartIndex, span.iEndIndex - span.iStartIndex, completeWord, completeWord.Length);
				if (completionSet is IVsCompletionSetEx)
					((IVsCompletionSetEx)completionSet).OnCommitComplete();
				if (completionSet is CustomCompletionSet)
					((CustomCompletionSet)completionSet).NotifyCommitted();
				return null;
			}
		}
		catch (Exception ex)
		{
			Host.Logger.LogException(ex, "while trying to perform fast completion");
		}

		Host.Logger.Info2("Showing custom completion form");
		return Host.Engine.GetCompletionEngine().ShowCompletion(view, completionSet, location, completionFlags, this, images, result, ImageOffset, DisplayFlags);
	}

	/// <summary>
	/// Uses the view's word extent when it succeeds and reaches the caret on the same line.
	/// Otherwise it scans identifier characters around the column. For example, "foo_bar baz" at
	/// column 5 gives columns 0 to 7. Column 0 gives an empty span at the line start.
	/// </summary>
	public static TextSpan GetWordSpanAtCaret(IVsTextView view, int line = -1, int col = -1)
	{
		if (line == -1 || col == -1)
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out col));

		TextSpan[] s = new TextSpan[1];
		if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetWordExtent(line, col, 1u, s)) && s[0].iEndIndex >= col && s[0].iEndLine == line)
		{
			return s[0];
		}

		if (col == 0)
			return new TextSpan
			{
				iStartLine = line,
				iEndLine = line,
			};
		IVsTextLines lines;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetBuffer(out lines));

		int len;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out len));

		string word;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, len, out word));
		if (word == null)
			throw new Exception("GetTextStream() returned an empty result");

		// The column is clamped to the line length before scanning.
		if (word.Length < col)
			col = word.Length;

		TextSpan extent = new TextSpan { iStartLine = line, iEndLine = line, iStartIndex = col, iEndIndex = col };
		while (extent.iStartIndex > 0 && CompletionMode.IsIdentifierChar(word[extent.iStartIndex - 1]))
			extent.iStartIndex--;
		while (extent.iEndIndex < word.Length && CompletionMode.IsIdentifierChar(word[extent.iEndIndex]))
			extent.iEndIndex++;

		return extent;
	}

	public TextPoint InsertCompletion(IVsTextView view, string insertText, bool breakupAtCaretPosition = false, bool includeCharacterToTheLeft = false)
	{
		TextSpan span = GetWordSpanAtCaret(view, -1, -1);
		int line;
		int col;
		// With breakup, only the part of the word left of the caret is replaced. A trailing space
		// is appended when includeCharacterToTheLeft is set.
		if (breakupAtCaretPosition && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out col)) && line == span.iStartLine && line == span.iEndLine && col < span.iEndIndex)
		{
			span.iEndIndex = col;
			if (includeCharacterToTheLeft)
			{
				insertText = insertText + " ";
			}
		}

		if (useTextBuffer)
		{
			IVsTextLines buf;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out buf)))
			{
				IntPtr text = Marshal.StringToBSTR(insertText);
				TextSpan[] arr = new TextSpan[1];
				// The BSTR is freed before the HRESULT is checked, so a failed replace does not
				// leak it.
				int hr = buf.ReplaceLines(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, text, insertText.Length, arr);
				Marshal.FreeBSTR(text);
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(hr);
			}
		}
		else
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(span.iStartLine, span.iStartIndex, span.iEndIndex - span.iStartIndex, insertText, insertText.Length));

		// The caret lands after the inserted text, including any appended space.
		TextPoint spanLocation = new TextPoint(span.iStartLine, span.iStartIndex + insertText.Length);
		view.SetCaretPos(spanLocation.Line, spanLocation.Column);
		return spanLocation;
	}

	/// <summary>
	/// By default no character commits an item.
	/// </summary>
	public virtual bool ShouldCommitOnChar(IVsTextView view, string text, int line, int col, char ch, out string newLine)
	{
		newLine = null;
		return false;
	}

	/// <summary>
	/// In buffer mode, ordinary characters are inserted at the caret directly. If the buffer or
	/// caret cannot be read, nothing happens. Backspace, tab, and every character outside buffer
	/// mode go through a temporary command filter as standard editor commands.
	/// </summary>
	protected void ExecuteCharacter(IVsTextView view, char ch)
	{
		if (useTextBuffer && ch != '\b' && ch != '\t')
		{
			IVsTextLines buf;
			int line, col;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out buf)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out col)))
			{
				IntPtr text = Marshal.StringToBSTR(new string(ch, 1));
				TextSpan[] arr = new TextSpan[1];
				int hr = buf.ReplaceLines(line, col, line, col, text, 1, arr);
				Marshal.FreeBSTR(text);
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(hr);
				return;
			}
		}
		else
		{
			Guid commandGroup = VsMenus.guidStandardCommandSet2K;
			using (CommandFilter filter = new CommandFilter(view))
			{
				switch (ch)
				{
					case '\b':
						filter.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0u, IntPtr.Zero, IntPtr.Zero);
						return;
					case '\t':
						filter.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.TAB, 0u, IntPtr.Zero, IntPtr.Zero);
						return;
					default:
						using (NativeVariantHolder variant = new NativeVariantHolder())
						{
							// The character is passed as a VARIANT input for TYPECHAR.
							Marshal.GetNativeVariantForObject(ch, variant.VariantPointer);
							filter.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0u, variant.VariantPointer, IntPtr.Zero);
							return;
						}
				}
			}
		}
	}

	public virtual Image GetImage(int index)
	{
		return null;
	}

	public Logger.ILogContext Logger
	{
		get { return Host.Logger; }
	}

	public CppEngine2 LanguageService
	{
		get { return Host.Engine; }
	}

	/// <summary>
	/// The default length is that of the item's description.
	/// </summary>
	public virtual int GetTextLength(int index)
	{
		return GetItemDescription(index).Length;
	}

	public virtual bool? TryCommitItem(string text, int index, char ch)
	{
		return null;
	}

	public void Dispose()
	{
	}

	public virtual void ResetCompletion(IVsTextView view)
	{
	}

	/// <summary>
	/// Joins the view's command chain only to obtain the next target. Exec and QueryStatus forward
	/// to it, and Dispose unhooks once.
	/// </summary>
	class CommandFilter : IOleCommandTarget, IDisposable
	{
		IOleCommandTarget next;
		IVsTextView view;

		public CommandFilter(IVsTextView view)
		{
			this.view = view;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out next));
		}

		public int Exec(ref Guid commandGroup, uint commandId, uint options, IntPtr input, IntPtr output)
		{
			return next.Exec(ref commandGroup, commandId, options, input, output);
		}

		public int QueryStatus(ref Guid commandGroup, uint count, OLECMD[] commands, IntPtr text)
		{
			return next.QueryStatus(ref commandGroup, count, commands, text);
		}

		public void Dispose()
		{
			if (next != null)
			{
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.RemoveCommandFilter(this));
				next = null;
			}
		}
	}

	/// <summary>
	/// Items holds the ranked matches, and BestIndex is a position in Items, -1 when there is none.
	/// </summary>
	public struct CompletionResult
	{
		public CompletionRequest Filter;
		public List<RankedItem> Items;
		public int BestIndex;
		public bool IsUnique;
		public bool IsPartialMatch;
		public int MatchedMask;

		public struct CompletionRequest
		{
			public string Text;
			public bool FilterByName;
			public bool HideInaccessible;
			public bool PartitionNonInherited;
			public bool GroupByDepth;
			public int TypeMask;

			public CompletionRequest(string text, bool filterByName, bool hideInaccessible, bool partitionNonInherited, bool groupByDepth, int typeMask)
			{
				Text = text;
				FilterByName = filterByName;
				HideInaccessible = hideInaccessible;
				PartitionNonInherited = partitionNonInherited;
				GroupByDepth = groupByDepth;
				TypeMask = typeMask;
			}
		}
	}

	/// <summary>
	/// Lower values rank better, and Any and Unfiltered share 0.
	/// </summary>
	public enum MatchKind
	{
		Any = 0,
		Unfiltered = 0,
		Prefix = 1,
		PrefixInsensitive = 2,
		Substring = 3,
		SubstringInsensitive = 4,
		Initials = 5,
		Camel = 6,
		NoMatch = 7,
	}

	public struct RankedItem
	{
		public int ItemIndex;
		public MatchKind Match;
	}
}
