/*
 * Drives the launcher main window: it runs the startup update check, gates the start buttons,
 * updates and launches the game in single or multiplayer mode, lets the user cancel, and handles
 * launcher self-updates and background music. Within this class only RunStartupUpdateAsync sets
 * IsReadyToPlay, and both start commands need it together with no running operation. Every start
 * goes through RunUpdateAndLaunchAsync, which builds an update plan, may ask the user, downloads,
 * mutes the music and launches. The running operation's cancellation source is shared with
 * CancelCurrentUpdate under _ctsLock, and worker progress is posted to the UI thread before it
 * reaches the bound properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using GameLauncher.Infrastructure;
using GameLauncher.Services;
using GameLauncher.Services.BackgroundMusic;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Ui.Settings;
using GameLauncher.Services.Update;
using GameLauncher.Services.Update.LauncherUpdate;
using GameLauncher.Views;

namespace GameLauncher.ViewModels;

public class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Base address passed with every plan to ExecutePlanAsync.
    /// </summary>
    private static readonly Uri _baseUpdateUri = new(Constants.NetworkConstants.BaseUpdateUrl.TrimEnd('/') + "/");

    private readonly IDialogService _dialogs;
    private readonly IGameLaunchService _launchService;
    private readonly ILogService _logs;
    private readonly IMusicService _music;
    private readonly ILauncherSelfUpdateService _selfUpdate;
    private readonly IUiSettings _ui;
    private readonly IUpdateCoordinator _updateCoordinator;
    private readonly IUpdateSource _updateSource;

    // Cancel Update
    private readonly object _ctsLock = new();

    private RelayCommand? _cancelUpdateCommand;
    /// <summary>
    /// Source for the running update or launch; it is created, disposed and cleared only inside
    /// lock blocks on _ctsLock, and it is null whenever nothing is running.
    /// </summary>
    private CancellationTokenSource? _currentUpdateCts;
    private bool _disposed;
    private bool _isOfflineMode;
    private bool _isReadyToPlay;
    private bool _isUpdateInProgress;
    private bool _launcherUpdatePending;
    private RelayCommand? _restartLauncherCommand;

    private bool _showLauncherUpdateNotification;
    private AsyncRelayCommand? _startMultiCommand;
    private AsyncRelayCommand? _startSingleCommand;
    private int _updateProcessed;

    private string _updateStatusText = string.Empty;
    private int _updateTotal;

    public MainViewModel(IDialogService dialogs, IMusicService music,
        IUpdateSource updateSource, IUiSettings ui, ILogService logs, IGameLaunchService launch,
        IUpdateCoordinator updateCoordinator, ILauncherSelfUpdateService selfUpdate)
    {
        _dialogs = dialogs;
        _music = music;
        _updateSource = updateSource;
        _ui = ui;
        _logs = logs;
        _launchService = launch;
        _updateCoordinator = updateCoordinator;
        _selfUpdate = selfUpdate;
        _logs.LogInfo("Launcher started");

        // Play background music
        try
        {
            // IsEnabledChanged is attached only after PlayMusic returns; if playback throws, the
            // handler is not attached, the error is logged and startup continues.
            _music.PlayMusic(MusicService.DefaultMusicPath);
            _music.IsEnabledChanged += Music_IsEnabledChanged;
        }
        catch (FileNotFoundException ex)
        {
            _logs.LogWarning("Background music file not found: " + ex.Message);
        }
        catch (Exception ex)
        {
            _logs.LogError("Failed to start background music: " + ex.Message);
        }

        // Commands
        SettingsCommand = new RelayCommand(_ => _dialogs.ShowModeless<SettingsViewModel>());
        LogCommand = new RelayCommand(_ => _dialogs.ShowModeless<LogViewModel>());
        ToggleMusicCommand = new RelayCommand(_ => IsMusicEnabled = !IsMusicEnabled);
        AccountsCommand = new RelayCommand(_ => _dialogs.ShowModeless<AccountsViewModel>());
        AboutCommand = new RelayCommand(_ =>
        {
            var aboutWindow = new AboutWindow
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            aboutWindow.ShowDialog();
        });

        ShowLauncherUpdateCommand = new AsyncRelayCommand(ShowLauncherUpdateDialogAsync);

        // Both start commands need a finished startup check and no running operation; multiplayer
        // also needs online mode.
        _startSingleCommand = new AsyncRelayCommand(ExecuteSinglePlayerAsync, _ => IsReadyToPlay && !IsUpdateInProgress);
        _startMultiCommand = new AsyncRelayCommand(ExecuteMultiplayerUpdateAsync,
            _ => IsReadyToPlay && !IsUpdateInProgress && !IsOfflineMode);
        StartSingleCommand = _startSingleCommand;
        StartMultiCommand = _startMultiCommand;

        // Assigned through the property so the backing field is set, and the IsUpdateInProgress
        // setter uses that field to re-evaluate CanExecute.
        CancelUpdateCommand = new RelayCommand(
            _ => CancelCurrentUpdate(),
            _ => CanCancelUpdate);

        // Can run only while LauncherUpdatePending is true; that setter re-evaluates this command
        // through the backing field.
        RestartLauncherCommand = new RelayCommand(
            _ => RestartLauncher(),
            _ => LauncherUpdatePending);
    }

    // Designer
    public MainViewModel()
    {
    }

    // Commands
    public ICommand AboutCommand { get; }
    public ICommand AccountsCommand { get; }
    /// <summary>
    /// Becomes false as soon as cancellation is requested, so the cancel button disables after one
    /// click, before the operation has ended.
    /// </summary>
    public bool CanCancelUpdate => IsUpdateInProgress && _currentUpdateCts is { IsCancellationRequested: false };

    public RelayCommand? CancelUpdateCommand
    {
        get => _cancelUpdateCommand;
        set
        {
            if (_cancelUpdateCommand != value)
            {
                _cancelUpdateCommand = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsMusicEnabled
    {
        // Reads the service state directly; Music_IsEnabledChanged raises the notification when
        // the service changes the state on its own.
        get => _music.IsEnabled;
        set
        {
            if (_music.IsEnabled != value)
            {
                _music.IsEnabled = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsOfflineMode
    {
        get => _isOfflineMode;
        set
        {
            // SetProperty returns false for an unchanged value, so nothing below runs when the
            // same value is assigned again.
            if (!SetProperty(ref _isOfflineMode, value))
            {
                return;
            }

            if (value)
            {
                // Entering offline mode resets the update source's client; leaving offline mode
                // does not touch it.
                _updateSource.ResetClient();
            }

            // Multiplayer depends on online mode, so its CanExecute is re-evaluated on every
            // change.
            _startMultiCommand?.RaiseCanExecuteChanged();
        }
    }

    // Properties
    public bool IsProgressIndeterminate => UpdateTotal == 0;

    public bool IsReadyToPlay
    {
        get => _isReadyToPlay;
        set
        {
            if (SetProperty(ref _isReadyToPlay, value))
            {
                _startSingleCommand?.RaiseCanExecuteChanged();
                _startMultiCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsUpdateInProgress
    {
        get => _isUpdateInProgress;
        set
        {
            if (!SetProperty(ref _isUpdateInProgress, value))
            {
                return;
            }

            // CanCancelUpdate is computed, so its change is raised here together with all three
            // commands that depend on this flag.
            OnPropertyChanged(nameof(CanCancelUpdate));
            _cancelUpdateCommand?.RaiseCanExecuteChanged();
            _startSingleCommand?.RaiseCanExecuteChanged();
            _startMultiCommand?.RaiseCanExecuteChanged();
        }
    }

    public bool LauncherUpdatePending
    {
        get => _launcherUpdatePending;
        set
        {
            if (SetProperty(ref _launcherUpdatePending, value))
            {
                _restartLauncherCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public ICommand LogCommand { get; }

    public double MusicVolume
    {
        get => _music.Volume;
        set
        {
            var currentVolume = _music.Volume;
            // When the value matches the service volume exactly, the write and the notification
            // are skipped.
            if (currentVolume == value)
            {
                return;
            }

            _music.Volume = value;
            OnPropertyChanged();
        }
    }

    public RelayCommand? RestartLauncherCommand
    {
        get => _restartLauncherCommand;
        set
        {
            if (_restartLauncherCommand != value)
            {
                _restartLauncherCommand = value;
                OnPropertyChanged();
            }
        }
    }

    public ICommand SettingsCommand { get; }
    public ICommand ShowLauncherUpdateCommand { get; }

    public bool ShowLauncherUpdateNotification
    {
        get => _showLauncherUpdateNotification;
        set => SetProperty(ref _showLauncherUpdateNotification, value);
    }

    public ICommand StartMultiCommand { get; }

    public ICommand StartSingleCommand { get; }
    public ICommand ToggleMusicCommand { get; }

    public IUiSettings Ui => _ui;

    public int UpdateProcessed
    {
        get => _updateProcessed;
        set => SetProperty(ref _updateProcessed, value);
    }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        set => SetProperty(ref _updateStatusText, value);
    }

    public int UpdateTotal
    {
        get => _updateTotal;
        set
        {
            // A total of 0 means unknown, and IsProgressIndeterminate depends on it, so it is
            // raised again on every change; for example, the total goes from 0 while the route is
            // plotted to 8 when the launch starts.
            if (SetProperty(ref _updateTotal, value))
            {
                OnPropertyChanged(nameof(IsProgressIndeterminate));
            }
        }
    }

    /// <summary>
    ///     Bricht das Update/Launch ab.
    /// </summary>
    private void CancelCurrentUpdate()
    {
        CancellationTokenSource? cts;
        // Only the reference is read under the lock; Cancel runs outside it, so token callbacks
        // never run while the lock is held.
        lock (_ctsLock)
        {
            cts = _currentUpdateCts;
        }

        // If nothing is running, or cancellation was already requested, further clicks do nothing
        // and log nothing.
        if (cts is null || cts.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Signals the token; when an awaited service then throws OperationCanceledException,
            // RunUpdateAndLaunchAsync replaces the Cancelling status text.
            cts.Cancel();

            // UI-Status sichtbar machen.
            var dispatcher = ((DispatcherObject?)System.Windows.Application.Current)?.Dispatcher;
            // Status and CanCancelUpdate are bound properties, so they are posted to the UI thread
            // when this runs on another thread; without an Application they are set directly.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateStatusText = "Cancelling...";
                    OnPropertyChanged(nameof(CanCancelUpdate));
                }));
            }
            else
            {
                UpdateStatusText = "Cancelling...";
                OnPropertyChanged(nameof(CanCancelUpdate));
            }

            _logs.LogInfo("Update cancelled by user");
        }
        catch (Exception ex)
        {
            // Exceptions from Cancel, including those thrown by callbacks registered on the token,
            // are logged and not passed on.
            _logs.LogError("Error while cancelling update: " + ex.Message);
        }
    }

    private Task ExecuteMultiplayerUpdateAsync()
    {
        // No prompt is passed, so multiplayer downloads any pending items without asking the user.
        return RunUpdateAndLaunchAsync(true);
    }

    /// <summary>
    ///     Einzelspieler-Start.
    /// </summary>
    private async Task ExecuteSinglePlayerAsync()
    {
        await RunUpdateAndLaunchAsync(false, async (plan, token) =>
        {
            // With nothing to download, the launch goes ahead at once and no dialog is shown.
            if (plan.TotalCount <= 0)
            {
                return UpdatePromptDecision.WithoutUpdate;
            }

            var dispatcher = ((DispatcherObject?)System.Windows.Application.Current)?.Dispatcher;
            if (dispatcher is null)
            {
                // Without an application dispatcher the dialog cannot be shown, so the start is
                // aborted.
                return UpdatePromptDecision.Aborted;
            }

            // InvokeAsync runs the modal dialog on the UI thread and returns its decision to the
            // caller.
            var decision = await dispatcher.InvokeAsync(() =>
            {
                UpdateStatusText = "Captain, new star charts are available! Update now?";
                var owner = System.Windows.Application.Current?.MainWindow;
                var dlg = new UpdateGameDialog { Owner = owner };
                dlg.ShowDialog();

                if (dlg.UserWantsUpdate)
                {
                    return UpdatePromptDecision.WithUpdate;
                }

                if (dlg.WasAborted)
                {
                    _logs.LogInfo("Update aborted by the captain.");
                    UpdateStatusText = "Mission aborted before launch.";
                    // Clears the flag right away so the start buttons enable again; the finally
                    // block of RunUpdateAndLaunchAsync clears it a second time.
                    IsUpdateInProgress = false;
                    return UpdatePromptDecision.Aborted;
                }

                // Any other outcome of the dialog launches with the files already installed.
                return UpdatePromptDecision.WithoutUpdate;
            });
            return decision;
        });
    }

    // Hilfsmethoden

    private async Task LaunchGameAsync(bool multiplayer, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // A fixed total of 8 gives the launch phase a determinate bar; progress reports from the
        // launch service then overwrite the total, the processed count and the status.
        UpdateTotal = 8;
        UpdateProcessed = 0;
        UpdateStatusText = multiplayer
            ? "Synchronizing navigation computer for multiplayer jump..."
            : "Calibrating ship systems for solo flight...";

        // The current offline flag is passed along with the chosen mode.
        var success = await _launchService.LaunchAsync(multiplayer, progress, ct, IsOfflineMode);
        UpdateStatusText = success
            ? "Docking complete. Welcome back to the station, pilot!"
            : "Launch sequence failed. Check the ship's log for anomalies.";
    }

    private void Music_IsEnabledChanged(object? s, EventArgs e)
    {
        OnPropertyChanged(nameof(IsMusicEnabled));
    }

    /// <summary>
    ///     Startet den Launcher neu, um Updates anzuwenden
    /// </summary>
    private void RestartLauncher()
    {
        try
        {
            _logs.LogInfo("Restarting launcher to apply updates...");
            // A true result shuts the application down with exit code 0; a false result or an
            // exception keeps this instance running and only sets a failure status.
            if (_selfUpdate.ApplyUpdatesAndRestart())
            {
                UpdateStatusText = "Reactor core reboot in progress... Please remain in your seats, Captain!";

                // Anwendung beenden
                System.Windows.Application.Current.Shutdown(0);
            }
            else
            {
                _logs.LogError("Failed to initiate launcher restart");
                UpdateStatusText = "Launcher restart failed. Manual intervention required in the engineering bay!";
            }
        }
        catch (Exception ex)
        {
            _logs.LogError("Error restarting launcher: " + ex.Message);
            UpdateStatusText = "Critical error during relaunch: " + ex.Message;
        }
    }

    private async Task RunUpdateAndLaunchAsync(bool multiplayer,
        Func<UpdatePlan, CancellationToken, Task<UpdatePromptDecision>>? preUpdatePrompt = null)
    {
        // Re-entry guard: a second start while one is running is logged and ignored.
        if (IsUpdateInProgress)
        {
            _logs.LogInfo("A mission is already in progress, captain!");
            return;
        }

        CancellationTokenSource? cts;
        lock (_ctsLock)
        {
            // Any leftover source is disposed before a new one replaces it; it is normally already
            // null after the previous run's finally block.
            _currentUpdateCts?.Dispose();
            _currentUpdateCts = new CancellationTokenSource();
            cts = _currentUpdateCts;
        }

        var token = cts.Token;

        // Richtigen Dispatcher verwenden (aus dem Anwendungsthread)
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // Reports from the coordinator and the launch service are posted to the UI thread before
        // they touch the bound progress properties.
        IProgress<UpdateProgress> progress = new DispatcherProgress<UpdateProgress>(dispatcher, p =>
        {
            UpdateTotal = p.Total;
            UpdateProcessed = p.Processed;
            UpdateStatusText = p.Status;
        });

        UpdateStatusText = "Plotting hyperspace route...";
        // A total of 0 keeps the progress bar indeterminate until the plan size or the launch step
        // count is known.
        UpdateTotal = 0;
        UpdateProcessed = 0;
        // Setting this disables both start commands and enables cancel for the rest of the run.
        IsUpdateInProgress = true;

        // The plan is built inside the try, so a cancel or failure while building it also ends
        // in the handlers and the finally below.
        try
        {
            UpdatePlan updatePlan;
            if (IsOfflineMode)
            {
                _logs.LogInfo("Offline mode active: skipping update check, launching without update.");
                // Offline starts use an empty plan, and since the prompt is skipped when offline, they
                // go straight to launching.
                updatePlan = new UpdatePlan { Items = [] };
            }
            else
            {
                try
                {
                    updatePlan = await _updateCoordinator.BuildPlanAsync(token);
                }
                catch (HttpRequestException ex)
                {
                    // An unreachable server switches to offline mode, which resets the update client
                    // and disables multiplayer; the requested launch then continues with the offline
                    // flag set.
                    _logs.LogWarning("Update server unreachable, switching to offline mode: " + ex.Message);
                    IsOfflineMode = true;
                    updatePlan = new UpdatePlan { Items = [] };
                }
            }

            var decision = UpdatePromptDecision.WithUpdate;
            // Only single player passes a prompt, and it is never shown when offline; without a
            // prompt the decision stays WithUpdate.
            if (preUpdatePrompt is not null && !IsOfflineMode)
            {
                decision = await preUpdatePrompt(updatePlan, token);
            }

            // Example: a single-player plan with 12 items and a yes answer sets the total to 12
            // and downloads them; LaunchGameAsync then resets the total to 8.
            if (decision == UpdatePromptDecision.WithUpdate && updatePlan.TotalCount > 0)
            {
                UpdateTotal = updatePlan.TotalCount;
                UpdateProcessed = 0;
                UpdateStatusText = "Downloading galactic data... Stand by!";
                await _updateCoordinator.ExecutePlanAsync(updatePlan, _baseUpdateUri, progress, token);
            }
            else if (decision == UpdatePromptDecision.Aborted)
            {
                // Aborted returns before launching, and the finally block still clears the running
                // state.
                return;
            }

            // Temporarily mute music during launch
            var wasMusicEnabled = _music.IsEnabled;
            // The music is muted during the launch, and finally restores its earlier state even
            // after cancellation or failure.
            _music.IsEnabled = false;
            try
            {
                await LaunchGameAsync(multiplayer, progress, token);
            }
            finally
            {
                _music.IsEnabled = wasMusicEnabled;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the prompt, the download or the launch ends here and is not
            // treated as an error.
            _logs.LogInfo("Mission aborted by the captain.");
            UpdateStatusText = "Abort sequence initiated. Returning to base...";
        }
        catch (Exception ex)
        {
            _logs.LogError("Critical system failure: " + ex.Message);
            UpdateStatusText = $"Red alert! {ex.Message}";
        }
        finally
        {
            // Runs on every path: it enables the start commands again and disposes and clears the
            // source, so CancelCurrentUpdate finds nothing to cancel.
            IsUpdateInProgress = false;
            lock (_ctsLock)
            {
                _currentUpdateCts?.Dispose();
                _currentUpdateCts = null;
            }
        }
    }

    private async Task ShowLauncherUpdateDialogAsync()
    {
        var dlgAsk = new UpdateLauncherDialog { Owner = System.Windows.Application.Current.MainWindow };
        dlgAsk.ShowDialog();
        if (!dlgAsk.UserWantsUpdate)
        {
            return;
        }

        // The notification is hidden while the update runs and shown again on every failure path
        // below.
        ShowLauncherUpdateNotification = false;

        try
        {
            // With no progress reporter and no token, this download cannot be cancelled through
            // the cancel command; ConfigureAwait(true) resumes on the UI thread for the property
            // updates and Shutdown.
            var downloaded = await _selfUpdate
                .DownloadLauncherUpdatesAsync(null, CancellationToken.None)
                .ConfigureAwait(true);

            if (!downloaded)
            {
                _logs.LogError("Failed to download launcher updates.");
                ShowLauncherUpdateNotification = true;
                return;
            }

            if (_selfUpdate.ApplyUpdatesAndRestart())
            {
                _logs.LogInfo("Launcher restart initiated. Shutting down current instance.");
                // A restart that has started ends this instance with exit code 0.
                System.Windows.Application.Current.Shutdown(0);
                return;
            }

            _logs.LogError("Failed to apply launcher updates.");
            ShowLauncherUpdateNotification = true;
        }
        catch (Exception ex)
        {
            _logs.LogError("Launcher update failed: " + ex.Message);
            ShowLauncherUpdateNotification = true;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // The _disposed flag makes repeated calls harmless; only the cancellation source is
        // released here.
        if (!_disposed && disposing)
        {
            lock (_ctsLock)
            {
                _currentUpdateCts?.Dispose();
                _currentUpdateCts = null;
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        // Detaches from the music service first, so the service no longer holds a reference to
        // this view model through the handler.
        _music.IsEnabledChanged -= Music_IsEnabledChanged;
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns true only when the startup run finished without an exception; cancellation, server
    /// failures and other errors return false and leave a status text.
    /// </summary>
    public async Task<bool> RunStartupUpdateAsync(IProgress<UpdateProgress> progress)
    {
        if (IsUpdateInProgress)
        {
            // Returns false without changing any state when another operation is running.
            return false;
        }

        CancellationTokenSource? cts;
        lock (_ctsLock)
        {
            _currentUpdateCts?.Dispose();
            _currentUpdateCts = new CancellationTokenSource();
            cts = _currentUpdateCts;
        }

        var token = cts.Token;

        IsUpdateInProgress = true;
        var succeeded = false;

        try
        {
            // The update source's cache is invalidated before the startup run begins.
            _updateSource.InvalidateCache();
            await _updateCoordinator.RunStartupAsync(progress, token).ConfigureAwait(true);
            // A completed run shows the server can be reached, so offline mode is cleared.
            IsOfflineMode = false;
            _logs.LogInfo("Startup update check completed.");
            succeeded = true;
        }
        catch (OperationCanceledException)
        {
            _logs.LogInfo("Startup update was cancelled by user.");
            UpdateStatusText = "Update cancelled";
        }
        catch (HttpRequestException ex)
        {
            // An HTTP failure turns on offline mode, which keeps multiplayer disabled while single
            // player stays available.
            IsOfflineMode = true;
            _logs.LogWarning("Update server not reachable – offline mode active: " + ex.Message);
            UpdateStatusText = "No internet connection – Single Player only";
        }
        catch (Exception ex)
        {
            UpdateStatusText = "Error: " + ex.Message;
            _logs.LogError($"Startup update failed: {ex}");
        }
        finally
        {
            // Play is enabled on every outcome, so a failed or cancelled startup check does not
            // block starting the game.
            IsReadyToPlay = true;
            IsUpdateInProgress = false;
            lock (_ctsLock)
            {
                _currentUpdateCts?.Dispose();
                _currentUpdateCts = null;
            }
        }

        return succeeded;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the synchronization context captured when it is
    /// created, this posts every report to the dispatcher it was given.
    /// </summary>
    private sealed class DispatcherProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        private readonly Dispatcher _dispatcher;

        /// <summary>
        ///     Erstellt einen neuen DispatcherProgress-Wrapper.
        /// </summary>
        /// <param name="dispatcher">Dispatcher des UI-Threads.</param>
        /// <param name="handler">Action, die im UI-Thread aufgerufen wird.</param>
        public DispatcherProgress(Dispatcher dispatcher, Action<T> handler)
        {
            _dispatcher = dispatcher;
            _handler = handler;
        }

        /// <summary>
        ///     Meldet Fortschritt und ruft den Handler im UI-Thread auf.
        /// </summary>
        /// <param name="value">Zu meldender Fortschrittswert.</param>
        public void Report(T value)
        {
            // BeginInvoke returns at once; reports are queued at Background priority and run in
            // order after higher-priority work such as input and rendering.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, () => _handler(value));
        }
    }
}
