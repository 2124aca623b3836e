/*
 * Splash window whose status line can be set from any thread; UpdateStatus blocks until the UI
 * thread applies the text.
 */
using System.Windows;

namespace GameLauncher.Views
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        public void UpdateStatus(string status)
        {
            Dispatcher.Invoke(() => StatusText.Text = status);
        }
    }
}
