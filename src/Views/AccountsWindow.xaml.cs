/*
 * Lists the multiplayer accounts of the AccountsViewModel set as its DataContext and loads them
 * when the window loads.
 */
using System.Windows;
using GameLauncher.ViewModels;

namespace GameLauncher.Views
{
    public partial class AccountsWindow : Window
    {
        public AccountsWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => (DataContext as AccountsViewModel)?.LoadCommand.Execute(null);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
