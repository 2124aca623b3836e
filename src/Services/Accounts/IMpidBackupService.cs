/*
 * Pairs a conditional backup of a file with a restore step; the restore step reports through its
 * boolean result whether anything was applied.
 */
using System.Threading.Tasks;
using System.Threading;

namespace GameLauncher.Services.Accounts;

/// <summary>
/// TryBackupAsync returns no result, so a caller cannot tell whether a backup was made; only the
/// restore call reports success.
/// </summary>
public interface IMpidBackupService
{
    /// <summary>
    ///     Checks if backup is enabled and if target path exists, then backs up the file.
    /// </summary>
    /// <param name="sourceFilePath">The source file to backup</param>
    /// <param name="ct">Cancellation token</param>
    Task TryBackupAsync(string sourceFilePath, CancellationToken ct);

    /// <summary>
    ///     Checks for a sidecar backup file and restores it if present.
    /// </summary>
    /// <param name="destinationFilePath">The target file path to restore to (e.g., userMP02.fl)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if a backup was found and applied</returns>
    Task<bool> RestoreBackupAsync(string destinationFilePath, CancellationToken ct);
}
