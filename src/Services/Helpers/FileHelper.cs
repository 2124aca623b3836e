/*
 * Wraps File and Directory operations so that a read-only attribute on the target does not make
 * them fail. Each helper reads the target's attributes, clears only the ReadOnly bit while keeping
 * the other bits, and then calls the matching System.IO method. The hash stores write to a
 * temporary file first, and SafeReplace and its retrying wrapper perform the step that swaps that
 * file in for the real one. SafeDelete and SafeDeleteDirectory swallow some IO errors instead of
 * throwing.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Returns without error when the file is missing; otherwise it clears only the ReadOnly
        /// bit, so flags such as Hidden or Archive survive.
        /// </summary>
        public static void EnsureWritable(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            FileAttributes attrs = File.GetAttributes(filePath);
            if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, attrs & ~FileAttributes.ReadOnly);
            }
        }
        /// <summary>
        /// The read-only bit is cleared only when overwrite is true, because without overwrite
        /// File.Copy throws on an existing destination anyway.
        /// </summary>
        public static void SafeCopy(string sourceFileName, string destFileName, bool overwrite = false)
        {
            if (overwrite && File.Exists(destFileName))
            {
                FileAttributes attrs = File.GetAttributes(destFileName);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(destFileName, attrs & ~FileAttributes.ReadOnly);
                }
            }
            File.Copy(sourceFileName, destFileName, overwrite);
        }
        /// <summary>
        /// Best-effort delete: null, empty or missing paths return at once. The listed IO errors
        /// are swallowed, including a file removed by another process between the check and the
        /// delete; other exception types still propagate.
        /// </summary>
        public static void SafeDelete(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                FileAttributes attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                }

                File.Delete(filePath);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Clears ReadOnly on every reachable entry first, because a recursive Directory.Delete
        /// stops at read-only files. It then clears the flag on the root itself and deletes the
        /// tree.
        /// </summary>
        public static void SafeDeleteDirectory(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
            {
                return;
            }

            EnsureDirectoryTreeWritable(directoryPath);

            FileAttributes attributes = File.GetAttributes(directoryPath);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(directoryPath, attributes & ~FileAttributes.ReadOnly);
            }

            Directory.Delete(directoryPath, true);

            // Local recursive walk that catches errors for each entry separately, so one vanished
            // file does not stop the walk.
            void EnsureDirectoryTreeWritable(string path)
            {
                foreach (string item in Directory.EnumerateFileSystemEntries(path))
                {
                    try
                    {
                        FileAttributes itemAttributes = File.GetAttributes(item);
                        bool isReparsePoint = (itemAttributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;

                        if ((itemAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(item, itemAttributes & ~FileAttributes.ReadOnly);
                        }

                        // Reparse points such as junctions or symbolic links get their own flag
                        // cleared but are not descended into, so the walk does not follow them
                        // into the tree they point at.
                        if (!isReparsePoint &&
                            (itemAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            EnsureDirectoryTreeWritable(item);
                        }
                    }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                    catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Same rule as SafeCopy: the destination is made writable only when overwrite allows
        /// replacing it.
        /// </summary>
        public static void SafeMove(string sourceFileName, string destFileName, bool overwrite = false)
        {
            if (overwrite && File.Exists(destFileName))
            {
                FileAttributes attrs = File.GetAttributes(destFileName);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(destFileName, attrs & ~FileAttributes.ReadOnly);
                }
            }
            File.Move(sourceFileName, destFileName, overwrite);
        }
        /// <summary>
        /// With an existing destination, File.Replace swaps in the source and keeps the old content
        /// at the backup path. That backup is then deleted on a thread-pool task that is not
        /// awaited, so callers return before it is gone. With no destination yet, a plain
        /// overwriting move is used, because File.Replace needs the destination to exist.
        /// </summary>
        public static void SafeReplace(string sourceFileName, string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors = true)
        {
            if (File.Exists(destinationFileName))
            {
                FileAttributes attrs = File.GetAttributes(destinationFileName);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(destinationFileName, attrs & ~FileAttributes.ReadOnly);
                }

                File.Replace(sourceFileName, destinationFileName, destinationBackupFileName, ignoreMetadataErrors);

                if (!string.IsNullOrEmpty(destinationBackupFileName))
                {
                    _ = Task.Run(() => SafeDelete(destinationBackupFileName));
                }
            }
            else
            {
                File.Move(sourceFileName, destinationFileName, true);
            }
        }
        /// <summary>
        /// Retries only on IOException, waiting delayMs times the attempt number. With the defaults
        /// the waits are 500, 1000 and 1500 ms after three failures, and then one last attempt lets
        /// its exception reach the caller. A maxRetries of zero goes straight to that final
        /// attempt.
        /// </summary>
        public static async Task SafeReplaceWithRetryAsync(string sourceFileName, string destinationFileName, string destinationBackupFileName, int maxRetries = 3, int delayMs = 500)
        {
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    SafeReplace(sourceFileName, destinationFileName, destinationBackupFileName);
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(delayMs * (attempt + 1)).ConfigureAwait(false);
                }
            }
            SafeReplace(sourceFileName, destinationFileName, destinationBackupFileName);
        }
        /// <summary>
        /// Clears the read-only bit on an existing file first, so File.WriteAllBytesAsync can
        /// truncate and overwrite it.
        /// </summary>
        public static async Task SafeWriteAllBytesAsync(string path, byte[] bytes, CancellationToken ct = default)
        {
            if (File.Exists(path))
            {
                FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                }
            }
            await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        }
        /// <summary>
        /// Same preparation as SafeWriteAllBytesAsync, but for text.
        /// </summary>
        public static async Task SafeWriteAllTextAsync(string path, string contents, CancellationToken ct = default)
        {
            if (File.Exists(path))
            {
                FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                }
            }
            await File.WriteAllTextAsync(path, contents, ct).ConfigureAwait(false);
        }
    }
}
