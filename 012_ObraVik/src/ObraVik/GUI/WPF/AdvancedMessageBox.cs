using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Orientation = System.Windows.Controls.Orientation;

namespace ObraVik.GUI.WPF
{
    /// <summary>
    /// A message box with a "do not show again" check box and the buttons the caller lists. It is
    /// shown over Visual Studio's main window when the package is loaded; otherwise the message is
    /// written to the diagnostics log and the first button is the answer, with the check box left
    /// as it was.
    /// </summary>
    public static class AdvancedMessageBox
    {
        public enum MessageBoxImageType
        {
            Info,
            Question,
            Warning,
            Error,
        }

        public static DialogResult Show(string text, MessageBoxImageType image, string checkBoxText, ref bool checkBoxValue, params DialogResult[] buttons)
        {
            if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
            {
                Trace.TraceInformation("ObraVik: {0} (answered {1})", text, buttons[0]);
                return buttons[0];
            }

            Window window = new Window
            {
                Title = "ObraVik",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
            };
            FixWindowParent(window);

            Icon icon = image == MessageBoxImageType.Question ? SystemIcons.Question : image == MessageBoxImageType.Warning ? SystemIcons.Warning : image == MessageBoxImageType.Error ? SystemIcons.Error : SystemIcons.Information;
            StackPanel message = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
            message.Children.Add(new System.Windows.Controls.Image { Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top });
            message.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 450, Margin = new Thickness(10, 0, 0, 0) });

            CheckBox checkBox = new CheckBox { Content = checkBoxText, IsChecked = checkBoxValue, Margin = new Thickness(10, 0, 10, 10) };

            // Closing the window without a button gives the last button (No, Cancel or OK).
            DialogResult result = buttons[buttons.Length - 1];
            StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(10, 0, 10, 10) };
            foreach (DialogResult answer in buttons)
            {
                Button button = new Button { Content = answer.ToString(), MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsDefault = answer == buttons[0] };
                button.Click += (sender, e) => { result = answer; window.Close(); };
                buttonPanel.Children.Add(button);
            }

            StackPanel content = new StackPanel();
            content.Children.Add(message);
            content.Children.Add(checkBox);
            content.Children.Add(buttonPanel);
            window.Content = content;
            window.ShowDialog();

            checkBoxValue = checkBox.IsChecked == true;
            return result;
        }

        /// <summary>
        /// Makes Visual Studio's main window the owner of a window the package opens, so that it
        /// stays in front of it. Without the package there is no such window.
        /// </summary>
        public static void FixWindowParent(Window window)
        {
            if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
                return;
            IVsUIShell shell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
            IntPtr owner;
            if (shell != null && shell.GetDialogOwnerHwnd(out owner) == 0)
                new WindowInteropHelper(window).Owner = owner;
        }
    }
}
