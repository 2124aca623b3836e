/*
 * Contract that applies the chosen shader, particle colour, cursor and HUD entries, each given as
 * an index, to a game folder, with progress and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;
using GameLauncher.Services.Update;

namespace GameLauncher.Services;

public interface IGameOptionApplier
{
    Task ApplySelectionsAsync(
        LauncherSettings s,
        string gameRoot,
        int shaderIndex,
        int particleIndex,
        int cursorIndex,
        int hudIndex,
        IProgress<UpdateProgress> progress,
        CancellationToken ct);
}
