/*
 * Hosts the log list and hands each new entry to the LogViewModel set as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using GameLauncher.ViewModels;

namespace GameLauncher.Views
{
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            InitializeComponent();
        }

        public LogWindow(LogViewModel vm) : this()
        {
            DataContext = vm;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Entries are dropped while the DataContext is not a LogViewModel.
        /// </summary>
        public void AddLog(string category, string message)
        {
            if (DataContext is LogViewModel vm)
            {
                vm.AddLog(category, message);
            }
        }
    }
}
