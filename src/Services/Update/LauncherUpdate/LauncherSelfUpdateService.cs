using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using GameLauncher.Constants;
using GameLauncher.Models;
using GameLauncher.Services.Hashing;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update.Download;
using GameLauncher.Services.Update.IniFileService;
using GameLauncher.Services.Update.Parser;

namespace GameLauncher.Services.Update.LauncherUpdate
{
    /// <summary>
    /// Service for checking, downloading, and preparing launcher self-updates.
    /// Updates are applied on next restart to avoid file lock issues.
    /// </summary>
    public sealed class LauncherSelfUpdateService : ILauncherSelfUpdateService
    {
        private static readonly char[] BatchUnsafeChars = ['"', '%', '&', '|', '<', '>', '^', '\r', '\n'];

        private readonly IUpdateSource _source;
        private readonly IUpdateParser _parser;
        private readonly IFileHashService _hasher;
        private readonly IFileDownloader _downloader;
        private readonly ILogService _log;
        private readonly IIniDirectiveEvaluator _iniEval;

        private readonly string _updateStagingPath;
        private readonly string _launcherExePath;
        private readonly string _launcherRoot;

        public LauncherSelfUpdateService(
            IUpdateSource source,
            IUpdateParser parser,
            IFileHashService hasher,
            IFileDownloader downloader,
            ILogService log,
            IIniDirectiveEvaluator iniEval,
            string? launcherExePath = null)
        {
            _source = source;
            _parser = parser;
            _hasher = hasher;
            _downloader = downloader;
            _log = log;
            _iniEval = iniEval;

            _launcherExePath = launcherExePath ?? Environment.ProcessPath ??
                                 Process.GetCurrentProcess().MainModule?.FileName ??
                                 "GameLauncher.exe";
            _launcherRoot = Path.GetDirectoryName(_launcherExePath) ?? AppContext.BaseDirectory;
            _updateStagingPath = Path.Combine(_launcherRoot, ".update_staging");
        }

        /// <summary>
        /// Returns true if the value can be written into the update batch script without altering its commands.
        /// </summary>
        private static bool IsSafeForBatch(string value)
            => value.IndexOfAny(BatchUnsafeChars) < 0;

        /// <summary>
        /// Names a staged file or marker by its whole target path, flattened, so same-named files in
        /// different folders do not overwrite each other.
        /// </summary>
        private static string StagingName(string target)
            => target.Replace('/', '_').Replace('\\', '_');

        /// <summary>
        /// Resolves a manifest-relative path against the launcher root; returns false if it lies outside the root.
        /// </summary>
        private bool TryGetLauncherPath(string relativePath, out string fullPath)
        {
            var root = Path.GetFullPath(_launcherRoot);
            fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Categorizes files in a directory into target files, delete files, and regular update files.
        /// </summary>
        /// <param name="allFiles">All files found in the directory.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>A tuple containing three lists: (targetFiles, deleteFiles, updateFiles).</returns>
        private static async Task<(ConcurrentBag<string> targetFiles, ConcurrentBag<string> deleteFiles, ConcurrentBag<string> updateFiles)> CategorizeFilesAsync(
            string[] allFiles,
            CancellationToken ct)
        {
            var targetFiles = new ConcurrentBag<string>();
            var deleteFiles = new ConcurrentBag<string>();
            var updateFiles = new ConcurrentBag<string>();

            await Task.Run(() =>
            {
                Parallel.ForEach(allFiles, file =>
                {
                    ReadOnlySpan<char> fileName = Path.GetFileName(file.AsSpan());
                    
                    if (fileName.EndsWith(".target", StringComparison.OrdinalIgnoreCase))
                    {
                        targetFiles.Add(file);
                    }
                    else if (fileName.EndsWith(".delete", StringComparison.OrdinalIgnoreCase))
                    {
                        deleteFiles.Add(file);
                    }
                    else
                    {
                        updateFiles.Add(file);
                    }
                });
            }, ct).ConfigureAwait(false);

            return (targetFiles, deleteFiles, updateFiles);
        }

        /// <summary>
        /// Cleans up orphaned files by deleting them.
        /// </summary>
        /// <param name="orphanedFiles">Collection of orphaned files to delete.</param>
        /// <param name="ct">Cancellation token.</param>
        private async Task CleanupOrphanedFilesAsync(ConcurrentBag<string> orphanedFiles, CancellationToken ct)
        {
            _log.LogWarning($"Found {orphanedFiles.Count} orphaned/invalid file(s) in staging directory. Cleaning up...");

            var cleanupTasks = orphanedFiles.Select(async orphan =>
            {
                try
                {
                    await Task.Run(() => File.Delete(orphan), ct).ConfigureAwait(false);
                    _log.LogInfo($"Deleted orphaned file: {Path.GetFileName(orphan)}");
                }
                catch (Exception ex)
                {
                    _log.LogError($"Failed to delete orphaned file {Path.GetFileName(orphan)}: {ex.Message}");
                }
            });

            await Task.WhenAll(cleanupTasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Cleans up the entire staging directory.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        private async Task CleanupStagingDirectoryAsync(CancellationToken ct)
        {
            try
            {
                await Task.Run(() => Directory.Delete(_updateStagingPath, true), ct).ConfigureAwait(false);
                _log.LogInfo("Staging directory cleaned up - no valid updates remain.");
            }
            catch (Exception ex)
            {
                _log.LogError($"Failed to cleanup staging directory: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates .delete marker files.
        /// </summary>
        /// <param name="deleteFiles">Collection of .delete files to validate.</param>
        /// <param name="orphanedFiles">Collection to add orphaned files to.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Number of valid .delete files found.</returns>
        private async Task<int> ValidateDeleteFilesAsync(
            ConcurrentBag<string> deleteFiles,
            ConcurrentBag<string> orphanedFiles,
            CancellationToken ct)
        {
            var validationTasks = deleteFiles.Select(async deleteFile =>
            {
                try
                {
                    var targetRelativePath = await File.ReadAllTextAsync(deleteFile, ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(targetRelativePath))
                    {
                        orphanedFiles.Add(deleteFile);
                        _log.LogWarning($"Invalid .delete marker with empty content: {Path.GetFileName(deleteFile)}");
                        return false;
                    }
                    return true;
                }
                catch
                {
                    orphanedFiles.Add(deleteFile);
                    _log.LogWarning($"Corrupted .delete marker: {Path.GetFileName(deleteFile)}");
                    return false;
                }
            });

            var results = await Task.WhenAll(validationTasks).ConfigureAwait(false);
            return results.Count(r => r);
        }

        /// <summary>
        /// Validates regular update files and their .target metadata.
        /// </summary>
        /// <param name="updateFiles">Collection of update files.</param>
        /// <param name="targetFiles">Collection of .target metadata files.</param>
        /// <param name="deleteFiles">Collection of .delete files (to avoid counting as orphaned).</param>
        /// <param name="orphanedFiles">Collection to add orphaned files to.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Number of valid update files found.</returns>
        private async Task<int> ValidateUpdateFilesAsync(
            ConcurrentBag<string> updateFiles,
            ConcurrentBag<string> targetFiles,
            ConcurrentBag<string> deleteFiles,
            ConcurrentBag<string> orphanedFiles,
            CancellationToken ct)
        {
            int validCount = 0;
            
            // Create lookup sets for fast matching
            var targetFilesSet = new HashSet<string>(targetFiles, StringComparer.OrdinalIgnoreCase);
            var updateFilesSet = new HashSet<string>(updateFiles, StringComparer.OrdinalIgnoreCase);

            // First, find update files without corresponding .target metadata
            await Task.Run(() =>
            {
                Parallel.ForEach(updateFiles, updateFile =>
                {
                    var expectedTargetFile = updateFile + ".target";
                    
                    if (targetFilesSet.Contains(expectedTargetFile))
                    {
                        Interlocked.Increment(ref validCount);
                    }
                    else
                    {
                        orphanedFiles.Add(updateFile);
                        _log.LogWarning($"Orphaned update file without .target metadata: {Path.GetFileName(updateFile)}");
                    }
                });
            }, ct).ConfigureAwait(false);

            // Then, find .target metadata without corresponding update files
            await Task.Run(() =>
            {
                Parallel.ForEach(targetFiles, targetFile =>
                {
                    var originalFile = targetFile.Substring(0, targetFile.Length - FileConstants.TargetFileExtension.Length);
                    if (!updateFilesSet.Contains(originalFile))
                    {
                        orphanedFiles.Add(targetFile);
                        _log.LogWarning($"Orphaned .target metadata without update file: {Path.GetFileName(targetFile)}");
                    }
                });
            }, ct).ConfigureAwait(false);

            // Also validate delete files
            if (!deleteFiles.IsEmpty)
            {
                var deleteValid = await ValidateDeleteFilesAsync(deleteFiles, orphanedFiles, ct).ConfigureAwait(false);
                Interlocked.Add(ref validCount, deleteValid);
            }

            return validCount;
        }

        /// <summary>
        /// Checks if launcher updates are available on the server (manifest check only, no downloads).
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>True if updates are available, false otherwise.</returns>
        public async Task<bool> CheckForAvailableUpdatesAsync(CancellationToken ct = default)
        {
            try
            {
                _log.LogInfo("Checking for available launcher updates (manifest check only)...");

                await using var updateStream = await _source.GetUpdateDatAsync(ct).ConfigureAwait(false);
                var manifest = await _parser.ParseAsync(updateStream, ct).ConfigureAwait(false);
                
                if (manifest.LauncherUpdates.Count == 0)
                {
                    _log.LogInfo("No launcher updates in manifest.");
                    return false;
                }

                foreach (var file in manifest.LauncherUpdates)
                {
                    ct.ThrowIfCancellationRequested();

                    // A delete line counts as an update only while its target still exists.
                    if (file.IsDelete)
                    {
                        if (TryGetLauncherPath(file.Target, out var deletePath) && File.Exists(deletePath))
                            return true;
                        continue;
                    }

                    if (!TryGetLauncherPath(file.Target, out var localPath))
                    {
                        continue;
                    }

                    if (file.IsIniUpdate)
                    {
                        if (_iniEval.TryParse(file.Hash, out var directive) &&
                            _iniEval.RequiresUpdateFor(localPath, directive, out _))
                        {
                            return true;
                        }
                        continue;
                    }

                    if (!File.Exists(localPath) || (!string.IsNullOrWhiteSpace(file.Hash) && 
                        !(await _hasher.ComputeAsync(localPath, ct).ConfigureAwait(false)).Equals(file.Hash, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }

                _log.LogInfo("Launcher is already up-to-date.");
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError($"Failed to check for available launcher updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Applies downloaded launcher updates and restarts the launcher.
        /// Updates are copied over existing files and the launcher is restarted.
        /// </summary>
        /// <returns>True if successful and launcher should restart, false otherwise.</returns>
        public bool ApplyUpdatesAndRestart()
        {
            if (!Directory.Exists(_updateStagingPath))
                return false;

            try
            {
                _log.LogInfo("Applying launcher updates and restarting...");

                // Create a batch script to:
                // 1. Wait for current launcher to exit
                // 2. Copy updates from staging to launcher directory
                // 3. Clean up staging directory
                // 4. Start the updated launcher
                // 5. Delete itself

                var batchScriptPath = Path.Combine(Path.GetTempPath(), $"UpdateLauncher_{Guid.NewGuid():N}.bat");

                var batchContent = new StringBuilder(2048);
                batchContent.AppendLine("@echo off");
                // The script is written as UTF-8, so cmd reads it in that code page.
                batchContent.AppendLine("chcp 65001 >nul");
                batchContent.AppendLine("echo Stand by, Commander! The launcher is updating itself.");
                batchContent.AppendLine("timeout /t 2 /nobreak >nul");
                batchContent.AppendLine();

                // Process delete files first
                var deleteFiles = Directory.GetFiles(_updateStagingPath, "*.delete", SearchOption.TopDirectoryOnly);
                foreach (var deleteFile in deleteFiles)
                {
                    var targetRelativePath = File.ReadAllText(deleteFile).Trim();
                    if (!IsSafeForBatch(targetRelativePath) || !TryGetLauncherPath(targetRelativePath, out var targetFullPath))
                    {
                        _log.LogWarning($"Skipping launcher delete with unsupported path: {Path.GetFileName(deleteFile)}");
                        continue;
                    }
                    
                    batchContent.Append("if exist \"").Append(targetFullPath).Append("\" del /f /q \"").Append(targetFullPath).AppendLine("\"");
                    batchContent.Append("echo Deleted: ").AppendLine(targetRelativePath);
                }

                // Copy new/updated files
                var updateFiles = Directory.EnumerateFiles(_updateStagingPath, "*", SearchOption.TopDirectoryOnly)
                    .Where(f => {
                        var fileName = Path.GetFileName(f.AsSpan());
                        return !fileName.EndsWith(".delete", StringComparison.OrdinalIgnoreCase) &&
                               !fileName.EndsWith(".target", StringComparison.OrdinalIgnoreCase);
                    });

                foreach (var stagingFile in updateFiles)
                {
                    var targetMetaPath = stagingFile + ".target";
                    if (File.Exists(targetMetaPath))
                    {
                        var targetRelativePath = File.ReadAllText(targetMetaPath).Trim();
                        if (!IsSafeForBatch(targetRelativePath) || !IsSafeForBatch(Path.GetFileName(stagingFile)) ||
                            !TryGetLauncherPath(targetRelativePath, out var targetFullPath))
                        {
                            _log.LogWarning($"Skipping launcher update with unsupported path: {Path.GetFileName(targetMetaPath)}");
                            continue;
                        }
                        var targetDir = Path.GetDirectoryName(targetFullPath);

                        if (!string.IsNullOrEmpty(targetDir))
                        {
                            batchContent.Append("if not exist \"").Append(targetDir).Append("\" mkdir \"").Append(targetDir).AppendLine("\"");
                        }
                        
                        // Delete existing file first to ensure clean update
                        batchContent.Append("if exist \"").Append(targetFullPath).Append("\" del /f /q \"").Append(targetFullPath).AppendLine("\"");
                        batchContent.Append("move /y \"").Append(stagingFile).Append("\" \"").Append(targetFullPath).AppendLine("\"");
                        batchContent.Append("echo Updated: ").AppendLine(targetRelativePath);
                    }
                }
                
                batchContent.AppendLine();
                batchContent.Append("rd /s /q \"").Append(_updateStagingPath).AppendLine("\"");
                batchContent.AppendLine("echo Launcher updated successfully. Restarting...");
                batchContent.Append("start \"\" \"").Append(_launcherExePath).AppendLine("\"");
                batchContent.AppendLine("del \"%~f0\"");

                File.WriteAllText(batchScriptPath, batchContent.ToString());

                // Execute the batch script
                Process.Start(new ProcessStartInfo
                {
                    FileName = batchScriptPath,
                    CreateNoWindow = false,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal
                });

                // Return success
                return true;
            }
            catch (Exception ex)
            {
                _log.LogError($"Failed to apply launcher updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks if there are pending updates from a previous download session.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>True if green updates are ready to apply.</returns>
        public async Task<bool> CheckForPendingUpdatesAsync(CancellationToken ct = default)
        {
            if (!Directory.Exists(_updateStagingPath))
                return false;

            try
            {
                var allFiles = Directory.GetFiles(_updateStagingPath, "*", SearchOption.TopDirectoryOnly);
                if (allFiles.Length == 0)
                    return false;

                // Categorize files into different types
                var (targetFiles, deleteFiles, updateFiles) = await CategorizeFilesAsync(allFiles, ct).ConfigureAwait(false);

                var orphanedFiles = new ConcurrentBag<string>();
                var validCount = await ValidateUpdateFilesAsync(updateFiles, targetFiles, deleteFiles, orphanedFiles, ct).ConfigureAwait(false);

                // Clean up orphaned files and empty staging directory
                if (!orphanedFiles.IsEmpty)
                {
                    await CleanupOrphanedFilesAsync(orphanedFiles, ct).ConfigureAwait(false);
                    
                    if (validCount == 0)
                    {
                        await CleanupStagingDirectoryAsync(ct).ConfigureAwait(false);
                        return false;
                    }
                }

                return validCount > 0;
            }
            catch (Exception ex)
            {
                _log.LogError($"Error checking for pending updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Downloads launcher updates to staging directory for applying on next restart.
        /// Filters updates.dat for the "launcher" section and prepares files for update.
        /// </summary>
        public async Task<bool> DownloadLauncherUpdatesAsync(
            IProgress<UpdateProgress>? progress = null,
            CancellationToken ct = default)
        {
            List<UpdateFile> filesToDownload;
            List<UpdateFile> filesToDelete;

            try
            {
                _log.LogInfo("Checking for launcher updates...");
                progress?.Report(new UpdateProgress(0, 0, "Checking launcher updates..."));

                await using var updateStream = await _source.GetUpdateDatAsync(ct).ConfigureAwait(false);
                var manifest = await _parser.ParseAsync(updateStream, ct).ConfigureAwait(false);

                if (manifest.LauncherUpdates.Count == 0)
                {
                    _log.LogInfo("No launcher updates available.");
                    return false;
                }

                // Filter files that need updating
                filesToDownload = [];
                filesToDelete = [];

                foreach (var file in manifest.LauncherUpdates)
                {
                    if (!TryGetLauncherPath(file.Target, out var fullPath))
                    {
                        _log.LogWarning($"Skipping launcher update with unsupported path: {file.Target}");
                        continue;
                    }

                    if (file.IsDelete)
                    {
                        // A target that is already gone needs no delete marker.
                        if (File.Exists(fullPath))
                            filesToDelete.Add(file);
                        continue;
                    }
                    var needsUpdate = true;

                    if (file.IsIniUpdate)
                    {
                        // Handle INI directives for launcher updates
                        if (_iniEval.TryParse(file.Hash, out var directive) &&
                            !_iniEval.RequiresUpdateFor(fullPath, directive, out _))
                        {
                            needsUpdate = false;
                        }
                    }
                    else if (File.Exists(fullPath) && !string.IsNullOrWhiteSpace(file.Hash))
                    {
                        // Normal hash check
                        var localHash = await _hasher.ComputeAsync(fullPath, ct).ConfigureAwait(false);
                        if (localHash.Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            needsUpdate = false;
                        }
                    }

                    if (needsUpdate)
                    {
                        filesToDownload.Add(file);
                    }
                }

                if (filesToDownload.Count == 0 && filesToDelete.Count == 0)
                {
                    _log.LogInfo("Launcher is already up-to-date.");
                    return false;
                }

                _log.LogInfo($"Found {filesToDownload.Count} file(s) to download and {filesToDelete.Count} file(s) to delete.");

                // Clean and recreate staging directory
                if (Directory.Exists(_updateStagingPath))
                {
                    Directory.Delete(_updateStagingPath, true);
                }
                Directory.CreateDirectory(_updateStagingPath);

                var baseUri = new Uri(Constants.NetworkConstants.UpdateUrl);
                int total = filesToDownload.Count + filesToDelete.Count;
                var processed = 0;

                // Process delete operations first
                foreach (var file in filesToDelete)
                {
                    var fileName = StagingName(file.Target);
                    var deleteMarker = _updateStagingPath + Path.DirectorySeparatorChar + fileName + ".delete";
                    
                    await GameLauncher.Services.Helpers.FileHelper.SafeWriteAllTextAsync(deleteMarker, file.Target, ct).ConfigureAwait(false);

                    processed++;
                    progress?.Report(new UpdateProgress(total, processed, $"Preparing launcher updates... {processed}/{total}"));
                }

                // Download files to staging directory
                foreach (var file in filesToDownload)
                {
                    var fileName = StagingName(file.Target);
                    var stagingFile = _updateStagingPath + Path.DirectorySeparatorChar + fileName;
                    var tmp = stagingFile + ".tmp";

                    // Download or copy the file
                    await _downloader.DownloadAsync(baseUri, file.Source, tmp, null, ct).ConfigureAwait(false);

                    // A file whose hash differs from the manifest is refused (INI and "immer" lines carry no hash).
                    if (!file.IsIniUpdate && !file.IsAlways && !string.IsNullOrWhiteSpace(file.Hash) &&
                        !(await _hasher.ComputeAsync(tmp, ct).ConfigureAwait(false)).Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(tmp);
                        throw new InvalidDataException($"Hash mismatch for launcher update {file.Target}");
                    }
                    
                    // Move to final name
                    GameLauncher.Services.Helpers.FileHelper.SafeMove(tmp, stagingFile, overwrite: true);

                    // Create metadata file to track target path
                    await GameLauncher.Services.Helpers.FileHelper.SafeWriteAllTextAsync(stagingFile + ".target", file.Target, ct).ConfigureAwait(false);

                    _log.LogInfo($"Downloaded launcher update: {file.Target}");

                    processed++;
                    progress?.Report(new UpdateProgress(total, processed, $"Downloading launcher updates... {processed}/{total}"));
                }

                _log.LogInfo($"Launcher updates downloaded successfully ({filesToDownload.Count} downloaded, {filesToDelete.Count} to delete). Restart required.");
                return true;
            }
            catch (Exception ex)
            {
                _log.LogError($"Failed to download launcher updates: {ex.Message}");

                try
                {
                    if (Directory.Exists(_updateStagingPath))
                    {
                        Directory.Delete(_updateStagingPath, true);
                    }
                }
                catch { }

                return false;
            }
        }
    }
}
