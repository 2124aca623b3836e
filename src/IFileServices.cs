/*
 * Declares the file-handling contracts: downloading and unpacking archives, verifying and
 * repairing a package against a target folder, deleting files, reading a path from an INI file and
 * syncing two INI files, querying GitHub for launcher versions and release channels, and plain
 * HTTP downloads, text fetches and size queries. Only signatures are defined here.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher;

public interface IArchiveService
{
    /// <summary>
    /// whitelistedFolders is optional and defaults to null.
    /// </summary>
    Task DownloadAndUnzipAsync(
        DownloadFileType operation,
        string downloadUrl,
        string destinationRoot,
        CancellationToken ct,
        string[]? whitelistedFolders = null);
}

public interface IFileService
{
    Task<(string Path, string[] Files)> VerifyAndRepairAsync(
        string directoryTargetPath,
        string directoryPackagePath,
        string iniFilePath,
        string? cacheSubFolder,
        bool RemoveRedundantFiles,
        CancellationToken ct);

    Task DeleteFileAsync(
        string fileToDelete,
        CancellationToken ct);

    Task<string> ReadPathFromIni(
        string iniFilePath,
        string destinationPath,
        CancellationToken ct);

    Task<string?[]> SyncIniFileAsync(
        string destinationIniPath,
        string sourceIniPath,
        CancellationToken ct);
}

public interface IGithubService : IDisposable
{
    void SetLauncherHistoryUrl(string newUrl);

    void SetLauncherFilePath(string newPath);

    void SetLauncherRepoUrl(string newUrl);

    void SetLauncherAssetExtension(string newExtension);

    void SwitchChannelActivated();

    bool IsDevChannel();

    void SelectFirstStableVersion();

    void SelectFirstDevVersion();

    /// <summary>
    /// Returns the comparison result and a download size in bytes together as one tuple.
    /// </summary>
    Task<(CompareLauncherVersion CompareVersionResult, long DownloadSizeBytes)> CheckLauncherNewVersionAsync(
        string localLauncherVersion,
        CancellationToken ct);
}

public interface IHttpFileClient
{
    Task DownloadFileAsync(
        string url,
        string destination,
        CancellationToken ct);

    Task<string> GetTextAsync(
        string url,
        CancellationToken ct);

    Task<long> GetFileSizeAsync(
        string url,
        CancellationToken ct);

    Task<long> GetRemoteFileSizeAsync(
        string url,
        CancellationToken ct);

    /// <summary>
    /// Read-only flag exposed next to the two size queries.
    /// </summary>
    bool LastSizeResolutionWasApproximate { get; }
}
