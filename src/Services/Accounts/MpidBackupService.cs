/*
 * Copies the accounts file into a configured backup folder after saves, and restores a chosen
 * backup over it. Both operations reload launcher settings from the INI file on every call, so
 * changes to the backup switch or folder apply at once. Each backup writes a timestamped copy plus
 * a fixed-name latest copy, then keeps only the 20 newest timestamped files. Failures are logged
 * as warnings and not thrown, except cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;
using GameLauncher.Services.Helpers;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using Microsoft.Win32;

namespace GameLauncher.Services.Accounts;

public sealed class MpidBackupService : IMpidBackupService
{
    /// <summary>
    /// Limit on timestamped backups; accounts-latest.json does not match the pruning pattern, so it
    /// is never counted or deleted.
    /// </summary>
    private const int MaxBackupFiles = 20;
    private readonly ILauncherIniStore _iniStore;
    private readonly ILogService _log;
    private readonly ILauncherOptions _options;

    public MpidBackupService(ILauncherIniStore iniStore, ILogService log, ILauncherOptions options)
    {
        _iniStore = iniStore;
        _log = log;
        _options = options;
    }

    public async Task<bool> RestoreBackupAsync(string destinationFilePath, CancellationToken ct)
    {
        try
        {
            // Resumes on the calling (UI) thread, which the file dialog below needs.
            var settings = await _iniStore.LoadAsync(_options.IniPath, ct).ConfigureAwait(true);
            var targetDirectory = settings.MpidBackupTargetPath?.Trim();

            // The filter lists the two backup name patterns first and offers any JSON file as a
            // second choice.
            var dialog = new OpenFileDialog
            {
                Title = "Select backup to restore",
                Filter = "Account backups (*.json)|accounts-backup-*.json;accounts-latest.json|All JSON files (*.json)|*.json",
                DefaultExt = ".json",
                CheckFileExists = true
            };

            // The configured folder, with environment variables expanded as for backups, seeds the
            // dialog only when it exists; otherwise the dialog opens at its own default location.
            var expandedDirectory = string.IsNullOrWhiteSpace(targetDirectory) ? null : Environment.ExpandEnvironmentVariables(targetDirectory);
            if (Directory.Exists(expandedDirectory))
                dialog.InitialDirectory = Path.GetFullPath(expandedDirectory);

            // Cancelling the dialog returns false and leaves the accounts file untouched.
            if (dialog.ShowDialog() != true)
                return false;

            // The current file is first copied to a ".bak" sibling, replacing any earlier one, so
            // the last restore can be undone by hand.
            if (File.Exists(destinationFilePath))
                File.Copy(destinationFilePath, destinationFilePath + ".bak", overwrite: true);

            File.Copy(dialog.FileName, destinationFilePath, overwrite: true);
            _log.LogInfo($"Accounts restored from backup '{dialog.FileName}'.");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning("Restore backup failed: " + ex.Message);
            return false;
        }
    }

    public async Task TryBackupAsync(string sourceFilePath, CancellationToken ct)
    {
        // Nothing to back up when the source path is blank or the file is gone.
        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            return;

        try
        {
            var settings = await _iniStore.LoadAsync(_options.IniPath, ct).ConfigureAwait(false);
            // Any non-zero value enables backups.
            if (settings.MpidBackupEnabled == 0)
                return;

            var targetDirectory = settings.MpidBackupTargetPath?.Trim();
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                _log.LogWarning("MPID backup is enabled, but no backup target path is configured.");
                return;
            }

            // Environment variables such as %USERPROFILE% are expanded and the result made
            // absolute; a relative path resolves against the current working directory.
            var resolvedTargetDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(targetDirectory));
            Directory.CreateDirectory(resolvedTargetDirectory);

            // Names have UTC one-second resolution, so two backups within the same second share a
            // name and the later one overwrites the earlier.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var backupFileName = $"accounts-backup-{timestamp}.json";
            var backupFilePath = Path.Combine(resolvedTargetDirectory, backupFileName);

            FileHelper.SafeCopy(sourceFilePath, backupFilePath, overwrite: true);

            // Keep latest copy with stable name for quick restore.
            var latestFilePath = Path.Combine(resolvedTargetDirectory, "accounts-latest.json");
            FileHelper.SafeCopy(sourceFilePath, latestFilePath, overwrite: true);

            // Sorted newest first by last write time, so Skip keeps the 20 newest; with 23 files,
            // the 3 oldest are deleted.
            var existingBackups = Directory.GetFiles(resolvedTargetDirectory, "accounts-backup-*.json")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();

            if (existingBackups.Length > MaxBackupFiles)
            {
                foreach (var stale in existingBackups.Skip(MaxBackupFiles))
                {
                    try
                    {
                        // A file that cannot be deleted is logged, and the loop continues with the
                        // rest.
                        FileHelper.SafeDelete(stale);
                    }
                    catch (Exception deleteEx)
                    {
                        _log.LogWarning($"Could not delete old MPID backup file '{stale}': " + deleteEx.Message);
                    }
                }
            }

            _log.LogInfo($"MPID backup created at '{backupFilePath}'.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning("Automatic MPID backup failed: " + ex.Message);
        }
    }
}
