/*
 * Keeps an in-memory history of clipboard texts, each with the OLE data object captured next to
 * it, and offers them in a themed context menu. CaptureClipboard feeds entries_ through
 * int_addEntry, which keeps the most recent entry at the end and trims the oldest. ShowHistoryMenu
 * lists entries newest first with F-key shortcuts plus a search item. Either click path reaches
 * PasteEntry, which puts the entry back on the clipboard and invokes the paste callback stored in
 * HistoryMenu. Everything is gated by the TypingAssist settings on the host engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

internal class ClipboardHistory
{
    /// <summary>
    /// Source of the TypingAssist settings and the theme colors used by the menu.
    /// </summary>
    private CppEngine2 iHostEnvironment_;

    /// <summary>
    /// Data keeps the OLE data object captured with Text, so PasteEntry can restore it whole
    /// instead of only the plain text.
    /// </summary>
    public class ClipboardEntry
    {
        public string Text;
        public System.DateTime CopiedAt;
        /// <summary>
        /// Width of previews. ToString cuts to 77 characters plus "...", which also totals 80.
        /// </summary>
        private const int MaxLength = 80;
        public object Data;

        public override string ToString()
        {
            if (Text == null)
                return "(empty)";

            // A multi-line entry shows its first non-blank line plus a count of the remaining
            // lines. "a\n\nb\n" trims to three lines and shows "a +2 lines"; with two lines the
            // suffix is " +1 line".
            string text = Text.TrimEnd(new char[] { '\r', '\n' });
            string suffix = "";

            if (text.Contains("\n"))
            {
                string[] lines = text.Split(new char[] { '\n' });
                text = null;

                foreach (string str in lines)
                {
                    if (str.Trim(new char[] { '\r', ' ', '\t' }) != "")
                    {
                        text = str;
                        break;
                    }
                }

                // Every line was blank or whitespace.
                if (text == null)
                    return string.Format("({0} empty lines)", lines.Length);

                suffix = string.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
            }

            if (text.Length > MaxLength)
                text = text.Substring(0, 77) + "...";

            return text.Replace("\r", "") + suffix;
        }

        /// <summary>
        /// Return a short preview of the text around the first match of the filter, or null if there is no match
        /// </summary>
        /// <param name="text"></param>
        /// <param name="filter"></param>
        private string GetMatchPreview(string text, string filter)
        {
            // Returns a window of at most MaxLength characters around the first case-insensitive
            // match. For a 200-character text with a 10-character filter at index 100: half is 35,
            // right_add is 35, left_add is min(35, 100) = 35, and start 65 with length 80 gets
            // "..." on both ends.
            text = text.Replace("\r", "").Trim();
            int index = text.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase);

            if (index == -1)
                return null;

            // When the match ends inside the first MaxLength characters, the preview simply starts
            // at the beginning.
            if (index + filter.Length <= MaxLength)
            {
                if (text.Length <= MaxLength)
                    return text;

                return text.Substring(0, MaxLength) + "...";
            }

            // A filter at least as long as the window fills it from the match start. Since the
            // match ends past MaxLength, index + MaxLength stays within the text.
            if (filter.Length >= MaxLength)
                return text.Substring(index, MaxLength) + "...";

            int half = (MaxLength - filter.Length) / 2;

            int right_add = Math.Min(text.Length - (index + filter.Length), half);
            // The left side gets whatever room the right side left unused, so a match near the end
            // still shows a full window.
            int left_add = Math.Min(MaxLength - filter.Length - right_add, index);
            int start = index - left_add;
            int length = filter.Length + left_add + right_add;

            string preview = text.Substring(start, length);

            if (start != 0)
                preview = "..." + preview;

            if (start + length < text.Length)
                preview = preview + "...";

            return preview;
        }

        /// <summary>
        /// Match the entry against a filter and return a preview of the matching text
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        internal SearchMatch Search(string filter)
        {
            // An empty filter matches every entry, including one with null Text, using ToString as
            // the preview.
            if (string.IsNullOrEmpty(filter))
            {
                return new SearchMatch { Entry = this, Preview = ToString() };
            }

            if (Text == null)
                return null;
            if (!Text.Contains("\n"))
            {
                string preview = GetMatchPreview(Text, filter);
                if (preview != null)
                    return new SearchMatch { Preview = preview, Entry = this };
                return null;
            }
            string[] lines = Text.TrimEnd(new char[] { '\r', '\n' }).Split(new char[] { '\n' });
            // A multi-line entry is previewed by its first matching line, with the same line-count
            // suffix as ToString.
            foreach (string line in lines)
            {
                string s = GetMatchPreview(line, filter);
                if (s != null)
                {
                    string suffix = string.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
                    return new SearchMatch { Preview = s + suffix, Entry = this };
                }
            }
            return null;
        }

        /// <summary>
        /// Get a string representing the "age" of the entry
        /// </summary>
        public string AgeText
        {
            get
            {
                // Under a minute shows seconds. From 1 to 60 minutes shows minutes, and beyond 60
                // shows whole hours rounded down, so 119 minutes reads "1 hour ago".
                TimeSpan elapsed = DateTime.Now - CopiedAt;

                if (elapsed.TotalMinutes < 1)
                {
                    return string.Format("{0} seconds ago", (int)elapsed.TotalSeconds);
                }

                int minutes = (int)elapsed.TotalMinutes;

                if (minutes == 1)
                    return "1 minute ago";

                if (minutes > 60)
                {
                    int hours = minutes / 60;
                    if (hours == 1)
                        return "1 hour ago";
                    return hours + " hours ago";
                }

                return minutes + " minutes ago";
            }
        }

        public class SearchMatch
        {
            public string Preview;
            public ClipboardEntry Entry;
        }
    }

    /// <summary>
    /// Construct the main object
    /// </summary>
    /// <param name="iLanguageHostEnvironment"></param>
    public ClipboardHistory(CppEngine2 iLanguageHostEnvironment)
    {
        iHostEnvironment_ = iLanguageHostEnvironment;
    }

    /// <summary>
    /// OLE clipboard access returning the data object itself, so the full clipboard content can be
    /// stored and put back.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    static extern int OleGetClipboard(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
            out Object ppDataObj);

    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    static extern int OleSetClipboard(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
            Object ppDataObj);

    /// <summary>
    /// Ordered oldest first. int_addEntry and PasteEntry move reused entries to the end, and
    /// trimming removes from the front.
    /// </summary>
    List<ClipboardEntry> entries_ = new List<ClipboardEntry>();

    /// <summary>
    /// A non-empty t that differs from the value returned by ClipboardNative.c is recorded first.
    /// That value is then recorded with the OLE object, so it ends up as the newest entry.
    /// </summary>
    public void CaptureClipboard(string t)
    {
        if (!iHostEnvironment_.Settings.TypingAssist.TrackClipboardHistory)
            return;

        string c = ClipboardNative.c(IntPtr.Zero);
       
        if (t != c && !string.IsNullOrEmpty(t))
            int_addEntry(t, null);

        object obj;
        OleGetClipboard(out obj);
        int_addEntry(c, obj);
    }


    /// <summary>
    /// Entries are matched by exact text: a duplicate moves to the end with a fresh time instead of
    /// being added twice. An existing Data is kept when obj is null.
    /// </summary>
    private void int_addEntry(string str, object obj)
    {
        foreach (var e in entries_)
        {
            if (e.Text == str)
            {
                entries_.Remove(e);
                entries_.Add(e);
                e.CopiedAt = DateTime.Now;

                if (obj != null)
                    e.Data = obj;

                // Returning right after changing entries_ keeps the foreach enumerator from being
                // used on the modified list.
                return;
            }
        }

        entries_.Add(new ClipboardEntry { Text = str, CopiedAt = DateTime.Now, Data = obj });

        // Drops the oldest overflow: with a size of 20 and 21 entries, the single entry at index 0
        // is removed.
        if (entries_.Count > iHostEnvironment_.Settings.TypingAssist.ClipboardHistorySize)
        {
            entries_.RemoveRange(0, entries_.Count - iHostEnvironment_.Settings.TypingAssist.ClipboardHistorySize);
        }
    }

    /// <summary>
    /// Show the clipboard history menu at the given screen position
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="view"></param>
    /// <param name="onSelect"></param>
    public bool ShowHistoryMenu(int x, int y, IVsTextView view, System.Threading.ThreadStart onSelect)
    {
        if (!iHostEnvironment_.Settings.TypingAssist.TrackClipboardHistory)
            return false;

        // With fewer than two entries there is nothing besides the current one to choose.
        if (entries_.Count < 2)
            return false;

        var colors = iHostEnvironment_.GetDefaultFont();

        HistoryMenu menu = new HistoryMenu(view, onSelect);
        menu.BackColor = colors.ToolWindowBackground;
        menu.ForeColor = colors.ToolWindowText;

        menu.Renderer = new HistoryMenuRenderer(colors);

        // Walks from newest to oldest, capped at MaxClipboardHistoryLines items.
        for (int i = entries_.Count - 1, j = 0; i >= 0 && j < iHostEnvironment_.Settings.TypingAssist.MaxClipboardHistoryLines; i--, j++)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(entries_[i].ToString());
            item.Tag = entries_[i]; item.Click += new EventHandler(onMenuItemClick);

            // Items with j from 0 to 10 get F1 through F11. F12 is given to the search item.
            if (j <= 10)
                item.ShortcutKeys = (Keys)(((int)Keys.F1) + j);
            menu.Items.Add(item);
        }

        ToolStripMenuItem ts = new ToolStripMenuItem("(search...)");
        ts.Image = CppLanguageService.Properties.Resources.search16;
        ts.Click += new EventHandler(onSearchClick);
        ts.ShortcutKeys = Keys.F12;

        menu.Items.Add(ts);
        
        // Preselects item 1, the entry just below the newest one.
        menu.Opening += new System.ComponentModel.CancelEventHandler(onContextMenuOpen);
        menu.Show(x, y);

        return true;
    }

    private void onSearchClick(object sender, EventArgs e)
    {
        ToolStripMenuItem item = sender as ToolStripMenuItem;
        if (item == null)
            return;

        var menu = item.GetCurrentParent() as HistoryMenu;

        if(menu == null)
            return;

        // The dialog lists the whole history and is disposed once it returns. Nothing is pasted
        // unless it returns OK.
        using (ClipboardRingForm form = new ClipboardRingForm(entries_))
        {
            if (form.ShowDialog() != DialogResult.OK)
                return;

            PasteEntry(menu, form.SelectedEntry);
        }
    }

    private void onMenuItemClick(object sender, EventArgs e)
    {
        ToolStripMenuItem item = sender as ToolStripMenuItem;
        if (item == null)
            return;

        var menu = item.GetCurrentParent() as HistoryMenu;

        if(menu == null)
            return;

        ClipboardEntry entry = item.Tag as ClipboardEntry;
        if (entry == null)
            return;

        PasteEntry(menu, entry);
    }

    /// <summary>
    /// Restores the stored OLE object when there is one, falling back to ClipboardNative.b with the
    /// text when Data is null or OleSetClipboard fails. The entry then becomes the newest before
    /// the menu's paste callback runs.
    /// </summary>
    private void PasteEntry(HistoryMenu menu, ClipboardEntry entry)
    {
        if (entry == null)
            return;

        if (entry.Data == null || ErrorHandler.Failed(OleSetClipboard(entry.Data)))
            ClipboardNative.b(IntPtr.Zero, entry.Text);

        entries_.Remove(entry);
        entries_.Add(entry);

        entry.CopiedAt = DateTime.Now;

        menu.PasteAction.Invoke();
    }

    private void onContextMenuOpen(object sender, System.ComponentModel.CancelEventArgs e)
    {
        var cm = sender as ContextMenuStrip;
        if (cm != null && cm.Items.Count >= 2)
            cm.Items[1].Select();
    }

    /// <summary>
    /// Context menu that remembers the view and the paste action
    /// </summary>
    private class HistoryMenu : ContextMenuStrip
    {
        /// <summary>
        /// Carries the view and paste callback from ShowHistoryMenu to the click handlers, which
        /// recover the menu through GetCurrentParent.
        /// </summary>
        public readonly IVsTextView TargetView; public readonly System.Threading.ThreadStart PasteAction;
        public HistoryMenu(IVsTextView v, System.Threading.ThreadStart tt)
        {
            TargetView = v; PasteAction = tt;
        }
    }

    /// <summary>
    /// Tool strip renderer
    /// </summary>
    private class HistoryMenuRenderer : ToolStripProfessionalRenderer
    {
        private ThemeColors desc_;
        public HistoryMenuRenderer(ThemeColors descriptor)
        {
            desc_ = descriptor;
        }

        /// <summary>
        /// The selected item's background is filled with the theme's warning-underline color, and
        /// its text is drawn in the error-underline color.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                using (SolidBrush brush = new SolidBrush(desc_.WarningUnderlineColor))
                {
                    e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
                }
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
        }

        /// <summary>
        /// Left empty so no image margin is painted.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.Item.ForeColor = (e.Item.Selected ? desc_.ErrorUnderlineColor : desc_.ToolWindowText);
            base.OnRenderItemText(e);
        }
    }
}
