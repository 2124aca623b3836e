/*
 * Plays one audio file in an endless loop through a WPF MediaPlayer and exposes on/off, volume and
 * availability state. A single lock guards the flags. Turning music off keeps the player running
 * and only drives its volume to 0, so re-enabling resumes without reopening the file. Availability
 * follows whether the last checked file exists, and losing it forces music off. Volume writes go
 * to the dispatcher of the thread that built the service, change events go to the application's UI
 * dispatcher, and Play, Pause and Stop throw once Dispose has run.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Constants;

namespace GameLauncher.Services.BackgroundMusic;

public sealed class MusicService : IMusicService, IDisposable
{
    /// <summary>
    /// Dispatcher of the constructing thread; volume changes made from other threads are queued
    /// onto it.
    /// </summary>
    private readonly Dispatcher _playerDispatcher;
    private readonly MediaPlayer _player = new();
    private readonly object _lock = new();

    /// <summary>
    /// Path currently opened in the player, null until the first PlayMusic; PlayMusic compares
    /// against it to avoid reopening the same file.
    /// </summary>
    private string? _currentPath;
    private bool _disposed;
    private bool _enabled;
    /// <summary>
    /// Volume chosen by the user, kept apart from the player's volume so that disabling, which sets
    /// the player to 0, can be undone.
    /// </summary>
    private double _volume;
    /// <summary>
    /// Starts true, so the constructor's availability check only raises a change when the default
    /// file is missing.
    /// </summary>
    private bool _isMusicAvailable = true;

    public MusicService()
    {
        // Captured here, so the service has to be created on the thread that should own the
        // player.
        _playerDispatcher = Dispatcher.CurrentDispatcher;

        _player.MediaEnded += OnMediaEnded;
        _volume = UiConstants.DefaultMusicVolume;
        _enabled = true;
        _player.Volume = _volume;
        // Runs before anyone can subscribe, so a missing default file just leaves music disabled
        // with no listener told.
        CheckMusicAvailability();
    }

    public event EventHandler? IsEnabledChanged;
    public event EventHandler? MusicAvailabilityChanged;

    public static string DefaultMusicPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"../DATA/AUDIO/MUSIC", "music_anticipation_moref.wav"));

    public bool IsEnabled
    {
        get { lock (_lock) return _enabled; }
        set
        {
            lock (_lock)
            {
                // Turning music on is silently ignored while no file is available; turning it off
                // always goes through.
                if (value && !_isMusicAvailable)
                    return;

                if (_enabled == value)
                    return;

                _enabled = value;
                UpdatePlayerVolume();
                RaiseIsEnabledChanged();
            }
        }
    }

    public bool IsMusicAvailable
    {
        get { lock (_lock) return _isMusicAvailable; }
        private set
        {
            lock (_lock)
            {
                if (_isMusicAvailable == value)
                    return;

                _isMusicAvailable = value;

                // Losing the file forces music off and reports that before the availability change
                // itself.
                if (!value && _enabled)
                {
                    _enabled = false;
                    UpdatePlayerVolume();
                    RaiseIsEnabledChanged();
                }

                RaiseMusicAvailabilityChanged();
            }
        }
    }

    public double Volume
    {
        get { lock (_lock) return _volume; }
        set
        {
            lock (_lock)
            {
                // Out-of-range values are clamped, e.g. 1.5 is stored as 1.0 and -0.2 as 0.0; an
                // unchanged value causes no update.
                var clamped = Math.Clamp(value, UiConstants.MinMusicVolume, UiConstants.MaxMusicVolume);
                if (Math.Abs(_volume - clamped) < double.Epsilon)
                    return;

                _volume = clamped;
                UpdatePlayerVolume();
                // Listeners of IsEnabledChanged are notified on a volume change as well.
                RaiseIsEnabledChanged();
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            // Setting the flag under the lock makes a second Dispose return early; the player
            // itself is torn down outside the lock.
            _disposed = true;
        }

        // Teardown is queued on the dispatcher that owns the player; once it is shutting down, the
        // player is left as it is.
        if (!_playerDispatcher.HasShutdownStarted)
        {
            _ = _playerDispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Unhooking first keeps the loop handler from restarting playback during Stop;
                    // any exception in this teardown is ignored.
                    _player.MediaEnded -= OnMediaEnded;
                    _player.Stop();
                    _player.Close();
                }
                catch (Exception) { }
            });
        }
    }

    public void PauseMusic()
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            _player.Pause();
        }
    }

    public void PlayMusic(string? path = null)
    {
        lock (_lock)
        {
            ThrowIfDisposed();

            // Explicit path: a missing file marks music unavailable, which also disables it, and
            // throws. A path equal to the current one, ignoring case, is not reopened, so Play
            // resumes where a pause left off.
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!CheckMusicAvailability(path))
                    throw new FileNotFoundException("Background music not found: " + path);

                if (!string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    _currentPath = path;
                    _player.Open(new Uri(Path.GetFullPath(path)));
                }
            }
            else if (string.IsNullOrWhiteSpace(_currentPath))
            {
                // With no path and nothing opened yet, the default file is loaded; with no path
                // but a file already open, control falls straight to Play and resumes that file.
                if (!CheckMusicAvailability(DefaultMusicPath))
                    throw new FileNotFoundException("Default music path not found: " + DefaultMusicPath);

                _currentPath = DefaultMusicPath;
                _player.Open(new Uri(Path.GetFullPath(DefaultMusicPath)));
            }

            _player.Play();
        }
    }

    public void StopMusic()
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            _player.Stop();
        }
    }

    private bool CheckMusicAvailability(string? path = null)
    {
        // No path means the default music file. The result updates IsMusicAvailable as a side
        // effect, under the lock when PlayMusic is the caller (the lock is re-entrant).
        var fullPath = string.IsNullOrWhiteSpace(path) ? DefaultMusicPath : path;
        var exists = File.Exists(fullPath);
        IsMusicAvailable = exists;
        return exists;
    }

    /// <summary>
    /// Provides the looping: each time playback ends, the position is rewound to zero and playback
    /// restarts unless the service has been disposed; errors are swallowed.
    /// </summary>
    private void OnMediaEnded(object? sender, EventArgs e)
    {
        lock (_lock)
        {
            if (_disposed) return;
            try
            {
                if (_player != null)
                {
                    _player.Position = TimeSpan.Zero;
                    _player.Play();
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Copies the handler so it cannot change between the null check and the call. From a non-UI
    /// thread the event is posted asynchronously and dropped once shutdown has begun. On the UI
    /// thread, or with no WPF application, it is raised synchronously while the caller still holds
    /// the lock.
    /// </summary>
    private void RaiseIsEnabledChanged()
    {
        var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
        var raiseEvent = IsEnabledChanged;
        if (raiseEvent is null)
            return;

        if (uiDispatcher?.CheckAccess() == false)
        {
            if (uiDispatcher.HasShutdownStarted || uiDispatcher.HasShutdownFinished)
                return;

            _ = uiDispatcher.BeginInvoke(() => raiseEvent(this, EventArgs.Empty));
            return;
        }

        raiseEvent(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same dispatching rules as RaiseIsEnabledChanged, applied to the availability event.
    /// </summary>
    private void RaiseMusicAvailabilityChanged()
    {
        var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
        var raiseEvent = MusicAvailabilityChanged;
        if (raiseEvent is null)
            return;

        if (uiDispatcher?.CheckAccess() == false)
        {
            if (uiDispatcher.HasShutdownStarted || uiDispatcher.HasShutdownFinished)
                return;

            _ = uiDispatcher.BeginInvoke(() => raiseEvent(this, EventArgs.Empty));
            return;
        }

        raiseEvent(this, EventArgs.Empty);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Effective volume is the stored volume when enabled and 0 otherwise, e.g. 0.035 gives 0.035
    /// when enabled and 0 when disabled. On the owning thread it is applied at once. Otherwise it
    /// is queued with the value computed now, and skipped if the service is disposed by the time it
    /// runs or if the dispatcher is shutting down.
    /// </summary>
    private void UpdatePlayerVolume()
    {
        if (_disposed)
            return;

        var targetVolume = _enabled ? _volume : 0;
        if (_playerDispatcher.CheckAccess())
        {
            _player.Volume = targetVolume;
            return;
        }

        if (_playerDispatcher.HasShutdownStarted || _playerDispatcher.HasShutdownFinished)
            return;

        _ = _playerDispatcher.BeginInvoke(() =>
        {
            if (!_disposed)
                _player.Volume = targetVolume;
        });
    }
}
