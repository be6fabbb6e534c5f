using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


/// <summary>
/// Shown while a task runs: it closes itself once the task has ended; closed by the user before
/// that, it cancels the task and reports Cancelled.
/// </summary>
public partial class AsyncWaitForm : Form
{
    readonly Task _Task;
    readonly CancellationTokenSource _Cancellation;

    public AsyncWaitForm ()
    {
        InitializeComponent ();
    }

    public AsyncWaitForm (Task task, string text, CancellationTokenSource cancellation)
        : this ()
    {
        _Task = task;
        _Cancellation = cancellation;
        label1.Text = Text = text;
    }

    public bool Cancelled { get; private set; }

    /// <summary>
    /// Every 300 ms (the designer's timer): closes the form once the task has ended.
    /// </summary>
    private void timer1_Tick (object sender, EventArgs e)
    {
        if (_Task != null && _Task.IsCompleted)
            Close ();
    }

    protected override void OnFormClosing (FormClosingEventArgs e)
    {
        if (_Task != null && !_Task.IsCompleted)
        {
            Cancelled = true;
            _Cancellation?.Cancel ();
        }
        base.OnFormClosing (e);
    }
}
