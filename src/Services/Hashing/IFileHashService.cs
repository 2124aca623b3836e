/*
 * Contract for hashing a single file or a batch of files; a batch returns a map from path to hash.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services.Hashing;

public interface IFileHashService
{
    Task<string> ComputeAsync(string path, CancellationToken ct);

    // Counts completions
    Task<Dictionary<string, string>> ComputeBatchAsync(IEnumerable<string> paths, CancellationToken ct,
        IProgress<int> progress = null);

    /// <summary>
    /// This overload reports each finished path with its hash instead of a completion count.
    /// </summary>
    Task<Dictionary<string, string>> ComputeBatchAsync(
        IEnumerable<string> paths,
        CancellationToken ct,
        IProgress<(string Path, string Hash)> itemProgress = null);
}
