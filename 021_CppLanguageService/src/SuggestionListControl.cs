/*
 * A virtual list that keeps only an item count and, while painting, raises ItemDataRequested for
 * each visible row to get its icon index, text, bold flag and overlay image. ComputeSize has to
 * run before painting or selecting, because it sets the row height, count and image list that
 * every other member divides or draws by. The scroll bar's Value is the index of the first visible
 * row. Keyboard, mouse and wheel handlers move the selection or that value, repaint, and raise
 * SelectionChanged. A selection is either soft, drawn as an outline, or hard, drawn as a filled
 * highlight.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public class SuggestionListControl : System.Windows.Forms.UserControl {
	/// <summary>
	/// The handler fills the ref values for a row. They start as index -1, null text, not bold and
	/// no overlay, and a row left that way draws no icon.
	/// </summary>
	public delegate void ItemDataRequestHandler(int index, ref int imageIndex, ref string text, ref bool bold, ref Image extraImage);
	int suggestionCount = 0;
	int itemHeight;
	const int textLeftMargin = 2;
	ImageList imageList;
	const int textMargin = 4;
	NoFocusVScrollBar vScrollBar1;

	private System.ComponentModel.IContainer components;

	/// <summary>
	/// Scrolling is only a change to this value, and painting starts its rows here.
	/// </summary>
	int firstVisibleIndex => vScrollBar1.Value;
	public string EmptyMessage = "(all suggestions filtered out)";


	public System.Drawing.Color SelectedTextColor = SystemColors.HighlightText;
	public System.Drawing.Color SelectionColor = SystemColors.Highlight;

	public SuggestionListControl() {
		InitializeComponent();
		SetStyle(ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		SetStyle(ControlStyles.EnableNotifyMessage, true);
		// One vertically centred format is used both for the empty message and for every item's
		// text.
		emptyStringFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
		emptyStringFormat.LineAlignment = StringAlignment.Center;

		// Under per-monitor DPI the scroll bar is widened by the horizontal scale factor, for
		// example 17 px becomes 25 px at 1.5.
		if (CompletionWindowBase.IsPerMonitorAware())
			vScrollBar1.Width = (int)(vScrollBar1.Width * CompletionWindowBase.GetDeviceDpi().Width);
	}

	public Size ComputeSize(Size emptyTextSize, int items, int maxItems, ImageList list) {
		int imageAreaWidth;
		// When the list is empty the size passed in is replaced by the measured EmptyMessage, so
		// the control fits that message. A handle is created first because measuring needs a
		// Graphics made from the window.
		if (items == 0) {
			if (!IsHandleCreated)
				CreateHandle();

			using (var g = Graphics.FromHwnd(Handle))
				emptyTextSize = Size.Ceiling(g.MeasureString(EmptyMessage, Font, new Point(0, 0), emptyStringFormat));
		}

		// Example: text 13 px high and 16 px icons give rows of max(13,16)+4 = 20 px.
		itemHeight = Math.Max(emptyTextSize.Height, ImageSize.Height) + textMargin;
		suggestionCount = items;
		imageList = list;

		bool scrollBarVisible = items > maxItems;
		vScrollBar1.Visible = scrollBarVisible;
		if (scrollBarVisible)
			imageAreaWidth = vScrollBar1.Width;
		else
			imageAreaWidth = 0;

		RecalculateVScrollbarLargeChange();

		// At least one row is kept so the empty message has room. For 20 items and maxItems 8 the
		// height is 8*20 = 160.
		int validMax = Math.Min(items, maxItems);
		validMax = Math.Max(validMax, 1);

		// The width is text width + 2 + icon width + scroll bar width when it is shown. For
		// example 100+2+16+17 = 135.
		return new Size(emptyTextSize.Width + textLeftMargin, validMax * itemHeight) + new Size(0, 0) + new Size(ImageSize.Width + imageAreaWidth, 0);
	}

	/// <summary>
	/// Visibility is decided again here from the current Height, so it can override what
	/// ComputeSize chose. Example: Height 150 with 20 px rows gives 7 lines; 20 items then get
	/// Maximum 19 and LargeChange 7.
	/// </summary>
	void RecalculateVScrollbarLargeChange() {
		if (itemHeight == 0)
			return;
		int linesPerPage = Height / itemHeight;
		if (linesPerPage > 1 && suggestionCount > linesPerPage) {
			vScrollBar1.Visible = true;
			vScrollBar1.Maximum = suggestionCount - 1;
			vScrollBar1.LargeChange = linesPerPage;
		} else {
			vScrollBar1.Visible = false;
			vScrollBar1.Value = 0;
		}
	}

	public int ItemCount => suggestionCount;
	
	public event ItemDataRequestHandler ItemDataRequested;

	/// <summary>
	/// With no image list the default is 16x16; under per-monitor DPI the list's size is scaled,
	/// for example 16x16 at 1.5 becomes 24x24.
	/// </summary>
	Size ImageSize {
		get {
			if (imageList == null)
				return new Size(16, 16);
			else if (!CompletionWindowBase.IsPerMonitorAware())
				return imageList.ImageSize;
			else {
				SizeF dpi = CompletionWindowBase.GetDeviceDpi();
				return Size.Round(new SizeF(imageList.ImageSize.Width * dpi.Width, imageList.ImageSize.Height * dpi.Height));
			}
		}
	}

	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);

		// Nothing is drawn until ComputeSize has set a row height.
		if (itemHeight <= 0)
			return;

		if (suggestionCount == 0) {
			var rect = System.Drawing.Rectangle.FromLTRB(textLeftMargin, 0, Width, itemHeight);
			using (var brush = new SolidBrush(ForeColor))
				e.Graphics.DrawString(EmptyMessage, Font, brush, rect, emptyStringFormat);
			return;
		}

		Size dpiSize = ImageSize;
		bool perMonitorDpiAware = CompletionWindowBase.IsPerMonitorAware();

		using (var selectedColorBrush = new SolidBrush(SelectedTextColor))
			using (var normalColorBrush = new SolidBrush(ForeColor)) { 
				// The count rounds up so a partly visible last row is painted too. A height of 150
				// with 20 px rows gives 8 rows.
				int linesPerPage = (Height + itemHeight - 1) / itemHeight;
				for (int line = 0; line < linesPerPage; line++) {
					try {
						string text = null;
						int imageIndex = -1;
						bool bold = false;
						Image extraImage = null;

						// Rows past the last item, or every row when no handler is attached, keep
						// their defaults and get no icon.
						if (ItemDataRequested != null && firstVisibleIndex + line < suggestionCount) 
							ItemDataRequested(firstVisibleIndex + line, ref imageIndex, ref text, ref bold, ref extraImage);
					
						if (imageIndex >= 0 && imageIndex < imageList.Images.Count) {
							if (perMonitorDpiAware)
								e.Graphics.DrawImage(imageList.Images[imageIndex], new Rectangle(0, line * itemHeight, dpiSize.Width, dpiSize.Height));
							else
								imageList.Draw(e.Graphics, 0, line * itemHeight, imageIndex);
						
							// The overlay is drawn only together with an icon, and it is aligned
							// to the bottom of the icon cell.
							if (extraImage != null)
								e.Graphics.DrawImage(extraImage, new Point(0, line * itemHeight + dpiSize.Height - extraImage.Height));
						}

						// The text area stops before the scroll bar when the bar is shown.
						int rightMargin = Width - 1;
						if (vScrollBar1.Visible)
							rightMargin -= vScrollBar1.Width;

						Rectangle rect = System.Drawing.Rectangle.FromLTRB(dpiSize.Width + textLeftMargin, line * itemHeight, rightMargin, (line + 1) * itemHeight);
						Brush brush = normalColorBrush;

						// A soft selection draws only an outline and keeps the normal text colour;
						// a hard one fills the row and switches to the selected-text brush.
						if (firstVisibleIndex + line == selectedLine) {
							if (selectionIsSoft)
								using (var pen = new Pen(SelectionColor))
									e.Graphics.DrawRectangle(pen, rect);
							else {
								using (var highlightBrush = new SolidBrush(SelectionColor))
									e.Graphics.FillRectangle(highlightBrush, rect);
								brush = selectedColorBrush;
							}
						}

						e.Graphics.DrawString(text, bold ? BoldFont : Font, brush, rect, emptyStringFormat);
					} catch {
					}
				}
			}
	}
	
	StringFormat emptyStringFormat;
	Font boldFont;
	
	/// <summary>
	/// The bold font is created on first use and rebuilt after a Font change, because the setter
	/// clears it.
	/// </summary>
	public Font BoldFont {
		get {
			if (boldFont == null && Font != null)
				boldFont = new Font(Font, System.Drawing.FontStyle.Bold);
			return boldFont;
		}
	}
	
	public override Font Font {
		get {
			return base.Font;
		}
		set {
			base.Font = value;
			boldFont = null;
		}
	}

	public bool IsKeyboardSelection => selectionIsSoft;
	int selectedLine = -1;
	bool selectionIsSoft = false;

	/// <summary>
	/// An index past the end is clamped to the last item; with no items it becomes -1, which clears
	/// the selection without scrolling.
	/// </summary>
	public void SelectItem(int line, bool soft = false) {
		if (line >= suggestionCount)
			line = suggestionCount - 1;
		selectedLine = line;
		selectionIsSoft = soft;

		if (line == -1) {
			Invalidate();
			if (SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
			return;
		}

		int visibleLines = Height / itemHeight;

		if (selectedLine < firstVisibleIndex)
			vScrollBar1.Value = selectedLine;
		else if (selectedLine >= firstVisibleIndex + visibleLines) {
			// Scrolls just far enough to bring the row into view. Example: 20 items, 7 visible,
			// selecting row 15 from the top gives min(15, 13) = 13, so rows 13 to 19 are shown.
			int newFirstIndex = Math.Min(line, suggestionCount - visibleLines);
			if (newFirstIndex < 0)
				newFirstIndex = 0;
			vScrollBar1.Value = newFirstIndex;
		}
		Invalidate();
		if (SelectionChanged != null)
			SelectionChanged(this, EventArgs.Empty);
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		base.OnKeyDown(e);
		if (itemHeight == 0)
			return;

		int visibleLines = Height / itemHeight;

		switch (e.KeyCode) {
			case Keys.Down:
				// On the last visible row the list scrolls first, so the following SelectItem
				// finds the new row already in view. On the last item, SelectItem clamps the index
				// back.
				if (selectedLine >= firstVisibleIndex + visibleLines - 1 && selectedLine < suggestionCount - 1)
					vScrollBar1.Value++;
				SelectItem(selectedLine + 1);
				break;
			case Keys.Up:
				SelectItem(Math.Max(0, selectedLine - 1));
				break;
			case Keys.PageDown:
				// The first PageDown jumps to the bottom visible row. The next one moves a page
				// further and scrolls so that row becomes the bottom row again, using the
				// selectedLine that SelectItem has just set.
				if (selectedLine < firstVisibleIndex + visibleLines - 1)
					SelectItem(firstVisibleIndex + visibleLines - 1);
				else {
					SelectItem(selectedLine + visibleLines);
					vScrollBar1.Value = Math.Max(0, selectedLine - visibleLines + 1);
				}

				break;
			case Keys.PageUp:
				// Likewise, PageUp first goes to the top visible row and only then moves a whole
				// page up, never going below row 0.
				if (selectedLine > firstVisibleIndex)
					SelectItem(firstVisibleIndex);
				else {
					SelectItem(Math.Max(0, selectedLine - visibleLines));
				}
				break;
			case Keys.Home:
				SelectItem(0);
				break;
			case Keys.End:
				SelectItem(ItemCount - 1);
				break;
		}
	}

	/// <summary>
	/// A click selects the row under the pointer as a hard selection and does not scroll. Clicks
	/// below the last item are ignored.
	/// </summary>
	private void SuggestionListControl_MouseDown(object sender, MouseEventArgs e) {
		if (itemHeight == 0)
			return;
		int line = firstVisibleIndex + e.Y / itemHeight;
		if (line < 0 || line >= suggestionCount)
			return;
		selectedLine = line;
		selectionIsSoft = false;

		Invalidate();

		if (SelectionChanged != null)
			SelectionChanged(this, EventArgs.Empty);
	}

	protected override void OnSizeChanged(EventArgs e) {
		base.OnSizeChanged(e);
		RecalculateVScrollbarLargeChange();
		Invalidate();
	}

	private void vScrollBar1_Scroll(object sender, ScrollEventArgs e) {
		Invalidate();
	}

	protected override void OnMouseWheel(MouseEventArgs e) {
		base.OnMouseWheel(e);
		// Each wheel notch of 120 moves 3 rows. The upper limit uses the rounded-up row count, so
		// the last item can sit in the partly visible bottom row.
		int newValue = firstVisibleIndex - e.Delta / 40;
		int visibleLines = (Height + itemHeight - 1) / itemHeight;
		int maximumAllowedValue = Math.Max(0, ItemCount - visibleLines + 1);

		if (newValue < 0)
			newValue = 0;
		else if (newValue >= maximumAllowedValue)
			newValue = maximumAllowedValue;
		vScrollBar1.Value = newValue;
		Invalidate();
	}

	public int SelectedIndex => selectedLine;

	public event EventHandler SelectionChanged;

	/// <summary>
	/// Returns the selected row's pixel offset from the top. Example: selected row 5, first visible
	/// row 2, 20 px rows give 60. It returns 0 when nothing is selected or the row is scrolled
	/// above the view.
	/// </summary>
	public int GetSelectedOffset() {
		if (selectedLine == -1 || selectedLine < firstVisibleIndex)
			return 0;
		return (selectedLine - firstVisibleIndex) * itemHeight;
	}

	public IntPtr ScrollBarHandle => vScrollBar1.Handle;

	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
		this.vScrollBar1 = new NoFocusVScrollBar();
		this.SuspendLayout();
		// 
		// vScrollBar1
		// 
		this.vScrollBar1.Dock = System.Windows.Forms.DockStyle.Right;
		this.vScrollBar1.Location = new System.Drawing.Point(133, 0);
		this.vScrollBar1.Name = "vScrollBar1";
		this.vScrollBar1.Size = new System.Drawing.Size(17, 150);
		this.vScrollBar1.TabIndex = 0;
		this.vScrollBar1.Scroll += new System.Windows.Forms.ScrollEventHandler(this.vScrollBar1_Scroll);
		// 
		// SuggestionListControl
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.vScrollBar1);
		this.Name = "SuggestionListControl";
		this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SuggestionListControl_MouseDown);
		this.ResumeLayout(false);

	}
	#endregion
}
