/*
 * Opens windows for view models resolved from the service provider, pairing each view model with
 * its window through IViewResolver. Modal dialogs are owned by the main window, centered on it and
 * block until closed. Modeless windows are tracked per view-model type, so a repeated request
 * brings the existing window forward instead of opening a second one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace GameLauncher.Services.Ui
{
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Holds one entry per view-model type for modeless windows. An entry is removed when its
        /// window closes.
        /// </summary>
        private readonly Dictionary<Type, Window> _openWindows = new();
        private readonly IViewResolver _resolver;
        private readonly IServiceProvider _sp;

        public DialogService(IServiceProvider sp, IViewResolver resolver)
        {
            _resolver = resolver;
            _sp = sp;
        }

        public bool? ShowModal<TViewModel>() where TViewModel : class
        {
            var vm = _sp.GetRequiredService<TViewModel>();
            var win = _resolver.CreateWindowFor(vm);

            win.Owner = Application.Current.MainWindow;
            win.ShowInTaskbar = false;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            return win.ShowDialog();
        }

        public void ShowModeless<TViewModel>() where TViewModel : class
        {
            var vmType = typeof(TViewModel);

            // IsLoaded guards against reusing a tracked window that is no longer shown.
            if (_openWindows.TryGetValue(vmType, out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;

                existing.Activate();
                // Toggling Topmost on and off raises the window above others without leaving it
                // pinned there.
                existing.Topmost = true;
                existing.Topmost = false;
                existing.Focus();
                return;
            }

            var vm = _sp.GetRequiredService<TViewModel>();
            var win = _resolver.CreateWindowFor(vm);

            _openWindows[vmType] = win;

            win.Closed += (_, __) =>
            {
                // The ReferenceEquals check makes a closing window remove only its own entry,
                // never one that has since replaced it.
                if (_openWindows.TryGetValue(vmType, out var w) && ReferenceEquals(w, win))
                    _openWindows.Remove(vmType);
            };

            win.ShowInTaskbar = true;
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.Show();
        }
    }
}
