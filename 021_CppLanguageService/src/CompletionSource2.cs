using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A custom completion set that just shows a list of completions
/// </summary>
internal class CompletionSource2 : CompletionListBase
{
    /// <summary>
    /// The items shown in the list
    /// </summary>
    protected List<object> items;

    /// <summary>
    /// The Glyph (icon) shown in the completion list box
    /// </summary>
    ImageList2 glyph;

    /// <summary>
    /// Create a completion set given options, starting pos and the icon
    /// </summary>
    /// <param name="context"></param>
    /// <param name="id"></param>
    /// <param name="startPos"></param>
    /// <param name="words"></param>
    /// <param name="g"></param>
    public CompletionSource2(ParseContext context, int id, int startPos, List<object> words, ImageList2 g)
        : base(context, id, startPos)
    {
        // The list is held by reference, so changes the caller makes to it later show in the
        // completion list.
        items = words;
        glyph = g;
    }

    /// <summary>
    /// The number of items in the set
    /// </summary>
    public override int ItemCount
    {
        get { return items.Count; }
    }

    /// <summary>
    /// Return the item at specified index
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public override string GetItemSortKey(int s)
    {
        return items[s].ToString();
    }

    /// <summary>
    /// Return the description of the item at specified index (just returns the text)
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public override string GetItemDescription(int s)
    {
        return items[s].ToString();
    }

    /// <summary>
    /// Return the glyph of the item at the specified index (just returns our common Glyph)
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public override int GetItemImageIndex(int s)
    {
        return (int)glyph;
    }

    /// <summary>
    /// The flags below are fixed: every item is shown, none is excluded, and the first item is
    /// selected by default.
    /// </summary>
    public override bool IsHidden { get { return true; } }

    public override bool IsInherited(int i)
    {
        return true;
    }

    public override bool IsExcluded(int i)
    {
        return false;
    }

    public override int DefaultIndex { get { return 0; } }

    protected override int GetFlagBit(int i)
    {
        return 0;
    }

    /// <summary>
    /// No per-item entry text is supplied; the list is committed through ShouldCommitOnChar
    /// instead.
    /// </summary>
    public override string GetCompletionEntry(int i, bool ol, out string FilterText, out string alt_text, out EventHandler tooltipEvent)
    {
        FilterText = null;
        alt_text = null;
        tooltipEvent = null;
        return null;
    }

    protected override bool ShouldShowAll { get { return false; } }

    /// <summary>
    /// Whether we should commit the completion list at a given char
    /// </summary>
    /// <param name="v"></param>
    /// <param name="i"></param>
    /// <param name="ch"></param>
    /// <returns></returns>
    public override bool? TryCommitItem(string v, int i, char ch)
    {
        // Space commits the current selection; returning null for every other char leaves the
        // decision to the base class.
        if (ch == ' ')
            return true;
        return null;
    }

    public event CommitHandler SortOrder;

    /// <summary>
    /// Insert the item at the given index into the editor, unless a handler dismisses it
    /// </summary>
    /// <param name="view"></param>
    /// <param name="CurrentWord"></param>
    /// <param name="index"></param>
    /// <param name="count"></param>
    /// <param name="ch"></param>
    /// <param name="alt_text"></param>
    public override bool ShouldCommitOnChar(IVsTextView view, string CurrentWord, int index, int count, char ch, out string alt_text)
    {
        // Tab always commits one item, even when the caller passes a zero count.
        if (ch == '\t')
            count = 1;

        alt_text = null;

        // An index outside the list or a zero count commits nothing, and the char is then handled
        // as normal typing.
        if (index < 0 || index >= items.Count || count == 0)
            return false;

        bool dismiss = false;

        bool forwardChar = false;

        // A subscriber may set dismiss to cancel the insertion and forwardChar to let the typed
        // char through to the editor.
        if (SortOrder != null)
            SortOrder(this, view, CurrentWord, items[index], ch, ref dismiss, ref forwardChar);

        if (dismiss)
        {
            if (forwardChar)
                ExecuteCharacter(view, ch);
        }
        else
        {
            this.InsertCompletion(view, items[index].ToString(), false, false);
            alt_text = items[index].ToString();
        }

        // True is returned whether or not the item was inserted, because the commit char has been
        // consumed either way.
        return true;
    }

    /// <summary>
    /// Add the currently selected item in the completion set to the editor
    /// </summary>
    /// <param name="view"></param>
    internal void CommitWithTab(IVsTextView view)
    {
        // Routing a tab through the normal char path sends it into ShouldCommitOnChar with a count
        // of 1.
        ExecuteCharacter(view, '\t');
    }

    public delegate void CommitHandler(CompletionSource2 sender, IVsTextView iView, string currWord, object new_option, char acceptingChar, ref bool dismiss, ref bool forwardChar);
}
