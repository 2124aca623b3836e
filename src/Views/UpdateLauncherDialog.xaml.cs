/*
 * Asks whether to update the launcher. UserWantsUpdate becomes true only through Update now;
 * Later, or any other way of closing the window, leaves it false.
 */
using System.Windows;

namespace GameLauncher.Views
{
    public partial class UpdateLauncherDialog : Window
    {
        public UpdateLauncherDialog()
        {
            InitializeComponent();
            UserWantsUpdate = false;
        }

        public bool UserWantsUpdate { get; private set; }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            UserWantsUpdate = true;
            Close();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            UserWantsUpdate = false;
            Close();
        }
    }
}
