/*
 * Shows the launcher's name and version, opened from the title bar's About command.
 */
using System.Reflection;
using System.Windows;

namespace GameLauncher.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var name = Assembly.GetExecutingAssembly().GetName();
            ProductText.Text = name.Name;
            VersionText.Text = "Version " + name.Version;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
