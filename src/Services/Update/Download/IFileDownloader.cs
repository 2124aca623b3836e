/*
 * Contract for downloading one relative path under a base address into a temporary file with byte
 * progress, plus a check that the server can be reached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services.Update.Download;

public interface IFileDownloader
{
    Task DownloadAsync(
        Uri baseUri,
        string relativePath,
        string tempPath,
        IProgress<long> bytesProgress,
        CancellationToken ct);

    Task<bool> IsServerReachableAsync(Uri baseUri, CancellationToken ct);
}
