/*
 * Shows a fixed notice that another launcher instance is running, and its only button closes the
 * window.
 */
using System.Windows;

namespace GameLauncher.Views
{
    public partial class LauncherAlreadyRunningDialog : Window
    {
        public LauncherAlreadyRunningDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
