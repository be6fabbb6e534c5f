using System;
using System.Windows.Forms;


public partial class AsyncWaitForm : Form
{
    public AsyncWaitForm ()
    {
    }

    /// <summary>
    /// Tick handler is empty, so the timer the designer enables fires every 300 ms with no effect.
    /// </summary>
    private void timer1_Tick (object sender, EventArgs e)
    {
    }
}
