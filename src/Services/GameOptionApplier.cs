/*
 * Applies the player's chosen shader, particle colour, cursor and HUD options to the game folder
 * by running the file operations the settings map to each option name. Each valid index becomes an
 * option name, each name is looked up in OptionsByName, and the operations run in that category
 * order, so a later option can overwrite a file an earlier one placed. A delete removes the target
 * if present, and a copy runs only when source and target hashes differ. A failing operation is
 * logged and skipped, and progress is reported only at the start and the end.
 */
using GameLauncher.Services;
using GameLauncher.Services.Hashing;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using GameLauncher.Services.Helpers;
using GameLauncher.Models;

namespace GameLauncher.Services;

public sealed class GameOptionApplier : IGameOptionApplier
{
    private readonly IFileHashService _hasher;
    private readonly ILogService _log;

    public GameOptionApplier(IFileHashService hasher, ILogService log)
    {
        _hasher = hasher;
        _log = log;
    }

    public async Task ApplySelectionsAsync(
        LauncherSettings s, string gameRoot,
        int shaderIndex, int particleIndex, int cursorIndex, int hudIndex,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // An out-of-range or negative index just leaves that category out; e.g. hudIndex -1, the
        // INI default, adds no HUD name.
        var selectedNames = new List<string>();
        if (shaderIndex >= 0 && shaderIndex < s.ShaderNames.Count)
            selectedNames.Add(s.ShaderNames[shaderIndex]);
        if (s.ParticleColorOptions.Count > 0 && particleIndex >= 0 && particleIndex < s.ParticleColorOptions.Count)
            selectedNames.Add(s.ParticleColorOptions[particleIndex].Name);
        if (s.MouseCursorOptions.Count > 0 && cursorIndex >= 0 && cursorIndex < s.MouseCursorOptions.Count)
            selectedNames.Add(s.MouseCursorOptions[cursorIndex].Name);
        if (s.HudOptions.Count > 0 && hudIndex >= 0 && hudIndex < s.HudOptions.Count)
            selectedNames.Add(s.HudOptions[hudIndex].Name);

        // Names with no OptionsByName entry contribute nothing; the remaining operation lists are
        // flattened in the order the names were added.
        var toUnify = selectedNames
            .Where(n => s.OptionsByName.ContainsKey(n))
            .SelectMany(n => s.OptionsByName[n])
            .ToList();

        progress?.Report(new UpdateProgress(0, 0, "Apply settings..."));

        foreach (var op in toUnify)
        {
            // Checked between operations, so a cancel takes effect before the next file is
            // touched.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Targets may use either slash; both are mapped to the platform separator before
                // being joined with gameRoot.
                var target = op.Target.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                var targetAbs = Path.Combine(gameRoot, target);
                if (op.IsDelete)
                {
                    if (!File.Exists(targetAbs)) continue;
                    FileHelper.SafeDelete(targetAbs);
                    _log.Debug($"Deleted: {op.Target}");
                    continue;
                }

                if (string.IsNullOrEmpty(op.Source))
                {
                    _log.LogWarning($"Source missing: {op.Source}");
                    continue;
                }

                var source = op.Source.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                var sourceAbs = Path.Combine(gameRoot, source);
                if (!File.Exists(sourceAbs))
                {
                    _log.LogWarning($"Source missing: {op.Source}");
                    continue;
                }

                // An existing target whose hash string matches the source, ignoring case, is left
                // alone, so re-applying an unchanged selection copies nothing.
                bool needCopy = true;
                if (File.Exists(targetAbs))
                {
                    var srcHashTask = _hasher.ComputeAsync(sourceAbs, ct);
                    var tgtHashTask = _hasher.ComputeAsync(targetAbs, ct);
                    await Task.WhenAll(srcHashTask, tgtHashTask).ConfigureAwait(false);
                    needCopy = !srcHashTask.Result.Equals(tgtHashTask.Result, StringComparison.OrdinalIgnoreCase);
                }

                if (needCopy)
                {
                    // Missing parent folders are created so a target in a new subdirectory can be
                    // written.
                    var dir = Path.GetDirectoryName(targetAbs);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    FileHelper.SafeCopy(sourceAbs, targetAbs, overwrite: true);
                    _log.Debug($"Copied: {op.Source} → {op.Target}");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError($"Option apply failed ({op.Source ?? "d"} → {op.Target}): {ex.Message}");
            }
        }

        progress?.Report(new UpdateProgress(0, 0, "Settings applied."));
    }
}
