/*
 * Shows a borderless hint window near a screen point, made of a block of text and an optional row
 * with a label and a clickable link. ShowHint stores the strings and the click handler, then calls
 * PositionAndShow. PositionAndShow measures the strings, builds the layout rectangles, sizes the
 * window and keeps it on screen. OnPaint and the mouse handlers draw and hit-test against those
 * same rectangles. The window is made not to activate on show or on click, and HideHint destroys
 * its handle until the next ShowHint.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// textRect, linkTextRect and linkTextClickRect are set only by PositionAndShow and are read by
/// OnPaint, OnMouseMove and OnMouseClick. The field done is true while the window is on screen.
/// </summary>
internal class DescriptionPopup : Form {

    string text;
    string linkText;
    string url;
    Rectangle textRect;
    Rectangle linkTextRect;
    Rectangle linkTextClickRect;
    bool done;
    EventHandler clickEvent;

    public Color BorderColor;
    public Color LinkColor;

    private System.ComponentModel.IContainer components = null;

    public DescriptionPopup() {
        InitializeComponent();
        // Takes the default link colour from a new LinkLabel, so the URL looks like a standard
        // link unless a caller changes it.
        LinkColor = new LinkLabel().LinkColor;
    }    

    Font boldUnderlinedFont()
    {
        return new Font(Font, FontStyle.Bold | FontStyle.Underline);
    }
    protected override bool ShowWithoutActivation {
        get {
            return true;
        }
    }

    public void ShowHint(Point location, int maxDesiredWidth, string text, string linkText, string url, EventHandler openUrlHandler)
    {
        this.text = text;
        this.linkText = linkText;
        this.url = url;
        this.clickEvent = openUrlHandler;

        PositionAndShow(maxDesiredWidth, location.X, location.Y, true);
    }

    int ConstrainToScreen(int tooltipRight, int tooltipWidth, 
                                 int mouseLeft, Screen screen)
    {
        // Moves the window so it ends at mouseLeft, but only if it would overflow the right edge
        // and there is room on the left. Example: tooltipRight 1500, width 500, working area
        // 0–1920, mouseLeft 1400 gives 1500 + 500 > 1920 and 1400 > 500, so the result is 900.
        if(tooltipRight + tooltipWidth > screen.WorkingArea.Right) 
            if(mouseLeft > screen.WorkingArea.Left)
                if(mouseLeft - screen.WorkingArea.Left > tooltipWidth)
                    tooltipRight = mouseLeft - tooltipWidth;
        return tooltipRight;
    }

    public void HideHint()
    {
        // Does nothing unless the window is shown. Clearing done makes later calls to
        // PositionAndShow with initial false return early until ShowHint runs again.
        if (done)
        {
            base.Hide();
            DestroyHandle();
            done = false;
        }
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        base.OnPaint(pe);

        Color borderColor = this.BorderColor;
        // Without a set BorderColor, the border is the average of ForeColor and BackColor. Black
        // on white gives (127,127,127).
        if (borderColor == Color.Empty)
            borderColor = Color.FromArgb((ForeColor.R + BackColor.R) / 2, (ForeColor.G + BackColor.G) / 2, (ForeColor.B + BackColor.B) / 2);

        using (SolidBrush foreBrush = new SolidBrush(ForeColor))
        using (SolidBrush linkBrush = new SolidBrush(this.LinkColor))
        using (Font underlinedFont = boldUnderlinedFont())
        using (Pen cuteColoredPen = new Pen(borderColor))
        {
            {
                pe.Graphics.DrawRectangle(cuteColoredPen, 0, 0, Width - 1, Height - 1);

                if (text != null)
                    pe.Graphics.DrawString(text, Font, foreBrush, textRect, StringFormat.GenericTypographic);
                // The label uses the normal text brush. The url is drawn in LinkColor with the
                // bold underlined font, inside the rectangle that clicks are tested against.
                if (linkText != null && !String.IsNullOrEmpty(url))
                {
                    pe.Graphics.DrawString(linkText, Font, foreBrush, linkTextRect, StringFormat.GenericTypographic);
                    pe.Graphics.DrawString(url, underlinedFont, linkBrush, linkTextClickRect, StringFormat.GenericTypographic);
                }
            }
        }
    }
    

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Uses the same condition as OnPaint, so the hand cursor appears only over a link that is
        // actually drawn.
        if (linkText != null && !String.IsNullOrEmpty(url) && linkTextClickRect.Contains(e.Location))
            Cursor = Cursors.Hand;
        else
            Cursor = Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (linkText != null && !String.IsNullOrEmpty(url) && linkTextClickRect.Contains(e.Location) && clickEvent != null)
            clickEvent(this, e);
    }

    protected override void WndProc(ref Message m)
    {
        // Answering this message with "no activate" means a click on the window does not take
        // focus from the window that had it.
        if (m.Msg == 0x0021) //WM_MOUSEACTIVATE
            m.Result = (IntPtr)0x03; //MA_NOACTIVATE
        else
            base.WndProc(ref m);
    }

    internal void PositionAndShow(int maxDesiredWidth, int mouseX, int mouseY, bool initial)
    {
        // Repositioning is ignored while hidden, unless the call comes from ShowHint.
        if (!this.done && !initial)
            return;

        // Graphics.FromHwnd below needs a window handle, so one is created here first.
        if (!IsHandleCreated)
            CreateHandle();

        // With Padding 3 and a 1-pixel border, rightMargin is 6 + 2 = 8. For a working area right
        // edge of 1920 and mouseX 1500, rightToMouse is 1920 − 1500 − 8 = 412.
        int rightMargin = Padding.Horizontal + 2 * SystemInformation.BorderSize.Width;
        int leftToMouse = int.MaxValue, rightToMouse = int.MaxValue;
        Point mouseLocation = new Point(mouseX, mouseY);
        Screen screen = null;

        // If the screen lookup fails, both limits stay at int.MaxValue, so the text is never
        // wrapped and the window is not clamped to a screen.
        try { screen = Screen.FromPoint(mouseLocation); }
        catch { }

        if (screen != null)
        {
            leftToMouse = Math.Max(0, maxDesiredWidth - screen.WorkingArea.Left - rightMargin);
            rightToMouse = Math.Max(0, screen.WorkingArea.Right - mouseX - rightMargin);
        }

        Size sz;
        using (Graphics graphics = Graphics.FromHwnd(Handle))
        {
            SizeF titleSize = string.IsNullOrEmpty(text) ? new SizeF() : graphics.MeasureString(text, Font, new Point(), StringFormat.GenericTypographic);
            Size titleSizeI = Size.Ceiling(titleSize);
            // The text is first measured on one line. If it is wider than the larger limit, it is
            // measured again, wrapped to that width, with a height of up to 4096.
            if (titleSizeI.Width > (Math.Max(leftToMouse, rightToMouse)) && text != null)
            {
                titleSizeI = Size.Ceiling(graphics.MeasureString(text, Font, new SizeF(Math.Max(leftToMouse, rightToMouse), 4096), StringFormat.GenericTypographic));
            }

            textRect = new Rectangle(Padding.Left, Padding.Top, titleSizeI.Width, titleSizeI.Height);
            sz = textRect.Size;

            if (linkText != null && !String.IsNullOrEmpty(url))
            {
                SizeF linkTextSize = string.IsNullOrEmpty(linkText) ? new SizeF() : graphics.MeasureString(linkText, Font, new Point(), StringFormat.GenericTypographic);
                Size linkTextSizeI = Size.Ceiling(linkTextSize);

                SizeF URLSize;
                using (Font boldUnderlinedFont = this.boldUnderlinedFont())
                    URLSize = string.IsNullOrEmpty(url) ? new SizeF() : graphics.MeasureString(url, boldUnderlinedFont, new Point(), StringFormat.GenericTypographic);
                Size URLSizeI = Size.Ceiling(URLSize);
                
                // The link row sits 1 pixel below the text. The url starts 1 pixel to the right of
                // the label.
                linkTextRect = new Rectangle(Padding.Left, textRect.Bottom + 1, linkTextSizeI.Width, linkTextSizeI.Height);
                linkTextClickRect = new Rectangle(linkTextRect.Right + 1, textRect.Bottom + 1, URLSizeI.Width, URLSizeI.Height);

                sz.Width = Math.Max(sz.Width, linkTextClickRect.Right);
                sz.Height = Math.Max(linkTextRect.Bottom, linkTextClickRect.Bottom);
            }
        }

        sz.Width += rightMargin;
        sz.Height += Padding.Vertical + 2 * SystemInformation.BorderSize.Height;

        if (screen != null)
        {
            int bottomToMouse = mouseLocation.Y + sz.Height;
            // If the window would reach the bottom of the working area, it is moved up so that its
            // bottom edge lines up with that bottom.
            if (bottomToMouse >= screen.WorkingArea.Bottom)
                mouseLocation.Y = screen.WorkingArea.Bottom - sz.Height;

            mouseLocation.X = ConstrainToScreen(mouseLocation.X, sz.Width, maxDesiredWidth, screen);
        }

        // On the first show, size and location are set before Show so the window appears in place.
        // The assignments and Invalidate below then repaint it with the new rectangles.
        if(!done)
        {
            Size = sz;
            Location = mouseLocation;
            base.Show();
            done = true;
        }

        Size = sz;
        Location = mouseLocation;
        Invalidate();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Adds one extended window style bit to the parameters used when the handle is
            // created.
            cp.ExStyle |= 0x80;
            return cp;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // SmartHintForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(130, 72);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.Name = "SmartHintForm";
        this.Padding = new System.Windows.Forms.Padding(3);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        this.Text = "SmartHintForm";
        this.ResumeLayout(false);
    }
}
