/*
 * Loads launcher settings from the configuration file, shows them as bindable lists and
 * selections, and writes the whole set back whenever one changes. LoadAsync reads the model off
 * the UI thread. It then fills the collections and properties on the dispatcher while _isLoading
 * is set, so the setters do not save the values they are being loaded with. Once a load has stored
 * _model, a setter change, a UI-scale change or a music on/off change calls SaveAsync, which
 * copies every field into that model and hands it to the store. An aspect-ratio change also pushes
 * the chosen index to the game's scripts after saving.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GameLauncher.Constants;
using GameLauncher.Infrastructure;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.Services.BackgroundMusic;
using GameLauncher.Services.Update;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Ui.Settings;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;

namespace GameLauncher.ViewModels;

public sealed class SettingsViewModel : ViewModelBase, IDisposable
{
    private readonly IGameOptionApplier _applier;
    private readonly string _gameRoot;
    private readonly string _iniPath;
    private readonly ILogService _log;
    private readonly IMusicService _music;
    private readonly Services.ILauncherIniStore _store;

    /// <summary>
    /// Indices into the matching option lists. Only the aspect ratio is clamped on load, so the
    /// others can point past the end of their list.
    /// </summary>
    private int _activeColor;
    private int _activeCursor;
    private int _activeHud;
    private int _activeShader;
    private bool _adjDesktopRes;
    private int _aspectRatio;
    private bool _disposed;
    private bool _mpidBackupEnabled;
    /// <summary>
    /// While true, setters and service events update state without triggering a save.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Holds the model last read by LoadAsync. It stays null until a load finishes transferring
    /// values, which keeps SaveAsync from writing anything before then.
    /// </summary>
    private LauncherSettings? _model;

    private bool _openSP;
    private bool _useLowRes;
    private bool _windowMode;
    private string _mpidBackupTargetPath = "";

    public SettingsViewModel(
        IUiSettings ui,
        Services.ILauncherIniStore store,
        IGameOptionApplier applier,
        ILogService log,
        IMusicService music,
        ILauncherOptions options)
    {
        Ui = ui;
        _store = store;
        _applier = applier;
        _log = log;
        _music = music;

        _iniPath = options.IniPath;
        // Script syncing uses the parent of the configured root, so a root of C:\Games\X\bin
        // becomes C:\Games\X.
        _gameRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(options.GameRoot, ".."));

        // Dispose removes these subscriptions; until then the services keep this instance
        // reachable through the handlers.
        Ui.PropertyChanged += OnUiPropertyChanged;
        _music.IsEnabledChanged += OnMusicStateChanged;

        // Setting the scale to 1.0 saves through OnUiPropertyChanged when the settings object
        // raises PropertyChanged for UiScale.
        ResetUiScaleCommand = new RelayCommand(_ => Ui.UiScale = UiConstants.DefaultUiScale);
        // Goes through the MusicVolume setter, so the value is clamped and the write is skipped if
        // the volume is already 0.035.
        ResetMusicVolumeCommand = new RelayCommand(_ => MusicVolume = UiConstants.DefaultMusicVolume);
        SaveCommand = new AsyncRelayCommand(AutoSaveAsync);
        ApplyCommand = new AsyncRelayCommand(AutoSaveAndApplyAspectRatioAsync);
    }

    public IUiSettings Ui { get; }
    public ObservableCollection<string> AspectRatioOptions { get; } = new();
    public ObservableCollection<OptionItem> HudOptions { get; } = new();
    public ObservableCollection<OptionItem> MouseCursorOptions { get; } = new();
    public ObservableCollection<OptionItem> ParticleColorOptions { get; } = new();
    public ObservableCollection<string> ShaderNames { get; } = new();

    public int ActiveHudOption
    {
        get => _activeHud;
        set
        {
            // SetProperty returns true only when the value changed, so picking the same entry
            // again does not save. The discarded task logs its own failures.
            if (SetProperty(ref _activeHud, value, nameof(ActiveHudOption)) && !_isLoading)
                _ = AutoSaveAsync();
            OnPropertyChanged(nameof(SelectedHudOption));
        }
    }

    public int ActiveMouseCursor
    {
        get => _activeCursor;
        set
        {
            if (SetProperty(ref _activeCursor, value, nameof(ActiveMouseCursor)) && !_isLoading)
                _ = AutoSaveAsync();
            OnPropertyChanged(nameof(SelectedMouseCursorOption));
        }
    }

    public int ActiveParticleColor
    {
        get => _activeColor;
        set
        {
            if (SetProperty(ref _activeColor, value, nameof(ActiveParticleColor)) && !_isLoading)
                _ = AutoSaveAsync();
            OnPropertyChanged(nameof(SelectedParticleColorOption));
        }
    }

    public int ActiveShader
    {
        get => _activeShader;
        set
        {
            if (SetProperty(ref _activeShader, value, nameof(ActiveShader)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    public bool AdjDesktopRes
    {
        get => _adjDesktopRes;
        set
        {
            if (SetProperty(ref _adjDesktopRes, value, nameof(AdjDesktopRes)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    public int SelectedAspectRatio
    {
        get => _aspectRatio;
        set
        {
            // Unlike the other settings, a change here also rewrites the game's scripts after the
            // save.
            if (SetProperty(ref _aspectRatio, value, nameof(SelectedAspectRatio)) && !_isLoading)
                _ = AutoSaveAndApplyAspectRatioAsync();
        }
    }

    public ICommand ApplyCommand { get; }
    /// <summary>
    /// Change notifications for these two are raised only at the end of LoadAsync, where the lists
    /// are refilled.
    /// </summary>
    public bool HasHudOptions => HudOptions.Count > 0;
    public bool HasAspectRatioOptions => AspectRatioOptions.Count > 0;

    public bool MpidBackupEnabled
    {
        get => _mpidBackupEnabled;
        set
        {
            if (SetProperty(ref _mpidBackupEnabled, value, nameof(MpidBackupEnabled)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    public string MpidBackupTargetPath
    {
        get => _mpidBackupTargetPath;
        set
        {
            if (SetProperty(ref _mpidBackupTargetPath, value, nameof(MpidBackupTargetPath)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    public double MusicVolume
    {
        get => _music.Volume;
        set
        {
            // Clamps to 0..1, so 1.4 becomes 1.0 and -0.2 becomes 0.0. The result is then compared
            // with the service's current volume to skip writes that change nothing.
            double newVal = Math.Clamp(value, UiConstants.MinMusicVolume, UiConstants.MaxMusicVolume);
            if (Math.Abs(_music.Volume - newVal) < double.Epsilon)
                return;

            // This setter does not save. The volume is persisted by the next SaveAsync, which
            // reads it from the music service.
            _music.Volume = newVal;
            OnPropertyChanged(nameof(MusicVolume));
        }
    }

    public bool OpenSP
    {
        get => _openSP;
        set
        {
            if (SetProperty(ref _openSP, value, nameof(OpenSP)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    public ICommand ResetMusicVolumeCommand { get; }
    public ICommand ResetUiScaleCommand { get; }
    public ICommand SaveCommand { get; }
    /// <summary>
    /// Each returns null when its index is negative or past the end, for example index 4 with three
    /// HUD options.
    /// </summary>
    public OptionItem? SelectedHudOption => (_activeHud >= 0 && _activeHud < HudOptions.Count) ? HudOptions[_activeHud] : null;
    public OptionItem? SelectedMouseCursorOption => (_activeCursor >= 0 && _activeCursor < MouseCursorOptions.Count) ? MouseCursorOptions[_activeCursor] : null;
    public OptionItem? SelectedParticleColorOption => (_activeColor >= 0 && _activeColor < ParticleColorOptions.Count) ? ParticleColorOptions[_activeColor] : null;

    public bool UseLowRes
    {
        get => _useLowRes;
        set
        {
            if (SetProperty(ref _useLowRes, value, nameof(UseLowRes)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    public bool WindowMode
    {
        get => _windowMode;
        set
        {
            if (SetProperty(ref _windowMode, value, nameof(WindowMode)) && !_isLoading)
                _ = AutoSaveAsync();
        }
    }

    /// <summary>
    /// Wraps SaveAsync so fire-and-forget callers never receive a save exception; failures are only
    /// logged.
    /// </summary>
    private async Task AutoSaveAsync()
    {
        try
        {
            await SaveAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError("Auto-save failed: " + ex.Message);
        }
    }

    private async Task AutoSaveAndApplyAspectRatioAsync()
    {
        try
        {
            // Saving runs first. If it throws, the script sync is skipped and only the error is
            // logged.
            await SaveAsync().ConfigureAwait(false);

            // Passes the aspect-ratio index, not its label, with no cancellation token.
            await GameLauncher.Services.Helpers.AspectRatioScriptSync.TryApplyAsync(
                _gameRoot,
                _aspectRatio,
                _log,
                default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError("Aspect ratio update failed: " + ex.Message);
        }
    }

    private void OnMusicStateChanged(object? sender, EventArgs e)
    {
        if (!_isLoading)
            _ = AutoSaveAsync();
    }

    /// <summary>
    /// async void matches the event signature. AutoSaveAsync catches save errors, so they are
    /// logged rather than raised on the UI thread. Only UiScale changes lead to a save.
    /// </summary>
    private async void OnUiPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IUiSettings.UiScale))
        {
            if (!_isLoading)
                await AutoSaveAsync();
        }
    }

    private async Task SaveAsync()
    {
        var m = _model;
        // Returns without writing until a load has completed.
        if (m == null)
            return;

        // Every field is copied on each save, so one changed setting writes the full current
        // state. Booleans are stored as 1 or 0.
        m.ActiveShader = _activeShader;
        m.ActiveParticleColor = _activeColor;
        m.ActiveMouseCursor = _activeCursor;
        m.ActiveHudOption = _activeHud;
        m.AspectRatio = _aspectRatio;
        m.WindowMode = _windowMode ? 1 : 0;
        m.OpenSP = _openSP ? 1 : 0;
        m.AdjDesktopRes = _adjDesktopRes ? 1 : 0;
        m.UseLowRes = _useLowRes ? 1 : 0;
        // UI scale and the music settings are read from their services at save time, not from
        // fields of this class.
        m.UiScale = Ui.UiScale;
        m.VolumeLevel = _music.Volume;
        m.MusicEnabled = _music.IsEnabled ? 1 : 0;
        m.MpidBackupEnabled = _mpidBackupEnabled ? 1 : 0;
        m.MpidBackupTargetPath = _mpidBackupTargetPath;

        await _store.SaveGeneralAsync(m).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (_disposed) return;

        Ui.PropertyChanged -= OnUiPropertyChanged;
        _music.IsEnabledChanged -= OnMusicStateChanged;

        _disposed = true;
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Set before the awaited load, so change events raised during it are ignored by the save
        // handlers.
        _isLoading = true;

        try
        {
            // Because of ConfigureAwait(false), the code after this may run off the UI thread. The
            // collections are therefore filled through the dispatcher below.
            var model = await _store.LoadAsync(_iniPath, ct).ConfigureAwait(false);

            if (model == null)
            {
                _log.LogError("Failed to load settings: Model is null.");
                return;
            }

            var shaderNames = model.ShaderNames ?? new List<string>();
            var particleColorOptions = model.ParticleColorOptions ?? new List<OptionItem>();
            var mouseCursorOptions = model.MouseCursorOptions ?? new List<OptionItem>();
            var hudOptions = model.HudOptions ?? new List<OptionItem>();
            var aspectRatioOptions = model.AspectRatioOptions ?? new List<string>();

            int activeShader = model.ActiveShader;
            int activeParticleColor = model.ActiveParticleColor;
            int activeMouseCursor = model.ActiveMouseCursor;
            int activeHud = model.ActiveHudOption;

            // Only the aspect ratio is clamped. A stored 5 with three options becomes 2, and with
            // no options the index is 0.
            int aspectRatio = aspectRatioOptions.Count > 0
                ? Math.Clamp(model.AspectRatio ?? 0, 0, aspectRatioOptions.Count - 1)
                : 0;

            bool windowMode = model.WindowMode != 0;
            bool openSP = model.OpenSP != 0;
            bool adjDesktopRes = model.AdjDesktopRes != 0;
            bool useLowRes = model.UseLowRes != 0;
            double uiScale = model.UiScale;
            bool mpidBackupEnabled = model.MpidBackupEnabled != 0;
            string mpidBackupTargetPath = model.MpidBackupTargetPath;

            // Collections bound to WPF controls must be changed on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    ShaderNames.Clear();
                    foreach (var n in shaderNames) ShaderNames.Add(n);

                    ParticleColorOptions.Clear();
                    foreach (var n in particleColorOptions) ParticleColorOptions.Add(n);

                    MouseCursorOptions.Clear();
                    foreach (var n in mouseCursorOptions) MouseCursorOptions.Add(n);

                    HudOptions.Clear();
                    foreach (var n in hudOptions) HudOptions.Add(n);

                    AspectRatioOptions.Clear();
                    foreach (var n in aspectRatioOptions) AspectRatioOptions.Add(n);

                    // Restores the prior flag instead of clearing it; the outer finally clears it
                    // once the whole load has finished.
                    bool oldLoading = _isLoading;
                    _isLoading = true;
                    try
                    {
                        ActiveShader = activeShader;
                        ActiveParticleColor = activeParticleColor;
                        ActiveMouseCursor = activeMouseCursor;
                        ActiveHudOption = activeHud;
                        SelectedAspectRatio = aspectRatio;
                        WindowMode = windowMode;
                        OpenSP = openSP;
                        AdjDesktopRes = adjDesktopRes;
                        UseLowRes = useLowRes;
                        // This raises the UI settings' change event, but the flag keeps
                        // OnUiPropertyChanged from saving.
                        Ui.UiScale = uiScale;
                        MpidBackupEnabled = mpidBackupEnabled;
                        MpidBackupTargetPath = mpidBackupTargetPath;
                    }
                    finally
                    {
                        _isLoading = oldLoading;
                    }

                    // The setters notify the index properties and their selections. The availability
                    // flags are notified here, after the lists are filled.
                    OnPropertyChanged(nameof(HasHudOptions));
                    OnPropertyChanged(nameof(HasAspectRatioOptions));
                    // Assigned last, so saving stays disabled if any step above throws.
                    _model = model;
                }
                catch (Exception dispEx)
                {
                    _log.LogError("Error while transferring settings to ViewModel: " + dispEx.Message);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as information, not as an error.
            _log.LogInfo("Loading settings was canceled.");
        }
        catch (Exception ex)
        {
            _log.LogError("Error while loading settings: " + ex.Message);
        }
        finally
        {
            // Cleared on every exit path, including a null model or an error, so later changes
            // reach the save handlers again.
            _isLoading = false;
        }
    }
}
