/*
 * Loads settings into its SettingsViewModel when the window loads. On close it unhooks Loaded and
 * disposes the DataContext if it is IDisposable.
 */
using System;
using System.Windows;
using GameLauncher.ViewModels;

namespace GameLauncher.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        protected override void OnClosed(EventArgs e)
        {
            Loaded -= OnLoaded;
            (DataContext as IDisposable)?.Dispose();
            base.OnClosed(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Nothing loads if the DataContext is not a SettingsViewModel by the time Loaded fires.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Load launcher config
            if (DataContext is SettingsViewModel vm)
            {
                await vm.LoadAsync();
            }
        }
    }
}
