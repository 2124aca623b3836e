/*
 * Drives the main launcher window. On load it starts the embedded browser with the shared WebView2
 * environment, opens the updates page, subscribes to network changes and runs the view model's
 * startup update, copying progress into view model properties. The loading overlay covers the
 * browser until the first navigation completes and then fades out; later navigations hide it at
 * once. Losing the network cancels a running update and sets offline mode. Regaining it, the
 * Reconnect button or F5 reruns the update through ReconnectAsync, which navigates again on
 * success. Closing cancels updates, unsubscribes from network events and disposes the shadow
 * manager.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using GameLauncher.ViewModels;
using GameLauncher.Views.Services;

namespace GameLauncher.Views
{
    public partial class MainWindow : Window, IDisposable
    {
        private static readonly string WebViewDataPath = Path.Combine(
            "../CFLauncher", "WebView2");
        private readonly ILogService _log;
        /// <summary>
        /// Attached in the constructor before the window is shown, and released in Dispose.
        /// </summary>
        private readonly ShadowWindowManager _shadowMgr;
        private bool _disposed;
        /// <summary>
        /// True until the first navigation after startup or after a successful reconnect has
        /// completed. It makes OnNavigationStarting show the overlay and makes
        /// OnNavigationCompleted fade the overlay instead of hiding it instantly.
        /// </summary>
        private bool _firstNav = true;

        /// <summary>
        /// Set for the whole of ReconnectAsync, so network events, the Retry button and F5 do not
        /// start a second reconnect while one is running.
        /// </summary>
        private bool _isReconnecting;
        /// <summary>
        /// Set before the first await in InitializeWebViewAsync, so a second call made while the
        /// first is pending returns at once. It is cleared again if initialization fails before a
        /// browser core exists.
        /// </summary>
        private bool _webViewInitialized;

        public MainWindow()
        {
            InitializeComponent();
            // GetService returns null when no ILogService is registered, which is why LogError
            // uses a null-conditional call.
            _log = App.Services.GetService<ILogService>();
            Loaded += OnLoaded;
            _shadowMgr = new ShadowWindowManager(this);
            _shadowMgr.Attach();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only valid after EnsureCoreWebView2Async has completed, because CoreWebView2 is null
        /// until then.
        /// </summary>
        private void ConfigureCoreWebView2SettingsForSpeed()
        {
            var settings = MainWebView.CoreWebView2.Settings;
            settings.IsPasswordAutosaveEnabled = false; // Fully disables password autosave
            settings.IsGeneralAutofillEnabled = false; // Disables general autofill behaviors
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = false;
            // Default menus stay enabled here, but the ContextMenuRequested handler added on
            // initialization marks every request handled, so none is shown.
            settings.AreDefaultContextMenusEnabled = true;
            settings.AreHostObjectsAllowed = false;
            settings.IsSwipeNavigationEnabled = false; // Touch support
            settings.AreBrowserAcceleratorKeysEnabled = false; // Disables common keyboard shortcuts
        }

        /// <summary>
        /// Runs its body once. It shows the overlay, waits for the shared environment, creates the
        /// core, applies settings, hooks navigation events and navigates. Any failure is logged and
        /// swallowed, leaving the overlay up and the browser hidden.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            if (_webViewInitialized) return;
            _webViewInitialized = true;

            // Show loading overlay immediately
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingOverlay.Opacity = 1;

            // Keep WebView hidden until after loading completes
            MainWebView.Visibility = Visibility.Hidden;
            MainWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

            try
            {
                // Use the shared WebView2 environment
                var env = await App.SharedWebView2EnvironmentTask;
                // Completing this raises CoreWebView2InitializationCompleted, which attaches the
                // context menu handler.
                await MainWebView.EnsureCoreWebView2Async(env);
                ConfigureCoreWebView2SettingsForSpeed();

                // Hooked before Navigate so the first navigation's Starting and Completed events
                // are seen.
                SetupNavigationEvents();

                MainWebView.CoreWebView2.Navigate("https://launcher.example/DE/CFupdates20/");
            }
            catch (Exception ex)
            {
                // Not rethrown, so OnLoaded still goes on to network monitoring and the startup
                // update. Without a browser core the flag is cleared, so a reconnect tries again.
                LogError($"WebView2 init failed: {ex}");
                _webViewInitialized = MainWebView.CoreWebView2 is not null;
            }
        }

        private void LogError(string message)
        {
            // If no log service was resolved, the message is dropped.
            _log?.LogError(message);
        }

        private void MainWebView_CoreWebView2InitializationCompleted(object sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            // On a failed initialization no handler is attached.
            if (e.IsSuccess)
                // Suppress native Edge right-click context menu
                MainWebView.CoreWebView2.ContextMenuRequested += (s, args) => { args.Handled = true; };
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// FillBehavior.Stop restores Opacity to 1 when the animation ends, so the overlay is
        /// hidden here to keep it from reappearing. The browser is revealed only outside offline
        /// mode.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            LoadingOverlay.Visibility = Visibility.Hidden;
            if (DataContext is MainViewModel mainVm && !mainVm.IsOfflineMode)
                MainWebView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The browser is initialized first, then network monitoring starts, then the update runs.
        /// Progress&lt;T&gt; is created on the UI thread, so OnUpdateProgress callbacks run there
        /// as well.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebViewAsync();

            // A direct cast: if the DataContext is not a MainViewModel when Loaded fires, this
            // throws.
            var vm = (MainViewModel)DataContext;

            // 1. Setup Progress Reporting
            var progress = new Progress<UpdateProgress>(OnUpdateProgress);

            // 2. Start Network Monitoring
            StartNetworkMonitoring();

            // 3. Trigger Startup Update
            await vm.RunStartupUpdateAsync(progress);
        }

        /// <summary>
        /// A failed navigation switches to offline mode before the overlay is handled. For example,
        /// a failed first navigation still fades the overlay, but OnFadeOutCompleted then keeps the
        /// browser hidden.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
                if (DataContext is MainViewModel vm)
                    vm.IsOfflineMode = true;

            // Only the first navigation fades. Every later one, such as an F5 reload, removes the
            // overlay at once.
            if (_firstNav)
            {
                _firstNav = false;
                StartFadeOutAnimation();
                return;
            }

            LoadingOverlay.Visibility = Visibility.Hidden;
            if (DataContext is MainViewModel mainVm && !mainVm.IsOfflineMode)
                MainWebView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only the first navigation re-covers the browser. Later in-page navigations leave the
        /// view as it is.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (_firstNav)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                LoadingOverlay.Opacity = 1;
                MainWebView.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// NetworkChange raises this event off the UI thread, so all work is marshalled through the
        /// Dispatcher. Exceptions are caught inside, because the task InvokeAsync returns is never
        /// observed.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (DataContext is not MainViewModel vm) return;

                    // A running update is cancelled only when it is both in progress and
                    // cancellable. Both layers are then hidden.
                    if (!e.IsAvailable)
                    {
                        // 1. Cancel active updates
                        if (vm.IsUpdateInProgress && vm.CanCancelUpdate)
                            vm.CancelUpdateCommand.Execute(null);

                        // 2. Engage Offline UI
                        vm.IsOfflineMode = true;
                        MainWebView.Visibility = Visibility.Hidden;
                        LoadingOverlay.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        // 3. RECONNECT LOGIC:
                        // Check if we are currently offline AND not already trying to reconnect
                        if (vm.IsOfflineMode && !_isReconnecting) await ReconnectAsync(vm);
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Network availability handler failed: {ex}");
                }
            });
        }

        /// <summary>
        /// Copies total, processed count and status text into the view model. Like OnLoaded, it
        /// casts the DataContext directly.
        /// </summary>
        private void OnUpdateProgress(UpdateProgress p)
        {
            var vm = (MainViewModel)DataContext;

            vm.UpdateTotal = p.Total;
            vm.UpdateProcessed = p.Processed;
            vm.UpdateStatusText = p.Status;
        }

        /// <summary>
        /// Cancels any cancellable update, covers the browser and reruns the startup update. On
        /// success it resets _firstNav so the overlay fades after the next load, then navigates, or
        /// initializes the browser if that never happened. On failure it only removes the overlay
        /// and leaves the browser hidden.
        /// </summary>
        private async Task ReconnectAsync(MainViewModel vm)
        {
            //if the connection to remote servers is lost while being in offline mode,
            // we update all the components from scratch to avoid eventual fancy creeps
            _isReconnecting = true;
            // Cleared in finally, so a failed reconnect does not block every later one.
            try
            {
                // Clean up any ongoing operations
                if (vm.CanCancelUpdate)
                    vm.CancelUpdateCommand.Execute(null);

                // Final UI Cleanup before restart
                LoadingOverlay.Visibility = Visibility.Visible;
                LoadingOverlay.Opacity = 1;
                MainWebView.Visibility = Visibility.Hidden;

                // Standard Progress Setup
                var progress = new Progress<UpdateProgress>(OnUpdateProgress);

                // Run the standard startup update sequence
                var success = await vm.RunStartupUpdateAsync(progress);

                if (success)
                {
                    // Reset before navigating so that both navigation handlers treat this load as the
                    // first.
                    _firstNav = true;
                    if (_webViewInitialized)
                        MainWebView.CoreWebView2.Navigate("https://launcher.example/DE/CFupdates20/");
                    else
                        await InitializeWebViewAsync();
                }
                else
                {
                    LoadingOverlay.Visibility = Visibility.Hidden; // show offline UI
                }
            }
            finally
            {
                _isReconnecting = false;
            }
        }

        /// <summary>
        /// Ignored while a reconnect is already running.
        /// </summary>
        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // If an update is already running, don't allow the user to spam the button
            if (_isReconnecting) return;

            if (DataContext is MainViewModel vm)
                await ReconnectAsync(vm);
        }

        private void SetupNavigationEvents()
        {
            MainWebView.NavigationStarting += OnNavigationStarting;
            MainWebView.NavigationCompleted += OnNavigationCompleted;
        }

        /// <summary>
        /// The overlay fades over 800 ms. FillBehavior.Stop removes the animation when it ends, and
        /// OnFadeOutCompleted then hides the overlay.
        /// </summary>
        private void StartFadeOutAnimation()
        {
            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(800))
            {
                FillBehavior = FillBehavior.Stop
            };
            fadeOut.Completed += OnFadeOutCompleted;
            LoadingOverlay.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// NetworkChange is a static event, so this subscription keeps the window alive until
        /// StopNetworkMonitoring removes it in OnClosed.
        /// </summary>
        private void StartNetworkMonitoring()
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        private void StopNetworkMonitoring()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }

        /// <summary>
        /// DragMove is called only for the left button, because it throws when the left button is
        /// not pressed.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _disposed makes repeat calls, such as OnClosed followed by an outside Dispose, do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
                // Clean up shadow manager
                _shadowMgr?.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// Cancels any cancellable update, unsubscribes from the static network event and disposes
        /// the shadow manager before base handling.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.CanCancelUpdate)
                vm.CancelUpdateCommand.Execute(null);

            StopNetworkMonitoring();
            Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Keys already handled by a child control are skipped. Enter runs the single-player
        /// command in offline mode and the multiplayer command otherwise, but only when it can
        /// execute. F5 reconnects when offline and no update or reconnect is running, and reloads
        /// the page when online; F5 is marked handled even when it does nothing. Escape closes the
        /// window.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;

            if (DataContext is not MainViewModel vm) return;

            switch (e.Key)
            {
                case Key.Enter: // Force Start
                    if (vm.IsOfflineMode)
                    {
                        if (vm.StartSingleCommand.CanExecute(null))
                        {
                            vm.StartSingleCommand.Execute(null);
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        if (vm.StartMultiCommand.CanExecute(null))
                        {
                            vm.StartMultiCommand.Execute(null);
                            e.Handled = true;
                        }
                    }

                    break;
                case Key.F5: // Refresh / Check Connection
                    if (vm.IsOfflineMode)
                    {
                        if (!_isReconnecting && !vm.IsUpdateInProgress)
                            _ = ReconnectAsync(vm); // Fire and forget
                    }
                    else if (_webViewInitialized)
                    {
                        MainWebView.CoreWebView2?.Reload();
                    }

                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }
    }
}
