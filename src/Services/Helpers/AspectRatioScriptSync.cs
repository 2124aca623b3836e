/*
 * Switches the scripts under DATA/SCRIPTS/BASES between 4:3 and widescreen by copying whole
 * directory trees over them. Value 0 restores the 4:3 set from a backup folder, and value 1 copies
 * the WSFix folder's files on top. Both overwrite files in place and never delete extra files. A
 * backup of the current scripts is taken once before switching, unless they already match WSFix
 * byte for byte. The result is false only when the requested set cannot be applied; exceptions
 * from file access propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Constants;
using GameLauncher.Services.Ui;

namespace GameLauncher.Services.Helpers;

public static class AspectRatioScriptSync
{
    /// <summary>
    /// Applies the selected aspect ratio to BASES scripts in-place.
    /// </summary>
    public static async Task<bool> TryApplyAsync(string gameRoot, int? aspectRatio, ILogService log, CancellationToken ct = default)
    {
        // A null value, or anything other than 0 and 1, ends here with true and is logged as not
        // configured.
        if (!aspectRatio.HasValue || aspectRatio.Value is < 0 or > 1)
        {
            log.LogInfo("Aspect ratio sync skipped because no aspect ratio is configured.");
            return true;
        }

        var basesDir = Path.Combine(gameRoot, "DATA", "SCRIPTS", "BASES");
        if (!Directory.Exists(basesDir))
        {
            log.LogInfo($"Aspect ratio sync skipped because BASES scripts were not found: {basesDir}");
            return true;
        }

        var widescreenDir = Path.Combine(basesDir, "WSFix");
        var backupDir = Path.Combine(basesDir, "_AspectRatioBackup43");
        // True when every file in WSFix exists under BASES at the same relative path with
        // identical bytes. An empty WSFix never counts as a match.
        var basesAlreadyMatchWidescreen = Directory.Exists(widescreenDir)
            && await DirectoryContentsMatchAsync(widescreenDir, basesDir, ct).ConfigureAwait(false);

        // The backup is created only once. It is skipped when BASES already holds the widescreen
        // files, since those would otherwise be saved as the 4:3 set.
        if (!Directory.Exists(backupDir) && !basesAlreadyMatchWidescreen)
        {
            // WSFix and the backup folder are excluded so the backup does not contain itself or
            // the widescreen set.
            await CopyDirectoryAsync(basesDir, backupDir, ["WSFix", "_AspectRatioBackup43"], ct).ConfigureAwait(false);
            log.LogInfo("Created a 4:3 BASES script backup for launcher aspect ratio switching.");
        }

        switch (aspectRatio.Value)
        {
            case IniConstants.StandardAspectRatio:
                if (Directory.Exists(backupDir))
                {
                    // Restoring overwrites matching files in BASES. Files present only in BASES
                    // are left in place.
                    await CopyDirectoryAsync(backupDir, basesDir, Array.Empty<string>(), ct).ConfigureAwait(false);
                    log.LogInfo("Applied 4:3 BASES scripts.");
                    return true;
                }

                if (basesAlreadyMatchWidescreen)
                {
                    log.LogWarning("Unable to restore 4:3 BASES scripts because no launcher backup exists for this installation.");
                }

                // With no backup, BASES is taken as already 4:3 unless it matches WSFix. In that
                // case there is no way back, and false is returned.
                return !basesAlreadyMatchWidescreen;

            case IniConstants.WidescreenAspectRatio:
                if (!Directory.Exists(widescreenDir))
                {
                    log.LogError($"Unable to apply 16:9 BASES scripts because WSFix was not found: {widescreenDir}");
                    return false;
                }

                // Copies the contents of WSFix into the BASES root; the WSFix folder itself stays
                // in place.
                await CopyDirectoryAsync(widescreenDir, basesDir, Array.Empty<string>(), ct).ConfigureAwait(false);
                log.LogInfo("Applied 16:9 widescreen BASES scripts.");
                return true;

            default:
                log.LogWarning($"Unknown aspect ratio value '{aspectRatio.Value}' encountered; skipping aspect ratio sync.");
                return true;
        }
    }

    /// <summary>
    /// Directories and files are enumerated into arrays before anything is created. This matters
    /// because the backup target lies inside the source tree, and folders created during the copy
    /// must not be picked up. Existing target files are overwritten. Cancellation is checked
    /// between items, so a cancelled copy leaves a partial result.
    /// </summary>
    private static async Task CopyDirectoryAsync(
        string sourceDir,
        string targetDir,
        IReadOnlyCollection<string> excludeRootDirectories,
        CancellationToken ct)
    {
        var directories = Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories).ToArray();
        var files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories).ToArray();

        Directory.CreateDirectory(targetDir);

        foreach (var directory in directories)
        {
            ct.ThrowIfCancellationRequested();

            // For example, source BASES with the directory BASES\WSFix\sub gives "WSFix\sub". Its
            // first segment "WSFix" matches an exclusion, so it is skipped.
            var relative = Path.GetRelativePath(sourceDir, directory);
            if (ShouldSkipRootDirectory(relative, excludeRootDirectories))
                continue;

            Directory.CreateDirectory(Path.Combine(targetDir, relative));
        }

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            var relative = Path.GetRelativePath(sourceDir, file);
            if (ShouldSkipRootDirectory(relative, excludeRootDirectories))
                continue;

            var targetFile = Path.Combine(targetDir, relative);
            // Installed scripts are often read-only; the bit is cleared so they can be overwritten.
            FileHelper.EnsureWritable(targetFile);
            await using var source = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: FileConstants.SixteenKilobytesBufferSize,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);
            await using var target = new FileStream(
                targetFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: FileConstants.SixteenKilobytesBufferSize,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);

            await source.CopyToAsync(target, FileConstants.SixtyFourKilobytesBufferSize, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The comparison runs one way: files that exist only in the target are ignored. Equal lengths
    /// are checked before the byte comparison so that differently sized files are never read.
    /// </summary>
    private static async Task<bool> DirectoryContentsMatchAsync(string sourceDir, string targetDir, CancellationToken ct)
    {
        var sourceFiles = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories).ToArray();
        if (sourceFiles.Length == 0)
            return false;

        foreach (var sourceFile in sourceFiles)
        {
            ct.ThrowIfCancellationRequested();

            var relativePath = Path.GetRelativePath(sourceDir, sourceFile);
            var targetFile = Path.Combine(targetDir, relativePath);

            if (!File.Exists(targetFile))
                return false;

            var sourceInfo = new FileInfo(sourceFile);
            var targetInfo = new FileInfo(targetFile);
            if (sourceInfo.Length != targetInfo.Length)
                return false;

            var bytesMatch = await FilesAreEqualAsync(sourceFile, targetFile, ct).ConfigureAwait(false);
            if (!bytesMatch)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Reads both files in 16 KiB chunks. Different read counts are treated as a mismatch. Both
    /// reads returning 0 together means every chunk matched.
    /// </summary>
    private static async Task<bool> FilesAreEqualAsync(string leftPath, string rightPath, CancellationToken ct)
    {
        const int bufferSize = FileConstants.SixteenKilobytesBufferSize;

        await using var left = new FileStream(
            leftPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var right = new FileStream(
            rightPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var leftBuffer = new byte[bufferSize];
        var rightBuffer = new byte[bufferSize];

        while (true)
        {
            var leftRead = await left.ReadAsync(leftBuffer, ct).ConfigureAwait(false);
            var rightRead = await right.ReadAsync(rightBuffer, ct).ConfigureAwait(false);

            if (leftRead != rightRead)
                return false;

            if (leftRead == 0)
                return true;

            if (!leftBuffer.AsSpan(0, leftRead).SequenceEqual(rightBuffer.AsSpan(0, rightRead)))
                return false;
        }
    }

    /// <summary>
    /// Only the first segment of the relative path is compared, case-insensitively, after splitting
    /// on either slash. An empty exclusion list skips nothing.
    /// </summary>
    private static bool ShouldSkipRootDirectory(string relativePath, IReadOnlyCollection<string> excludeRootDirectories)
    {
        if (excludeRootDirectories.Count == 0)
            return false;

        var segments = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0 && excludeRootDirectories.Contains(segments[0], StringComparer.OrdinalIgnoreCase);
    }
}
