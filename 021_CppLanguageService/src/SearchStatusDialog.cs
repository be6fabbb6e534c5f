using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Shown while a reference search takes longer than the caller waited for: it shows the search's
/// progress and closes by itself when the search ends. Cancel stops the search; the caller then
/// sees it unfinished and gives up.
/// </summary>
public class SearchStatusDialog : DialogBase
{
	readonly ReferenceSearch m_Search;
	Label lblStatus;
	ProgressBar progressBar1;
	Button btnCancel;
	Timer timer1;

	SearchStatusDialog(ReferenceSearch search, string name)
	{
		m_Search = search;
		InitializeComponent();
		Text = "Searching for references to " + name;
	}

	/// <summary>Shows the dialog until the search ends or the user cancels it.</summary>
	internal static void ShowSearch(ReferenceSearch search, string name)
	{
		using (var dialog = new SearchStatusDialog(search, name))
			dialog.ShowDialog();
	}

	void timer1_Tick(object sender, EventArgs e)
	{
		ReferenceSearch.SearchResult state = m_Search.Wait(0);
		if (state.found)
		{
			timer1.Stop();
			DialogResult = DialogResult.OK;
			return;
		}
		lblStatus.Text = state.searchState.Message ?? "Searching...";
		// An unknown amount of work (-1) shows a marquee.
		if (state.searchState.Fraction < 0 || state.searchState.Fraction > 1)
			progressBar1.Style = ProgressBarStyle.Marquee;
		else
		{
			progressBar1.Style = ProgressBarStyle.Continuous;
			progressBar1.Value = (int)(state.searchState.Fraction * progressBar1.Maximum);
		}
	}

	void btnCancel_Click(object sender, EventArgs e)
	{
		m_Search.Cancel();
		DialogResult = DialogResult.Cancel;
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		timer1.Stop();
		base.OnFormClosed(e);
	}

	void InitializeComponent()
	{
		lblStatus = new Label();
		progressBar1 = new ProgressBar();
		btnCancel = new Button();
		timer1 = new Timer();
		SuspendLayout();
		lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		lblStatus.Location = new Point(12, 9);
		lblStatus.Name = "lblStatus";
		lblStatus.Size = new Size(400, 17);
		lblStatus.Text = "Searching...";
		progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		progressBar1.Location = new Point(12, 31);
		progressBar1.Maximum = 1000;
		progressBar1.Name = "progressBar1";
		progressBar1.Size = new Size(400, 18);
		progressBar1.Style = ProgressBarStyle.Marquee;
		btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		btnCancel.Location = new Point(337, 59);
		btnCancel.Name = "btnCancel";
		btnCancel.Size = new Size(75, 23);
		btnCancel.Text = "Cancel";
		btnCancel.Click += btnCancel_Click;
		timer1.Interval = 100;
		timer1.Tick += timer1_Tick;
		timer1.Enabled = true;
		CancelButton = btnCancel;
		ClientSize = new Size(424, 94);
		Controls.Add(lblStatus);
		Controls.Add(progressBar1);
		Controls.Add(btnCancel);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		Name = "SearchStatusDialog";
		ResumeLayout(false);
	}
}
