/*
 * Search text box showing a "Search" cue that raises Search on every text change and selects its
 * whole text when it gets focus, so typing replaces the previous query.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace BSPEngine
{
  public partial class InstantSearchBox : CueTextBox
  {
    public InstantSearchBox()
    {
      InitializeComponent();

      GotFocus += new EventHandler(InstantSearchBox_GotFocus);
    }

    [Browsable(false), DefaultValue(""), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Description("The text to search for.")]
    public string SearchText { get { return Text; } set { Text = value; } }

    public event EventHandler Search;

    /// <summary>
    /// Raises Search with null event arguments.
    /// </summary>
    protected void OnSearch()
    {
      EventHandler handler = Search;
      if (handler != null)
        handler(this, null);
    }

    private void InstantSearchBox_TextChanged(object sender, EventArgs e)
    {
      OnSearch();
    }

    /// <summary>
    /// Focus from the keyboard selects all at once; focus from a mouse click is handled in MouseUp
    /// instead.
    /// </summary>
    private void InstantSearchBox_GotFocus(object sender, EventArgs e)
    {
      if (MouseButtons == MouseButtons.None)
      {
        SelectAll();
        _Focused = true;
      }
    }

    private void InstantSearchBox_Leave(object sender, EventArgs e)
    {
      _Focused = false;
    }

    /// <summary>
    /// On the first click after focusing, selects all unless the click dragged out a selection;
    /// _Focused, cleared on Leave, keeps later clicks from doing this again.
    /// </summary>
    private void InstantSearchBox_MouseUp(object sender, MouseEventArgs e)
    {
      if (!_Focused && SelectionLength == 0)
      {
        _Focused = true;
        SelectAll();
      }
    }

    protected static Bitmap _SearchGlyph = Properties.Resources.search_glyph;
    protected bool _Focused;
  }

  partial class InstantSearchBox
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components;

    #region Designer code

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      // 
      // InstantSearchBox
      // 
      this.Cue = "Search";
      this.TextChanged += new System.EventHandler(this.InstantSearchBox_TextChanged);
      this.Leave += new System.EventHandler(this.InstantSearchBox_Leave);
      this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.InstantSearchBox_MouseUp);
      this.ResumeLayout(false);
    }
    #endregion
  }
}
