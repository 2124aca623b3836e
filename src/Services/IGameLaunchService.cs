/*
 * Contract for starting the game with progress reported through the update progress type, and for
 * forced cleanup. The service is disposable, so its owner must dispose it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Services.Update;

namespace GameLauncher.Services;

/// <summary>
///     Defines the contract for launching the game and cleaning up resources.
/// </summary>
public interface IGameLaunchService : IDisposable
{
    /// <summary>
    /// Returns a success flag; offline defaults to false, so callers may omit it.
    /// </summary>
    Task<bool> LaunchAsync(bool multiplayer, IProgress<UpdateProgress> progress, CancellationToken ct,
        bool offline = false);

    /// <summary>
    ///     Forces cleanup of any in-flight launch operations, including aborting the
    ///     launch flow and removing current-user mutexes used by CFLauncher/CFAuction.
    /// </summary>
    /// <param name="terminateGameProcess">
    ///     When true, best-effort attempts to terminate the game process if running.
    /// </param>
    Task ForceCleanupAsync(bool terminateGameProcess = true, CancellationToken ct = default);
}
