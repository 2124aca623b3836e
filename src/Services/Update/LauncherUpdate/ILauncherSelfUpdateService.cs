using System;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Services.Update;

namespace GameLauncher.Services.Update.LauncherUpdate;

/// <summary>
///     Service for managing launcher self-updates from the CFLauncher folder on the remote server.
/// </summary>
public interface ILauncherSelfUpdateService
{
    /// <summary>
    ///     Applies updates and restarts.
    /// </summary>
    bool ApplyUpdatesAndRestart();

    /// <summary>
    ///     Checks whether launcher updates are available.
    /// </summary>
    Task<bool> CheckForAvailableUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    ///     Checks if .update_staging/ has files ready (read-only check)
    /// </summary>
    Task<bool> CheckForPendingUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    ///     Downloads updates from CFLauncher folder to .update_staging/
    ///     Does NOT apply them (no file locking) or restart.
    /// </summary>
    Task<bool> DownloadLauncherUpdatesAsync(IProgress<UpdateProgress> progress = null,
        CancellationToken ct = default);
}
