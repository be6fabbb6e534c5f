using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObraVik.Wizard
{
    /// <summary>
    /// A page of a wizard: its control, and the events the wizard raises when it shows the page
    /// (PageInitialized) and when the user leaves it forward (PageClosed). A page that is not Visible is skipped.
    /// </summary>
    public class WizardPage
    {
        public string Title;
        public Control Control;
        public bool Visible = true;

        public event Action<WizardPage> PageInitialized;
        public event Action<WizardPage> PageClosed;

        public WizardPage(string title, Control control)
        {
            Title = title;
            Control = control;
        }

        internal void RaiseInitialized() => PageInitialized?.Invoke(this);
        internal void RaiseClosed() => PageClosed?.Invoke(this);
    }

    /// <summary>
    /// The wizard window: a banner with the page's title, the page, and Back, Next (Finish on the last visible
    /// page) and Cancel. An exception of a page's handler goes to ExceptionHandler and keeps the page open.
    /// </summary>
    public class ObraVikWizardDialog : Form
    {
        protected readonly WizardPage[] _Pages;
        int _Current = -1;
        readonly Label _Title = new Label { Dock = DockStyle.Fill, Font = new Font(SystemFonts.DefaultFont.FontFamily, 12), TextAlign = ContentAlignment.MiddleLeft };
        readonly PictureBox _Banner = new PictureBox { Dock = DockStyle.Right, Width = 56, SizeMode = PictureBoxSizeMode.Zoom };
        readonly Panel _PageArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        protected readonly Button BackButton = new Button { Text = "< Back", Width = 80 };
        protected readonly Button NextButton = new Button { Text = "Next >", Width = 80 };
        protected readonly Button CancelWizardButton = new Button { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };

        public Action<Exception> ExceptionHandler;
        public event EventHandler WizardFinished;
        public event EventHandler PageDisplayed;

        public ObraVikWizardDialog(string title, params WizardPage[] pages)
        {
            _Pages = pages;
            Text = title;
            Size = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            var header = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8, 4, 8, 4), BackColor = SystemColors.Window };
            header.Controls.Add(_Title);
            header.Controls.Add(_Banner);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            buttons.Controls.AddRange(new Control[] { CancelWizardButton, NextButton, BackButton });
            Controls.Add(_PageArea);
            Controls.Add(header);
            Controls.Add(buttons);
            CancelButton = CancelWizardButton;
            BackButton.Click += (s, e) => Run(GoBack);
            NextButton.Click += (s, e) => Run(GoForward);
        }

        public Image BannerIcon
        {
            get => _Banner.Image;
            set => _Banner.Image = value;
        }

        public WizardPage CurrentPage => _Current < 0 ? null : _Pages[_Current];

        /// <summary>
        /// Shows the first visible page.
        /// </summary>
        public void Initialize()
        {
            Run(() => ShowPage(NextVisible(-1, 1)));
        }

        int NextVisible(int from, int step)
        {
            for (int i = from + step; i >= 0 && i < _Pages.Length; i += step)
                if (_Pages[i].Visible)
                    return i;
            return -1;
        }

        void ShowPage(int index)
        {
            if (index < 0)
                return;
            _Current = index;
            var page = _Pages[index];
            page.RaiseInitialized();
            _PageArea.Controls.Clear();
            if (page.Control != null)
            {
                page.Control.Dock = DockStyle.Fill;
                _PageArea.Controls.Add(page.Control);
            }
            _Title.Text = page.Title;
            PageDisplayed?.Invoke(this, EventArgs.Empty);
            BackButton.Enabled = NextVisible(_Current, -1) >= 0;
            NextButton.Text = NextVisible(_Current, 1) < 0 ? "Finish" : "Next >";
        }

        void GoBack()
        {
            ShowPage(NextVisible(_Current, -1));
        }

        /// <summary>
        /// Closes the current page and shows the next visible one; on the last one, finishes the wizard.
        /// </summary>
        public void GoForward()
        {
            CurrentPage?.RaiseClosed();
            int next = NextVisible(_Current, 1);
            if (next >= 0)
                ShowPage(next);
            else
            {
                WizardFinished?.Invoke(this, EventArgs.Empty);
                DialogResult = DialogResult.OK;
            }
        }

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (ExceptionHandler == null)
                    throw;
                ExceptionHandler(ex);
            }
        }
    }

    /// <summary>
    /// The wizard window as the older wizards drive it: Completed when finished, Cancelled when cancelled,
    /// DescribeCompletionPage giving the text of the summary shown before Finish, Run to start.
    /// </summary>
    public class WizardForm : ObraVikWizardDialog
    {
        public Func<WizardForm, string> DescribeCompletionPage;
        public event EventHandler Completed;
        public event EventHandler Cancelled;
        readonly Label _Summary = new Label { Dock = DockStyle.Fill };

        public WizardForm(string title, WizardPage[] pages)
            : base(title, pages.Concat(new[] { new WizardPage("Summary", null) }).ToArray())
        {
            var summary = _Pages[_Pages.Length - 1];
            summary.Control = _Summary;
            summary.PageInitialized += p => _Summary.Text = DescribeCompletionPage?.Invoke(this) ?? "Press Finish to create the project.";
            WizardFinished += (s, e) => Completed?.Invoke(this, e);
            CancelWizardButton.Click += (s, e) => Cancelled?.Invoke(this, e);
        }

        public Image LargeHeaderIcon
        {
            get => BannerIcon;
            set => BannerIcon = value;
        }

        public void Run()
        {
            Initialize();
        }
    }
}
