/*
 * Contract for the update flow: building a plan, executing it against a base address with
 * progress, checking for pending work, and a single startup entry point.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.ViewModels;

namespace GameLauncher.Services.Update;

/// <summary>
/// RunStartupAsync covers the whole sequence, while BuildPlanAsync and ExecutePlanAsync let a
/// caller split planning from execution and pass the plan between them.
/// </summary>
public interface IUpdateCoordinator
{
    /// <summary>
    ///     Parses and reconciles update operations against the game directory into a plan.
    /// </summary>
    Task<UpdatePlan> BuildPlanAsync(CancellationToken ct);

    /// <summary>
    ///     Executes lists of files to update or delete, and applies INI directives.
    /// </summary>
    Task ExecutePlanAsync(UpdatePlan plan, Uri baseUri, IProgress<UpdateProgress> progress, CancellationToken ct);

    /// <summary>
    ///     Checks if there are pending update operations.
    /// </summary>
    Task<bool> HasPendingUpdatesAsync(CancellationToken ct);

    /// <summary>
    ///     Orchestration entry point: Checks for self update. If available, downloads, applies, and restarts.
    ///     If no self-update, checks if game files need updates and downloads them.
    /// </summary>
    Task RunStartupAsync(IProgress<UpdateProgress> progress, CancellationToken ct);
}
