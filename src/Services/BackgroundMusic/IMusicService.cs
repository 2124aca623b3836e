/*
 * Contract for background music with enable and volume properties, play, pause and stop calls, and
 * events for enabled and availability changes. Callers must dispose it.
 */
using System;

namespace GameLauncher.Services.BackgroundMusic;

public interface IMusicService : IDisposable
{
    /// <summary>
    ///     Gets or sets a value indicating whether background music is enabled.
    ///     Automatically begins playback when enabled.
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    ///     Gets a value indicating whether background music is available.
    /// </summary>
    bool IsMusicAvailable { get; }

    /// <summary>
    ///     Gets or sets the playback volume (0.0 - 1.0).<br />
    ///     If music is disabled, the value is ignored.
    /// </summary>
    double Volume { get; set; }

    event EventHandler IsEnabledChanged;

    event EventHandler MusicAvailabilityChanged;

    void PauseMusic();

    /// <summary>
    /// The path is optional; null is passed when the caller gives none.
    /// </summary>
    void PlayMusic(string path = null);

    void StopMusic();
}
