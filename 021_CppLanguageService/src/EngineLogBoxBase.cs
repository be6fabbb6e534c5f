using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Owner-drawn, line-based text view that the log boxes and the code editor derive from. The
/// derived class supplies the lines (GetLineCount, GetLineText) and may colour parts of a line
/// with markers (GetLineMarkers). The view scrolls vertically and horizontally, can show line
/// numbers, highlight the current and the hot-tracked line, alternate row colours and underline
/// URLs; it keeps the last line in view as lines are added unless SuppressAutoScroll is set.
/// </summary>
public abstract class EngineLogBoxBase : UserControl, ILogBoxSettings, ILogBoxBehavior
{
	/// <summary>
	/// Colours characters Start (inclusive) to End (exclusive) of one line; End may be
	/// int.MaxValue for "to the end". A null brush keeps the default.
	/// </summary>
	public class TextMarker
	{
		public Brush ForeColor;
		public Brush Background;
		public int Start;
		public int End;
	}

	public enum ScrollAlignment
	{
		Top,
		Center,
		Bottom,
	}

	/// <summary>What moved the caret or selection.</summary>
	public enum TextPointerArgs
	{
		Code,
		Keyboard,
		Mouse,
	}

	static readonly StringFormat TextFormat = CreateTextFormat();
	static readonly Graphics MeasureGraphics = Graphics.FromImage(new Bitmap(1, 1));

	static StringFormat CreateTextFormat()
	{
		StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
		format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
		return format;
	}

	/// <summary>Width of text as the view draws it, spaces included.</summary>
	protected int MeasureText(Graphics g, string text, Font font)
	{
		if (text.Length == 0)
			return 0;
		if (g != null)
			return (int)Math.Ceiling(g.MeasureString(text, font, PointF.Empty, TextFormat).Width);
		lock (MeasureGraphics)
			return (int)Math.Ceiling(MeasureGraphics.MeasureString(text, font, PointF.Empty, TextFormat).Width);
	}

	static readonly Regex UrlPattern = new Regex(@"\b(https?|ftp|file)://[^\s""'<>]+", RegexOptions.IgnoreCase);

	ControlLayout m_Layout = new ControlLayout();
	bool m_BorderVisible = true;
	int m_LineSpacing;
	int m_TabWidth = 4;
	bool m_ShowLineNumbers;
	bool m_PauseUpdates;
	int m_CurrentLine = -1;
	int m_HotLine = -1;
	int m_LastLineCount;
	Rectangle m_ContentBounds;
	int m_MeasuredLines;
	int m_MaxLineWidth;

	public bool DetectUrls { get; set; }
	public bool DrawFocusRectangle { get; set; }
	public bool FullRowHighlight { get; set; }
	public bool HighlightCurrentLine { get; set; }
	public bool HotTracking { get; set; }
	public bool ShowColors { get; set; } = true;
	public bool SuppressAutoScroll { get; set; }
	public bool TrackSelection { get; set; } = true;
	public bool UseAlternateColors { get; set; }
	public bool WordWrap { get; set; }
	public bool IncludeTimestamp { get; set; } = true;
	public bool IncludeComponent { get; set; } = true;
	public bool IncludeSeverity { get; set; } = true;
	public bool AutoClear { get; set; }
	/// <summary>A read-only view shows and copies its text but takes no typing.</summary>
	public bool ReadOnlyMode { get; set; }

	protected EngineLogBoxBase()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
		BackColor = SystemColors.Window;
		BorderStyle = BorderStyle.FixedSingle;
	}

	protected abstract int GetLineCount();

	protected abstract string GetLineText(int line);

	protected void SetReadOnlyMode(bool value)
	{
		ReadOnlyMode = value;
	}

	/// <summary>Markers of one line; null draws it in the default colours.</summary>
	protected virtual TextMarker[] GetLineMarkers(int line)
	{
		return null;
	}

	bool ILogBoxSettings.ShowTimestamps
	{
		get { return IncludeTimestamp; }
		set { IncludeTimestamp = value; }
	}

	bool ILogBoxSettings.ShowSourceNames
	{
		get { return IncludeComponent; }
		set { IncludeComponent = value; }
	}

	public bool BorderVisible
	{
		get { return m_BorderVisible; }
		set
		{
			m_BorderVisible = value;
			BorderStyle = value ? BorderStyle.FixedSingle : BorderStyle.None;
		}
	}

	/// <summary>Padding of the text inside the client area: Left/Top are the left and top margins, Width/Height the right and bottom ones.</summary>
	public Rectangle ContentBounds
	{
		get { return m_ContentBounds; }
		set { m_ContentBounds = value; UpdateScrollSize(); }
	}

	public int LineSpacing
	{
		get { return m_LineSpacing; }
		set { m_LineSpacing = value; UpdateScrollSize(); }
	}

	public int TabWidth
	{
		get { return m_TabWidth; }
		set { m_TabWidth = Math.Max(1, value); InvalidateLineWidths(); UpdateScrollSize(); }
	}

	public bool ShowLineNumbers
	{
		get { return m_ShowLineNumbers; }
		set { m_ShowLineNumbers = value; UpdateScrollSize(); }
	}

	public ControlLayout LogLayout
	{
		get { return m_Layout; }
		set { m_Layout = value ?? new ControlLayout(); UpdateScrollSize(); }
	}

	/// <summary>While set, added lines are not drawn; clearing it draws them all at once.</summary>
	public bool PauseUpdates
	{
		get { return m_PauseUpdates; }
		set
		{
			m_PauseUpdates = value;
			if (!value)
				OnLinesChanged();
		}
	}

	public int CurrentLine
	{
		get { return m_CurrentLine; }
		set { m_CurrentLine = value; Invalidate(); }
	}

	protected int LineHeight
	{
		get { return Font.Height + m_LineSpacing; }
	}

	protected int GutterWidth
	{
		get { return m_Layout.RowHeaderWidth; }
	}

	/// <summary>Number of whole lines the client area shows.</summary>
	protected int VisibleLineCount
	{
		get { return Math.Max(1, (ClientSize.Height - m_ContentBounds.Top - m_ContentBounds.Height) / LineHeight); }
	}

	protected int FirstVisibleLine
	{
		get { return Math.Max(0, -AutoScrollPosition.Y / LineHeight); }
	}

	/// <summary>Sizes the line-number column to the widest number, or to nothing when numbers are off.</summary>
	protected void AutoResizeRowHeadersWidth()
	{
		int width = 0;
		if (m_ShowLineNumbers)
		{
			string widest = new string('9', Math.Max(2, GetLineCount().ToString().Length));
			width = TextRenderer.MeasureText(widest, Font).Width + 4;
		}
		m_Layout.RowHeaderWidth = width;
		UpdateScrollSize();
	}

	/// <summary>Expands tabs to TabWidth columns, as the line is drawn.</summary>
	protected string ExpandTabs(string text)
	{
		if (text.IndexOf('\t') < 0)
			return text;
		StringBuilder sb = new StringBuilder();
		foreach (char c in text)
		{
			if (c == '\t')
				sb.Append(' ', m_TabWidth - sb.Length % m_TabWidth);
			else
				sb.Append(c);
		}
		return sb.ToString();
	}

	/// <summary>Called by the derived class when lines were added, removed or changed.</summary>
	protected void OnLinesChanged()
	{
		if (m_PauseUpdates)
			return;
		int count = GetLineCount();
		bool grew = count > m_LastLineCount;
		m_LastLineCount = count;
		if (m_ShowLineNumbers)
			AutoResizeRowHeadersWidth();
		else
			UpdateScrollSize();
		if (grew && !SuppressAutoScroll)
			ScrollToLine(count - 1, ScrollAlignment.Bottom);
		Invalidate();
	}

	/// <summary>Drops every line (through OnClear) and the current line.</summary>
	protected void ClearContents()
	{
		m_CurrentLine = -1;
		m_HotLine = -1;
		OnClear();
		OnLinesChanged();
	}

	protected virtual void OnClear()
	{
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		if (AutoClear)
			ClearContents();
	}

	/// <summary>Makes the next UpdateScrollSize measure every line again (after lines were edited).</summary>
	protected void InvalidateLineWidths()
	{
		m_MeasuredLines = 0;
		m_MaxLineWidth = 0;
	}

	protected void UpdateScrollSize()
	{
		if (!AutoScroll)
		{
			Invalidate();
			return;
		}
		int count = GetLineCount();
		// Lines are measured once as they are added; fewer lines than measured means the text was
		// replaced, and everything is measured again.
		if (count < m_MeasuredLines)
			InvalidateLineWidths();
		for (; m_MeasuredLines < count; m_MeasuredLines++)
			m_MaxLineWidth = Math.Max(m_MaxLineWidth, MeasureText(null, ExpandTabs(GetLineText(m_MeasuredLines) ?? ""), Font));
		AutoScrollMinSize = new Size(WordWrap ? 0 : m_MaxLineWidth + GutterWidth + m_ContentBounds.Left + m_ContentBounds.Width + 4,
			count * LineHeight + m_ContentBounds.Top + m_ContentBounds.Height);
		Invalidate();
	}

	public void ScrollToLine(int line, ScrollAlignment alignment)
	{
		if (!AutoScroll || line < 0)
			return;
		int y = line * LineHeight;
		int visibleHeight = VisibleLineCount * LineHeight;
		if (alignment == ScrollAlignment.Center)
			y -= (visibleHeight - LineHeight) / 2;
		else if (alignment == ScrollAlignment.Bottom)
			y -= visibleHeight - LineHeight;
		AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, y));
		Invalidate();
	}

	public int LineFromPoint(Point client)
	{
		int line = (client.Y - m_ContentBounds.Top - AutoScrollPosition.Y) / LineHeight;
		return line >= 0 && line < GetLineCount() ? line : -1;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		Focus();
		if (TrackSelection)
			CurrentLine = LineFromPoint(e.Location);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (HotTracking)
		{
			int line = LineFromPoint(e.Location);
			if (line != m_HotLine)
			{
				m_HotLine = line;
				Invalidate();
			}
		}
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		base.OnMouseLeave(e);
		if (m_HotLine != -1)
		{
			m_HotLine = -1;
			Invalidate();
		}
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		InvalidateLineWidths();
		if (m_ShowLineNumbers)
			AutoResizeRowHeadersWidth();
		else
			UpdateScrollSize();
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		Invalidate();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		Graphics g = e.Graphics;
		int count = GetLineCount();
		int lineHeight = LineHeight;
		int gutter = GutterWidth;
		Point scroll = AutoScrollPosition;
		int textLeft = m_ContentBounds.Left + gutter + scroll.X;
		int first = FirstVisibleLine;
		int last = Math.Min(count - 1, first + VisibleLineCount + 1);

		using (Brush foreBrush = new SolidBrush(ForeColor))
		using (Brush altBrush = new SolidBrush(Color.FromArgb(BackColor.A, Math.Max(0, BackColor.R - 10), Math.Max(0, BackColor.G - 10), Math.Max(0, BackColor.B - 6))))
		using (Brush hotBrush = new SolidBrush(SystemColors.GradientInactiveCaption))
		using (Brush currentBrush = new SolidBrush(Focused ? SystemColors.Highlight : SystemColors.ControlLight))
		using (Brush currentTextBrush = new SolidBrush(Focused ? SystemColors.HighlightText : ForeColor))
		using (Font urlFont = new Font(Font, FontStyle.Underline))
		{
			for (int line = first; line <= last; line++)
			{
				int y = m_ContentBounds.Top + scroll.Y + line * lineHeight;
				Rectangle row = new Rectangle(0, y, ClientSize.Width, lineHeight);
				string text = ExpandTabs(GetLineText(line) ?? "");
				Brush lineFore = foreBrush;

				if (UseAlternateColors && (line % 2) == 1)
					g.FillRectangle(altBrush, row);
				if (HotTracking && line == m_HotLine)
					g.FillRectangle(hotBrush, row);
				if (HighlightCurrentLine && line == m_CurrentLine)
				{
					g.FillRectangle(currentBrush, row);
					lineFore = currentTextBrush;
				}

				if (gutter > 0)
					TextRenderer.DrawText(g, (line + 1).ToString(), Font, new Rectangle(0, y, gutter - 4, lineHeight), SystemColors.GrayText, TextFormatFlags.Right | TextFormatFlags.NoPadding);

				TextMarker[] markers = ShowColors ? GetLineMarkers(line) : null;
				DrawLine(g, text, textLeft, y, lineHeight, lineFore, markers, urlFont);

				if (DrawFocusRectangle && Focused && line == m_CurrentLine)
					ControlPaint.DrawFocusRectangle(g, row);
			}
		}
	}

	/// <summary>
	/// Draws the text in runs: a run ends wherever a marker starts or ends, so each run has one
	/// foreground and one background. The last marker covering a character wins.
	/// </summary>
	void DrawLine(Graphics g, string text, float x, int y, int lineHeight, Brush defaultFore, TextMarker[] markers, Font urlFont)
	{
		int length = text.Length;
		Brush[] fore = new Brush[length];
		Brush[] back = new Brush[length];
		bool[] url = new bool[length];
		if (markers != null)
		{
			foreach (TextMarker marker in markers)
			{
				if (marker == null)
					continue;
				int end = Math.Min(length, marker.End);
				for (int i = Math.Max(0, marker.Start); i < end; i++)
				{
					if (marker.ForeColor != null)
						fore[i] = marker.ForeColor;
					if (marker.Background != null)
						back[i] = marker.Background;
				}
				// A full-row marker also paints the row past the end of the text.
				if (FullRowHighlight && marker.Background != null && marker.End == int.MaxValue)
				{
					int textWidth = MeasureText(g, text, Font);
					g.FillRectangle(marker.Background, x + textWidth, y, Math.Max(0, ClientSize.Width - x - textWidth), lineHeight);
				}
			}
		}
		if (DetectUrls)
		{
			foreach (Match m in UrlPattern.Matches(text))
				for (int i = m.Index; i < m.Index + m.Length; i++)
					url[i] = true;
		}

		int start = 0;
		while (start < length)
		{
			int end = start + 1;
			while (end < length && fore[end] == fore[start] && back[end] == back[start] && url[end] == url[start])
				end++;
			string run = text.Substring(start, end - start);
			Font font = url[start] ? urlFont : Font;
			float width = g.MeasureString(run, font, PointF.Empty, TextFormat).Width;
			if (back[start] != null)
				g.FillRectangle(back[start], x, y, width, lineHeight);
			g.DrawString(run, font, fore[start] ?? (url[start] ? Brushes.Blue : defaultFore), x, y, TextFormat);
			x += width;
			start = end;
		}
	}
}
