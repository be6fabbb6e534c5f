/*
 * Dialog whose two buttons set DialogResult to true or false, which closes the window when it was
 * opened with ShowDialog and reports the choice.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public partial class CalibrationWindow : Window
    {
        public CalibrationWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
    
        }
    }
}
