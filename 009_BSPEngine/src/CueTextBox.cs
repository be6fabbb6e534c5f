using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BSPEngine
{
  public partial class CueTextBox : TextBox
  {
    /// <summary>
    /// Platform specific solution.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

    private string _Cue;

    public string Cue
    {
      get { return _Cue; }
      set
      {
        _Cue = value;
        updateCue();
      }
    }

    public CueTextBox()
    {
      InitializeComponent();
    }

    protected void updateCue()
    {
      // Nothing is sent until the handle exists; OnHandleCreated sends it then, so Cue may be set
      // earlier. A null or empty Cue sends nothing, which leaves any earlier cue on a live handle.
      // Only the Windows edit control has a cue banner (and user32); elsewhere the box shows none.
      if (!IsHandleCreated || String.IsNullOrEmpty(_Cue) || Environment.OSVersion.Platform != PlatformID.Win32NT)
        return;

      // SendMessage is synchronous, so the unmanaged copy is freed only after the control has read
      // it.
      IntPtr unmanagedString = Marshal.StringToHGlobalUni(_Cue);
      SendMessage(Handle, 5377, (IntPtr)1, unmanagedString);
      Marshal.FreeHGlobal(unmanagedString);
    }

    /// <summary>
    /// Handles can be recreated, and the cue is sent again each time.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);
      updateCue();
    }
  }

  partial class CueTextBox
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
      this.components = new System.ComponentModel.Container();
    }
    #endregion
  }
}
