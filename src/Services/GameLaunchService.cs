/*
 * Rebuilds a working copy of the game and runs it: LaunchAsync loads settings alongside the update
 * manifest, resets EXE2 from EXE, applies option files and visual selections, places the
 * executable, builds its switches and then waits for the game to exit. Once EXE2 is recorded in
 * _currentExe2Dir, a finally block hands it to ForceCleanupAsync for deletion. The same field and
 * _gameProcess let Dispose kill a running game and clear the folder. Process start and monitoring
 * are serialized by a one-slot semaphore. After a multiplayer session that exits with code 0, the
 * matching stored account gets a new last-used time.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using GameLauncher.Models;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Helpers;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using GameLauncher.Services.Update.Parser;

namespace GameLauncher.Services;

/// <summary>
/// Encapsulates the pipeline that prepares the game environment and launches Freelancer.exe.
/// Implements <see cref="IDisposable"/> to ensure cleanup of background tasks and resources.
/// </summary>
public class GameLaunchService : IGameLaunchService, IDisposable
{
    private readonly Accounts.IAccountStore _accountStore;
    private readonly IGameOptionApplier _applier;
    private readonly IFreelancerRegistryService _freelancerRegistry;
    private readonly string _gameRoot;  // .. relative to launcher
    private readonly string _iniPath;
    private readonly ILogService _log;
    private readonly IUpdateParser _parser;
    /// <summary>
    /// Holds one slot, so only one call at a time can start and watch a game process in
    /// LaunchGameProcessAsync; Dispose disposes it after the final cleanup.
    /// </summary>
    private readonly SemaphoreSlim _processLock = new(1, 1);
    private readonly IUpdateSource _source;
    private readonly ILauncherIniStore _store;

    /// <summary>
    /// The active EXE2 directory for the currently running game session.
    /// Null when no game is running.
    /// </summary>
    private string? _currentExe2Dir;

    /// <summary>
    /// Guards against concurrent calls to <see cref="Dispose"/>.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Reference to the active game process for proper cleanup.
    /// </summary>
    private Process? _gameProcess;

    /// <summary>
    /// Initializes the core game execution service with necessary dependencies for updating, applying configurations, and launching.
    /// </summary>
    public GameLaunchService(
        ILauncherIniStore store,
        IUpdateSource source,
        IUpdateParser parser,
        IGameOptionApplier applier,
        ILogService log,
        ILauncherOptions options, IFreelancerRegistryService freelancerRegistry,
        Accounts.IAccountStore accountStore)
    {
        _store = store;
        _source = source;
        _parser = parser;
        _applier = applier;
        _log = log;
        _iniPath = options.IniPath;
        // Combining with ".." and resolving gives the parent folder: if options.GameRoot is
        // X\Launcher, this becomes the full path of X. The EXE, EXE2 and DATA\AUDIO paths, option
        // file entries and the applier's root are all resolved against it.
        _gameRoot = Path.GetFullPath(Path.Combine(options.GameRoot, ".."));
        _freelancerRegistry = freelancerRegistry;
        _accountStore = accountStore;
    }

    /// <summary>
    /// Disposes the game launch service and cleans up resources.
    /// </summary>
    public void Dispose()
    {
        // A second call returns here, so the cleanup and the semaphore disposal run only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Force cleanup on dispose to ensure no leftover processes or files
        try
        {
            // Blocks on the async cleanup, which kills a tracked game and deletes a leftover EXE2.
            ForceCleanupAsync(true).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log?.LogError($"Error during GameLaunchService disposal: {ex.Message}");
        }

        _processLock?.Dispose();

        // If a game process is still tracked, clean up its resources.
        _gameProcess?.Dispose();

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Forcefully cleans up all launched game files and processes.
    /// This should be called when the launcher is about to close.
    /// </summary>
    public async Task ForceCleanupAsync(bool terminateGameProcess = true, CancellationToken ct = default)
    {
        try
        {
            _log.LogInfo("Force cleanup initiated...");

            // Terminate game process if requested
            if (terminateGameProcess && _gameProcess is not null)
            {
                try
                {
                    // The kill is skipped for a game that has already exited; the finally below
                    // still disposes it.
                    if (!_gameProcess.HasExited)
                    {
                        _log.LogInfo("Terminating running game process...");
                        _gameProcess.Kill();
                        _gameProcess.WaitForExit(5000); // Wait up to 5 seconds
                        _log.LogInfo("Game process terminated successfully");
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError($"Failed to terminate game process: {ex.Message}");
                }
                finally
                {
                    // Disposing and clearing in finally means a later call neither kills again nor
                    // touches a disposed process, even when Kill threw.
                    _gameProcess?.Dispose();
                    _gameProcess = null;
                }
            }

            // Clean up the EXE2 directory if it exists
            if (_currentExe2Dir is not null && Directory.Exists(_currentExe2Dir))
            {
                try
                {
                    // Uses CancellationToken.None so a cancelled launch cannot interrupt the
                    // deletion it triggers.
                    await PerformCleanupAsync(_currentExe2Dir, CancellationToken.None).ConfigureAwait(false);
                    // PerformCleanupAsync logs failures instead of throwing, so the path is
                    // cleared once it returns even if the folder survived; the next launch finds
                    // the folder and passes it to PrepareWorkingDirectoryAsync.
                    _currentExe2Dir = null;
                }
                catch (Exception ex)
                {
                    _log.LogError($"Failed to clean up during force cleanup: {ex.Message}");
                }
            }

            _log.LogInfo("Force cleanup completed");
        }
        catch (Exception ex)
        {
            _log.LogError($"Unexpected error during force cleanup: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads updates, applies assets, builds the command-line arguments, and
    /// starts <c>Freelancer.exe</c> from the cleaned-up <c>EXE2</c> directory.
    /// </summary>
    /// <param name="multiplayer">True to disable the campaign server (multiplayer mode).</param>
    /// <param name="progress">Optional progress receiver.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="offline">When <c>true</c>, the online update manifest is skipped so the game can be launched without a network connection.</param>
    /// <returns><c>true</c> when the game was launched successfully.</returns>
    public async Task<bool> LaunchAsync(bool multiplayer, IProgress<UpdateProgress>? progress, CancellationToken ct, bool offline = false)
    {
        // Each report gives the eight launch steps as the total and the current step as processed.
        // The numbers shift when no old EXE2 exists: the copy message is then step 2, otherwise step 3.
        const int launchSteps = 8;
        var step = 0;

        // 1. Read settings + 2. Parse manifest (parallel - both are independent)
        progress?.Report(new UpdateProgress(launchSteps, ++step, "Accessing ship's memory banks..."));

        // The settings load starts first so it runs alongside the manifest download.
        var iniTask = _store.LoadAsync(_iniPath, ct);
        Stream? updateStream = null;

        if (!offline)
        {
            Task<Stream> dlTask = _source.GetUpdateDatAsync(ct);
            try
            {
                // WhenAll throws if either task fails, so the handler below also sees a failed
                // settings load; that failure is raised again when iniTask is awaited further
                // down, ending the launch before EXE2 is touched.
                await Task.WhenAll(iniTask, dlTask).ConfigureAwait(false);
                updateStream = dlTask.Result;
            }
            catch (Exception ex)
            {
                _log.LogWarning($"Could not load update manifest (offline?): {ex.Message}. Falling back to singleplayer launch without manifest.");
                // In multiplayer a failed download ends the launch with false before anything on
                // disk changes; singleplayer goes on with no stream.
                if (multiplayer)
                {
                    _log.LogError("Cannot launch multiplayer while offline.");
                    return false;
                }
            }
        }
        else
        {
            _log.LogInfo("Offline mode: skipping manifest download, using empty manifest.");
        }

        // In offline mode iniTask has not been awaited yet, so this either takes the finished
        // result directly or waits for it; a faulted load throws here.
        var settings = iniTask.IsCompletedSuccessfully
            ? iniTask.Result
            : await iniTask.ConfigureAwait(false);

        // 2b. Write the per-window aspect ratio script.
        if (!await AspectRatioScriptSync.TryApplyAsync(_gameRoot, settings.AspectRatio, _log, ct)
                .ConfigureAwait(false))
        {
            // This return, like the ones before it, happens before EXE2 is recorded, so no cleanup
            // runs for it; only the downloaded manifest stream is closed.
            if (updateStream is not null)
                await updateStream.DisposeAsync().ConfigureAwait(false);
            return false;
        }

        UpdateManifest manifest;
        if (updateStream is not null)
        {
            // await using disposes the downloaded stream once parsing ends, also when the parser
            // throws.
            await using (updateStream)
            {
                manifest = await _parser.ParseAsync(updateStream, ct).ConfigureAwait(false);
            }
        }
        else
        {
            manifest = new UpdateManifest([], [], string.Empty);
        }

        // EXE is only read from; EXE2 is rebuilt from it for each launch and removed after the
        // game exits.
        var sourceDir = Path.Combine(_gameRoot, "EXE");
        var exe2Dir = Path.Combine(_gameRoot, "EXE2");

        // Forcefully delete old EXE2 directory. Retry quickly while Windows releases locks,
        // then fall back to reusing the directory if a transient external handle remains.
        if (Directory.Exists(exe2Dir))
        {
            progress?.Report(new UpdateProgress(launchSteps, ++step, "Purging old flight logs..."));
            // Returns false only when a leftover EXE2 can neither be deleted nor pruned, or EXE is
            // missing.
            var preparedDirectory = await PrepareWorkingDirectoryAsync(sourceDir, exe2Dir, ct).ConfigureAwait(false);
            if (!preparedDirectory)
            {
                return false;
            }
        }

        // Store the exe2Dir for cleanup
        _currentExe2Dir = exe2Dir;

        // _currentExe2Dir is set just before this try, so every exit from it, including the early
        // false returns, reaches the finally block that deletes EXE2.
        try
        {
            // Pipeline independent steps: file copy, option application, and game option settings
            progress?.Report(new UpdateProgress(launchSteps, ++step, "Initializing jump drive sequence..."));

            try
            {
                // When EXE2 was reused, this copy overwrites the files that PruneStaleEntries
                // kept.
                await CopyDirectoryFastAsync(sourceDir, exe2Dir, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The handler catches every exception, cancellation included, so a cancel during
                // the copy ends in false here rather than in the OperationCanceledException
                // handler below.
                _log.LogError($"Failed to copy from {"EXE"} to {"EXE2"}: {ex.Message}");
                return false;
            }

            progress?.Report(new UpdateProgress(launchSteps, ++step, "Configuring shield harmonics..."));

            // The settings hold these as integers; any non-zero value counts as enabled.
            var useLowRes = settings.UseLowRes != 0;
            var openSp = settings.OpenSP != 0;
            // Option files are applied only after the copy has finished, and their paths resolve
            // against _gameRoot rather than EXE2.
            await ApplyGameOptionSettingsAsync(multiplayer, useLowRes, openSp, ct).ConfigureAwait(false);

            progress?.Report(new UpdateProgress(launchSteps, ++step, "Loading custom weapon loadout..."));

            // Receives the game root, not EXE2, together with the active shader, particle color,
            // mouse cursor and HUD selections from the settings.
            await _applier.ApplySelectionsAsync(settings, _gameRoot, settings.ActiveShader,
                settings.ActiveParticleColor, settings.ActiveMouseCursor, settings.ActiveHudOption, progress, ct).ConfigureAwait(false);

            progress?.Report(new UpdateProgress(launchSteps, ++step, "Encrypting neural net access codes..."));

            // Must follow the directory copy, which skips the executable, and precede the
            // existence check below, which catches a missing source file.
            CopyHiddenGameFile(multiplayer, exe2Dir, ct);

            var exePath = Path.Combine(exe2Dir, "Freelancer.exe");
            // Fails when CopyHiddenGameFile placed nothing and no reused copy remains; EXE2 is
            // still removed by the finally block.
            if (!File.Exists(exePath))
            {
                _log.LogError($"Game executable not found: {exePath}");
                return false;
            }

            progress?.Report(new UpdateProgress(launchSteps, ++step, "Plotting trade lane coordinates..."));

            // Built only after all file work, from the manifest switches and the window and aspect
            // toggles.
            var args = BuildLaunchArguments(manifest, settings);

            progress?.Report(new UpdateProgress(launchSteps, ++step, "Engaging cruise engines - see you in space..."));

            await Task.Yield(); // Allow progress message to get processed

            // Does not return until the game exits, so everything after this runs after the
            // session has ended.
            var launched = await LaunchGameProcessAsync(exePath, args, exe2Dir, progress, ct).ConfigureAwait(false);

            // launched is true only when the game started and exited with code 0, so the timestamp
            // is written after the session ends and never for a failed start.
            if (launched && multiplayer)
            {
                // Update LastUsedAtUtc for the account matching the MP nickname in Registry
                try
                {
                    var accounts = await _accountStore.LoadAsync(CancellationToken.None).ConfigureAwait(false);
                    // The active multiplayer name comes from the registry service, not from the
                    // launcher settings.
                    var currentMp = _freelancerRegistry.ReadMpAccountName();
                    if (!string.IsNullOrWhiteSpace(currentMp))
                    {
                        // == is an exact, case-sensitive comparison, and only the first account
                        // with that name is updated.
                        var matched = accounts.Accounts.FirstOrDefault(a => a.MpAccountName == currentMp);
                        if (matched is not null)
                        {
                            matched.LastUsedAtUtc = DateTime.UtcNow;
                            // Saves the whole list back with the InstallKey loaded alongside it;
                            // CancellationToken.None keeps a late cancellation from skipping the
                            // save. Any error here is only a warning and does not change the
                            // result.
                            await _accountStore.SaveAsync(accounts.Accounts, accounts.InstallKey,
                                CancellationToken.None).ConfigureAwait(false);
                            _log.LogInfo($"Updated LastUsed for account: {matched.DisplayName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning($"Could not update LastUsed timestamp after multiplayer launch: {ex.Message}");
                }
            }

            // true means the game started and later exited with code 0.
            return launched;
        }
        catch (OperationCanceledException)
        {
            _log.LogInfo("Launch operation was cancelled");
            // With the default terminate flag this kills any process still held in _gameProcess
            // and deletes EXE2 before the cancellation is rethrown to the caller.
            await ForceCleanupAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // After this handler and the cancellation handler, the finally block calls
            // ForceCleanupAsync again without killing; by then _currentExe2Dir is normally
            // cleared, so it only logs.
            _log.LogError($"Launch operation failed: {ex.Message}");
            await ForceCleanupAsync().ConfigureAwait(false);
            return false;
        }
        finally
        {
            // Clean up the EXE2 directory after the game finishes using the safe method with CancellationToken.None.
            // This guarantees cleanup happens reliably, even if the launcher gets cancelled right after the game.
            await ForceCleanupAsync(false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the command-line argument string from the manifest's fixed arguments
    /// and the user-selected launch toggles.
    /// </summary>
    private static string BuildLaunchArguments(UpdateManifest manifest, LauncherSettings settings)
    {
        // The manifest switches form the base; after trimming, whitespace-only input counts as
        // empty for the fast path.
        var baseArgs = manifest.FlArguments.AsSpan().Trim();
        var needsWindow = settings.WindowMode != 0;
        var needsAspect = settings.AdjDesktopRes != 0;

        // Fast path: no toggles selected and no base args
        if (!needsWindow && !needsAspect && baseArgs.IsEmpty)
        {
            return string.Empty;
        }

        // Parse base args to check for existing -w and -dx tokens
        var tokenRanges = new Range[32];
        // Splits into at most 32 ranges; with more tokens, the last range covers the rest of the
        // string, so that tail is copied as one piece and a -w or -dx inside it is not recognised.
        var tokenCount = baseArgs.Split(tokenRanges, ' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var hasW = false;
        var hasDx = false;

        // Pre-calculate capacity for StringBuilder
        var estimatedCapacity = baseArgs.Length + 8; // base + separator + "-dx"
        // Only an initial size, with room for one appended switch; the builder grows if both -w
        // and -dx are added.
        var sb = new StringBuilder(estimatedCapacity);

        for (var i = 0; i < tokenCount; i++)
        {
            var tokenRange = tokenRanges[i];
            var token = baseArgs[tokenRange];

            // Tokens match case-insensitively, a matched token keeps its original casing, and
            // repeated -w tokens are all kept while the toggle is on.
            if (token.Equals("-w", StringComparison.OrdinalIgnoreCase))
            {
                hasW = true;
                if (!needsWindow)
                {
                    continue; // Drop when the toggle is off
                }
            }
            else if (token.Equals("-dx", StringComparison.OrdinalIgnoreCase))
            {
                hasDx = true;
                if (!needsAspect)
                {
                    continue; // Drop when the toggle is off
                }
            }

            // Separators go only between tokens, so the result has no leading or trailing space.
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(token);
        }

        // Append missing -w if needed
        if (needsWindow && !hasW)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append("-w");
        }

        // Append missing -dx if needed
        if (needsAspect && !hasDx)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append("-dx");
        }

        // For base "-x -W" with WindowMode 1 and AdjDesktopRes 0, -W is kept, hasW stops a second
        // -w, and the result is "-x -W"; with both toggles off it is "-x". Empty base with both on
        // gives "-w -dx".
        return sb.ToString();
    }

    /// <summary>
    /// Prepares the destination game directory by deleting any existing content.
    /// </summary>
    /// <param name="sourceDir">The source directory to reference copying types from.</param>
    /// <param name="targetDir">The target directory to prepare.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if preparation succeeded; false on failed reset.</returns>
    private async Task<bool> PrepareWorkingDirectoryAsync(string sourceDir, string targetDir, CancellationToken ct)
    {
        // LaunchAsync calls this only for an existing folder; a missing one needs no preparation.
        if (!Directory.Exists(targetDir))
        {
            return true;
        }

        try
        {
            await DeleteDirectoryWithRetriesAsync(targetDir, ct).ConfigureAwait(false);
            _log.LogInfo("Deleted existing EXE2 directory before launch.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any failure other than cancellation becomes a warning, and the method then tries to
            // reuse the directory instead of deleting it.
            _log.LogWarning($"Could not fully delete EXE2 before launch: {ex.Message}. Reusing the directory after pruning stale files.");
        }

        // A delete that threw may still have removed the folder, so existence is checked again.
        if (!Directory.Exists(targetDir))
        {
            return true;
        }

        // Pruning needs EXE as the reference tree; without it the launch cannot go on.
        if (!Directory.Exists(sourceDir))
        {
            _log.LogError($"Source directory not found: {sourceDir}");
            return false;
        }

        try
        {
            // Runs the recursive prune on the thread pool; a cancellation propagates to
            // LaunchAsync.
            await Task.Run(() => PruneStaleEntries(sourceDir, targetDir, ct), ct).ConfigureAwait(false);
            _log.LogInfo("Prepared existing EXE2 directory for reuse.");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError($"Failed to prepare existing EXE2 directory: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Makes at most three tries: the first two failures with IOException or
    /// UnauthorizedAccessException wait 200 ms and then 400 ms. The third such failure, any other
    /// exception type, or a cancellation propagates to PrepareWorkingDirectoryAsync.
    /// </summary>
    private static async Task DeleteDirectoryWithRetriesAsync(string directoryPath, CancellationToken ct)
    {
        // Retry up to 3 times with short delays to handle locked files
        for (var attempt = 0; attempt < 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await Task.Run(() => FileHelper.SafeDeleteDirectory(directoryPath), ct).ConfigureAwait(false);
                return; // Success
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 2)
            {
                // File is locked, wait briefly and retry
                await Task.Delay(200 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }

        // Final attempt - let exception propagate if it fails
        await Task.Run(() => FileHelper.SafeDeleteDirectory(directoryPath), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks target and source in step. At each level, target files and subdirectories whose names,
    /// compared case-insensitively, are missing from the matching source level are deleted, and
    /// surviving subdirectories are visited recursively. Files still present in the source are kept
    /// for the copy to overwrite, and single delete failures are logged and skipped.
    /// </summary>
    private void PruneStaleEntries(string sourceDir, string targetDir, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (!Directory.Exists(targetDir))
        {
            return;
        }

        // A missing source level yields an empty set, so every file at this target level counts as
        // stale.
        var sourceFileNames = Directory.Exists(sourceDir)
            ? Directory.EnumerateFiles(sourceDir)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Remove files in target that don't exist in the source directory anymore
        foreach (var file in Directory.EnumerateFiles(targetDir))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(file);
            if (!sourceFileNames.Contains(name))
            {
                try
                {
                    FileHelper.SafeDelete(file);
                }
                catch (Exception ex)
                {
                    _log.LogWarning($"Could not delete stale file '{file}': {ex.Message}");
                }
            }
        }

        // Maps each source subdirectory name to its full path, which becomes the source side of
        // the recursive call.
        var sourceDirectories = Directory.Exists(sourceDir)
            ? Directory.EnumerateDirectories(sourceDir)
                .ToDictionary(Path.GetFileName, name => name, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Recursively prune subdirectories
        foreach (var targetSubDir in Directory.EnumerateDirectories(targetDir))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(targetSubDir);
            if (!sourceDirectories.TryGetValue(name, out var sourceSubDir))
            {
                try
                {
                    FileHelper.SafeDeleteDirectory(targetSubDir);
                }
                catch (Exception ex)
                {
                    _log.LogWarning($"Could not delete stale directory '{targetSubDir}': {ex.Message}");
                }
                continue;
            }

            // Recursion only reaches subdirectories that exist on both sides, so the source
            // argument always exists here.
            PruneStaleEntries(sourceSubDir, targetSubDir, ct);
        }
    }

    /// <summary>
    /// Recursively collects all file paths from source directory and prepares target paths.
    /// This method is called once to avoid multiple recursive traversals.
    /// </summary>
    /// <param name="sourceDir">The source directory to copy from.</param>
    /// <param name="targetDir">The target directory to write to.</param>
    /// <param name="files">The list to populate with (sourcePath, targetPath) tuples.</param>
    private static void CollectFilesRecursive(string sourceDir, string targetDir, List<(string source, string target)> files)
    {
        // Creating each target directory during the walk means the parallel copy only writes
        // files, and empty source directories still appear in the target.
        Directory.CreateDirectory(targetDir);

        // Collect all files in current directory
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var ext = Path.GetExtension(file);
            // Files ending in .bak or .tmp, in any letter case, are never queued for copying.
            if (string.Equals(ext, ".bak", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Combine paths using spans to avoid intermediate allocations
            var fileNameSpan = Path.GetFileName(file.AsSpan());
            // Each pair keeps the relative layout: a file at EXE\sub\a.dll maps to EXE2\sub\a.dll.
            var targetPath = Path.Join(targetDir, fileNameSpan);
            files.Add((file, targetPath));
        }

        // Recursively collect from subdirectories
        foreach (var subDir in Directory.EnumerateDirectories(sourceDir))
        {
            var dirNameSpan = Path.GetFileName(subDir.AsSpan());
            var subTargetDir = Path.Join(targetDir, dirNameSpan);
            CollectFilesRecursive(subDir, subTargetDir, files);
        }
    }

    /// <summary>
    /// Copies a single file with explicit source and target paths, respecting filtering rules.
    /// Includes retry logic to handle transient locked files.
    /// </summary>
    private static void CopyFileOptimized(string sourceFile, string targetFile)
    {
        var fileNameSpan = Path.GetFileName(sourceFile.AsSpan());

        // The game executable is never copied from the source tree; CopyHiddenGameFile writes it
        // after this copy has finished.
        if (fileNameSpan.Equals("Freelancer.exe".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return; // Skip this file as it will be handled by CopyHiddenGameFile
        }

        // A source file that vanished after it was collected is skipped without logging.
        if (!File.Exists(sourceFile))
        {
            return;
        }

        // Retry up to 3 times to handle transient locked files
        const int maxRetries = 3;

        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                FileHelper.EnsureWritable(targetFile);

                // The FileNotFoundException handler comes first because that type derives from
                // IOException; it ends the method silently, while other I/O errors reach the
                // handler below.
                File.Copy(sourceFile, targetFile, overwrite: true);
                return; // Success
            }
            catch (FileNotFoundException)
            {
                // File was removed before we could copy (race condition in parallel copy)
                // Silently skip - don't log noise for this
                return;
            }
            catch (IOException) when (attempt < maxRetries)
            {
                // File is locked, wait briefly and retry
                Thread.Sleep(100 * (attempt + 1)); // 100, 200, 300 ms
            }
        }
    }

    /// <summary>
    /// Applies two option files from DATA\AUDIO. Multiplayer wins over openSp: multiplayer=true
    /// picks canis0r.utf whatever openSp is, multiplayer=false with openSp=true picks canis0.utf,
    /// both false picks canis0n.utf. useLowRes picks LowRes.utf, otherwise HighRes.utf. Both files
    /// run at once, so their entries may apply in any order relative to each other.
    /// </summary>
    private async Task ApplyGameOptionSettingsAsync(bool multiplayer, bool useLowRes, bool openSp, CancellationToken ct)
    {
        var audioDir = Path.Combine(_gameRoot, "DATA", "AUDIO");
        var optionFilePath = Path.Combine(audioDir,
            multiplayer ? "canis0r.utf" :
            openSp ? "canis0.utf" :
            "canis0n.utf"); // Singleplayer
        var globalOptionFilePath = Path.Combine(audioDir, useLowRes ? "LowRes.utf" : "HighRes.utf");
        // Apply both option files in parallel since they're independent
        await Task.WhenAll(
            CopyFilesFromOptionFileAsync(optionFilePath, ct),
            CopyFilesFromOptionFileAsync(globalOptionFilePath, ct)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the whole tree in two phases: one recursive walk that collects pairs and creates
    /// every directory, then a parallel copy of the files. A missing source is logged and thrown as
    /// DirectoryNotFoundException, which LaunchAsync turns into false.
    /// </summary>
    private async Task CopyDirectoryFastAsync(string sourceDir, string targetDir, CancellationToken ct)
    {
        if (!Directory.Exists(sourceDir))
        {
            _log.LogError($"Source directory not found: {sourceDir}");
            throw new DirectoryNotFoundException($"Source directory not found: {sourceDir}");
        }

        var stopwatch = Stopwatch.StartNew();

        Directory.CreateDirectory(targetDir);

        // Collect all files once (recursive traversal happens here, not in parallel loop)
        var filesToCopy = new List<(string source, string target)>();
        CollectFilesRecursive(sourceDir, targetDir, filesToCopy);

        _log.LogInfo($"Copying {filesToCopy.Count} files from EXE to EXE2...");

        // Use a sensible parallelism level: between 1 and 2x CPU cores
        // This caps at reasonable levels and avoids creating too many threads
        var maxDegreeOfParallelism = Math.Clamp(filesToCopy.Count, 1, Environment.ProcessorCount * 2);

        // For 1000 files on an 8-core machine the clamp gives 16 workers; for 3 files it gives 3,
        // and for an empty tree it still gives 1.
        _log.LogInfo($"Using {maxDegreeOfParallelism} parallel threads for file copy operation");

        // Use Parallel.ForEach for true parallel file copying
        await Task.Run(() =>
        {
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = maxDegreeOfParallelism,
                CancellationToken = ct
            };

            Parallel.ForEach(filesToCopy, parallelOptions, (file) =>
            {
                ct.ThrowIfCancellationRequested();
                // An exception from a copy ends the loop and leaves this method, so one file that
                // cannot be copied fails the whole launch in LaunchAsync.
                CopyFileOptimized(file.source, file.target);
            });
        }, ct).ConfigureAwait(false);

        stopwatch.Stop();

        _log.LogInfo($"Successfully copied all files from EXE to EXE2 in {stopwatch.ElapsedMilliseconds} ms ({stopwatch.Elapsed.TotalSeconds:F2} seconds)");
    }

    /// <summary>
    /// Reads an option file of '|'-separated lines and applies each as a file operation relative to
    /// _gameRoot. A first field of "d" deletes the path in the second field; any other first field
    /// copies the second field's path onto the third's. All lines are parsed first, then run up to
    /// four at a time, so they are not applied in file order.
    /// </summary>
    private async Task CopyFilesFromOptionFileAsync(string optionFilePath, CancellationToken ct)
    {
        // A missing option file is not an error; nothing changes.
        if (!File.Exists(optionFilePath))
        {
            return;
        }

        var fileLines = File.ReadAllLines(optionFilePath);
        if (fileLines.Length == 0)
        {
            return;
        }

        // Prepare batch operations
        var fileOperations = new List<(string targetPath, Action copyAction)>(fileLines.Length);

        foreach (var line in fileLines)
        {
            ct.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Empty fields are dropped and the rest trimmed, so " x | src.ini | dst.ini " gives
            // three fields, while "x||src.ini" gives only two and is rejected as a copy line.
            var parts = line.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 2)
            {
                continue;
            }

            const int sourceIdx = 1;
            const int targetIdx = 2;

            // The comparison is ordinal and case-sensitive, so a first field of "D" makes a copy
            // line.
            if (parts[0] != "d")
            {
                // A copy line needs both a source and a target field; with only two fields it is
                // skipped without a log entry.
                if (parts.Length < targetIdx + 1)
                {
                    continue;
                }

                var sourcePath = Path.GetFullPath(Path.Combine(_gameRoot, parts[sourceIdx]));
                var targetPath = Path.GetFullPath(Path.Combine(_gameRoot, parts[targetIdx]));

                // The copy is only queued here as a closure; the source is checked when it runs,
                // not while parsing.
                fileOperations.Add((targetPath, () =>
                {
                    try
                    {
                        // A missing source is logged as a warning and skipped, leaving any
                        // existing target as it is.
                        if (!File.Exists(sourcePath))
                        {
                            _log.LogWarning($"Source file not found for option: {sourcePath}");
                            return;
                        }

                        var targetDir = Path.GetDirectoryName(targetPath);
                        if (!Directory.Exists(targetDir))
                        {
                            Directory.CreateDirectory(targetDir!);
                        }

                        FileHelper.SafeCopy(sourcePath, targetPath, true);
                        _log.Debug($"Copied option file: {sourcePath} -> {targetPath}");
                    }
                    catch (IOException ex)
                    {
                        _log.LogError($"IO error while copying: {ex.Message}");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _log.LogError($"Access denied: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"Failed to copy option file: {ex.Message}");
                    }
                }));
            }
            else
            {
                // A delete line takes its second field as the path to remove; any further fields
                // are ignored.
                var targetPath = Path.GetFullPath(Path.Combine(_gameRoot, parts[sourceIdx]));

                fileOperations.Add((targetPath, () =>
                {
                    try
                    {
                        FileHelper.SafeDelete(targetPath);
                        _log.Debug($"Deleted option file: {targetPath}");
                    }
                    catch (IOException ex)
                    {
                        _log.LogError($"IO error while deleting: {ex.Message}");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _log.LogError($"Access denied: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"Failed to delete option file: {ex.Message}");
                    }
                }));
            }
        }

        if (fileOperations.Count == 0)
        {
            return;
        }

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = 4,
            CancellationToken = ct
        };

        // Each action catches its own exceptions, so one failed entry does not stop the others;
        // only cancellation through ct ends the loop early.
        await Parallel.ForEachAsync(
            fileOperations,
            parallelOptions,
            (operation, token) =>
            {
                operation.copyAction();
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Places the game executable in EXE2 by copying ambienteA.utf for multiplayer or ambienteB.utf
    /// otherwise from DATA\AUDIO to the executable path. Every failure, a missing source included,
    /// is logged and swallowed, so the executable check in LaunchAsync is what stops a launch
    /// without it.
    /// </summary>
    private void CopyHiddenGameFile(bool multiplayer, string exe2Dir, CancellationToken ct)
    {
        var hiddenGameFileName = multiplayer ? "ambienteA.utf" : "ambienteB.utf";
        var hiddenGameFile = Path.Combine(_gameRoot, "DATA", "AUDIO", hiddenGameFileName);

        if (!File.Exists(hiddenGameFile))
        {
            _log.LogWarning($"Hidden game file not found for option: {multiplayer}");
            return; // File not found, skip copying
        }

        var gameExePath = Path.Combine(exe2Dir, "Freelancer.exe");
        var gameExeDir = Path.GetDirectoryName(gameExePath);

        try
        {
            if (!Directory.Exists(gameExeDir))
            {
                Directory.CreateDirectory(gameExeDir!);
            }

            // Runs after CopyDirectoryFastAsync, which leaves this path alone, so nothing else
            // writes the executable during the launch.
            FileHelper.SafeCopy(hiddenGameFile, gameExePath, true);
            _log.Debug($"Copied hidden game file: {hiddenGameFile} -> {gameExePath}");
        }
        catch (IOException ex)
        {
            _log.LogError($"IO error while copying hidden game file: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.LogError($"Access denied while copying hidden game file: {ex.Message}");
        }
        catch (Exception ex)
        {
            _log.LogError($"Failed to copy hidden game file: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts the executable with EXE2 as working directory and waits for it to exit, holding
    /// _processLock for the whole session. A start that yields no process or throws gives false,
    /// and a cancellation kills the game before it is rethrown.
    /// </summary>
    private async Task<bool> LaunchGameProcessAsync(string exePath, string args, string exe2Dir, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // If ct is cancelled while waiting here, the exception leaves before the try, so Release
        // is not called for a slot that was never taken.
        await _processLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // On Windows UseShellExecute starts the file through the shell; elsewhere the file is
            // started directly.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args,
                WorkingDirectory = exe2Dir,
                UseShellExecute = OperatingSystem.IsWindows()
            };

            Process? process = null;
            try
            {
                process = Process.Start(psi);
                if (process is null)
                {
                    _log.LogError("Failed to start game process: Process.Start returned null");
                    return false;
                }

                process.EnableRaisingEvents = true;
                // Tracking the process lets ForceCleanupAsync and Dispose kill the game while this
                // method is still waiting.
                _gameProcess = process; // Track the process for cleanup
                _log.Debug($"Game launched: Freelancer.exe {args}");

                // Wait for the game process to exit to ensure cleanup after game closure
                await process.WaitForExitAsync(ct).ConfigureAwait(false);

                _log.LogInfo($"Game process exited with code: {process.ExitCode}");
                _gameProcess = null; // Clear reference after process exits
                // Exit code 1, for example, returns false, and LaunchAsync then skips the account
                // update.
                return process.ExitCode == 0;
            }
            catch (OperationCanceledException)
            {
                _log.LogInfo("Game launch was cancelled by user");

                // If the process is still running, terminate it before disposing
                try
                {
                    if (process is not null && !process.HasExited)
                    {
                        _log.LogInfo("Terminating running game process due to cancellation...");
                        process.Kill();

                        // Bounds the wait after Kill to five seconds; a timeout is only logged and
                        // the cancellation is still rethrown.
                        using var killWaitCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        try
                        {
                            await process.WaitForExitAsync(killWaitCts.Token).ConfigureAwait(false);
                            _log.LogInfo("Game process terminated successfully");
                        }
                        catch (OperationCanceledException)
                        {
                            _log.LogWarning("Game process did not exit within 5 s after Kill()");
                        }
                    }
                }
                catch (Exception killEx)
                {
                    _log.LogError($"Failed to terminate game process: {killEx.Message}");
                }
                finally
                {
                    _gameProcess = null;
                }

                throw; // Re-throw to preserve cancellation behavior
            }
            catch (Exception ex)
            {
                // Other failures from starting or waiting are logged and reported as false instead
                // of thrown.
                _log.LogError($"Failed to start or monitor game: {ex.Message}");
                return false;
            }
            finally
            {
                // Dispose process if it still exists (should be null after normal exit or cancellation handles it)
                process?.Dispose();
            }
        }
        finally
        {
            // Runs on every path out of the inner try, the rethrown cancellation included. After
            // Dispose the lock is already disposed and is not released.
            if (!_disposed)
                _processLock.Release();
        }
    }

    /// <summary>
    /// Deletes EXE2 in up to five attempts. The first four failures with IOException or
    /// UnauthorizedAccessException back off before retrying; the fifth such failure, or any other
    /// exception, is logged and ends the loop. Nothing is thrown to the caller; every failure ends
    /// as a warning.
    /// </summary>
    private async Task PerformCleanupAsync(string exe2Dir, CancellationToken ct)
    {
        _log.LogInfo("Starting post-game cleanup...");

        // Clean up the EXE2 directory
        try
        {
            if (Directory.Exists(exe2Dir))
            {
                var deleted = false;
                for (var attempt = 0; attempt < 5 && !deleted; attempt++)
                {
                    try
                    {
                        await Task.Run(() => FileHelper.SafeDeleteDirectory(exe2Dir), ct).ConfigureAwait(false);
                        deleted = true;
                        _log.Debug("Cleaned up EXE2 directory after game exit");
                    }
                    catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 4)
                    {
                        // Exponential backoff with jitter: base 250 ms * 2^attempt, ±20 % jitter
                        var baseMs = 250 * (1 << attempt);
                        // NextDouble lies in [0, 1), so the factor lies in [-1, 1) and the jitter
                        // within ±20 % of the base. Bases run 250, 500, 1000 and 2000 ms; for
                        // attempt 1 the base is 500 and the delay lands between about 400 and 600
                        // ms.
                        var jitter = (int)(baseMs * 0.2 * ((Random.Shared.NextDouble() * 2) - 1));
                        var delayMs = Math.Max(1, baseMs + jitter);

                        // The denominator counts the four retries, not the five attempts.
                        _log.LogWarning($"Cleanup retry {attempt + 1}/4: {ex.GetType().Name} – {ex.Message} (retrying in {delayMs} ms)");
                        await Task.Delay(delayMs, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Reached on the fifth failure, because the filter above needs attempt <
                        // 4, and at once for any other exception type.
                        _log.LogWarning($"Failed to clean up directory: {ex.Message}");
                        break;
                    }
                }

                // deleted stays false after a break or after the attempts run out, so every
                // unsuccessful run ends with this warning.
                if (!deleted)
                {
                    _log.LogWarning("Cleanup failed after 5 attempts: Directory could not be deleted.");
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning($"Failed to clean up directory: {ex.Message}");
        }

        _log.LogInfo("Post-game cleanup completed");
    }
}
