/*
 * Shows a modal dialog whose bound fields come from an IntroWindowDataObject that a
 * caller-supplied provider rebuilds on demand. The window takes two callbacks. Start receives
 * either the typed text or null. Enter takes no argument. A callback that returns normally usually
 * ends the dialog with DialogResult true. Exceptions are shown as error messages, except
 * OperationCanceledException, which is dropped silently. After a Start call, DataContext is
 * replaced with a fresh object so that the bindings show whatever state the callback changed.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObraVik.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for IntroWindow.xaml
	/// </summary>
    public partial class IntroWindow : Window
	{
        /// <summary>
        /// Called once at construction and again after Start calls, so each refresh binds a new
        /// object rather than mutating the old one.
        /// </summary>
        Func<IntroWindowDataObject> DataContextProvider;
		public Action<string> Start;
        public ThreadStart Enter;

        public IntroWindow(Func<IntroWindowDataObject> provider)
		{
			InitializeComponent();
			GUI.WPF.AdvancedMessageBox.FixWindowParent(this);

            DataContextProvider = provider;
            DataContext = DataContextProvider();
		}

        private void VClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Start(txtV.Text);

                // Reached only when Start returned. The window stays open and rebinds, so the view
                // can reflect the new state.
                DataContext = DataContextProvider();
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false tells the ShowDialog caller that this path was taken
            // instead of Continue, Enter or Start.
            DialogResult = false;
            Close();
        }

        private void OpenClick(object sender, RoutedEventArgs e)
        {
            BrowserLauncher.OpenURL("http://www.product-site.example/buy");
        }

        private void ContinueClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void EnterClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog closes only if Enter returns. If it throws, the catch below keeps the
                // window open and shows no message.
                Enter();
                DialogResult = true;
                Close();
            }
            catch
            {
            }
        }

        private void StartClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passing null separates this path from VClick, which passes the contents of txtV.
                Start(null);

                // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked
                // here.
                if (cbOpen.IsChecked == true)
                    BrowserLauncher.OpenURL("http://www.product-site.example/intro");

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ReportException(ex);
                // The window stays open after a failure and rebinds, because Start may have
                // changed state before it threw.
                DataContext = DataContextProvider();
            }
        }

        void ReportException(Exception ex)
        {
            // A cancellation raised from a callback leaves the window as it was and shows no
            // message.
            if (ex is OperationCanceledException)
                return;

            MessageBox.Show(ex.Message, "ObraVik", MessageBoxButton.OK, MessageBoxImage.Error);
        }
	}


	public enum IntroWindowMode
	{
		NagScreen,
		NagScreenNoEnter,
		CountdownPeriod
	}

	public class IntroWindowDataObject
	{
		public string ProductName { get; set; }
		/// <summary>
		/// Derived by concatenation: ProductName "X" gives "X Evaluation", and a null ProductName
		/// gives " Evaluation".
		/// </summary>
		public string WindowTitle { get { return ProductName + " Evaluation"; } }
		public IntroWindowMode Mode { get; set; }
		public string Icon {
			get { return "pack://application:,,,/ObraVik;component/Resources/vgdb.ico"; }
		}
        public string BigIcon
        {
            get { return "pack://application:,,,/ObraVik;component/Resources/wpf/vgdb128.png"; }
        }
        public string Progress { get; set; }
		/// <summary>
		/// Starts at 0.5 unless the provider sets another value.
		/// </summary>
		public double ProgressValue { get; set; } = 0.5;
	}
}
