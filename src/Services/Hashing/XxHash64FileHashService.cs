/*
 * Computes lowercase hex xxHash64 digests of files and hashes batches of paths in parallel, with
 * the same batch behaviour as the MD5 service. Each file streams through one pooled 1 MiB buffer
 * into an incremental XxHash64. The batch routine records an empty string for any file that throws
 * and reports either a running count or each path-and-hash pair.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO.Hashing;
using GameLauncher.Constants;

namespace GameLauncher.Services.Hashing
{
    public class XxHash64FileHashService : IFileHashService
    {
        public async Task<string> ComputeAsync(string path, CancellationToken ct)
        {
            // Created with the default seed, so its results match only other default-seed xxHash64
            // values.
            var hasher = new XxHash64();

            var buffer = ArrayPool<byte>.Shared.Rent(FileConstants.OneMegabyteBufferSize);

            try
            {
                await using var fs = new FileStream(
                    path: path,
                    mode: FileMode.Open,
                    access: FileAccess.Read,
                    share: FileShare.Read,
                    bufferSize: 0,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous);

                int bytesRead;
                // Reads use the whole rented array, which may be larger than 1 MiB; a zero-byte
                // read marks end of file.
                while ((bytesRead = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    hasher.Append(buffer.AsSpan(0, bytesRead));
                }

                var hash64 = hasher.GetCurrentHash();
                // The 8-byte hash becomes 16 hex characters. ToHexString emits uppercase, so the
                // result is lowered to match the MD5 service's format.
                return Convert.ToHexString(hash64).ToLowerInvariant();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        public Task<Dictionary<string, string>> ComputeBatchAsync(IEnumerable<string> paths, CancellationToken ct, IProgress<int>? progress = null)
            => ComputeBatchCoreAsync(paths, onCount: progress, ct);

        public Task<Dictionary<string, string>> ComputeBatchAsync(IEnumerable<string> paths, CancellationToken ct, IProgress<(string Path, string Hash)>? itemProgress = null)
            => ComputeBatchCoreAsync(paths, onCount: null, ct, onItem: itemProgress);

        private async Task<Dictionary<string, string>> ComputeBatchCoreAsync(
            IEnumerable<string> paths,
            IProgress<int>? onCount,
            CancellationToken ct,
            IProgress<(string Path, string Hash)>? onItem = null)
        {
            // An array argument is used as it is rather than copied.
            var pathArray = paths as string[] ?? paths.ToArray();
            var results = new ConcurrentDictionary<string, string>(
                concurrencyLevel: Environment.ProcessorCount * 2,
                capacity: pathArray.Length,
                comparer: StringComparer.OrdinalIgnoreCase);

            int processed = 0;

            await Parallel.ForEachAsync(
                pathArray,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount * 2,
                    CancellationToken = ct
                },
                async (path, token) =>
                {
                    string hash;
                    try
                    {
                        hash = await ComputeAsync(path, token).ConfigureAwait(false);
                    }
                    catch
                    {
                        hash = string.Empty;
                    }

                    results[path] = hash;

                    onItem?.Report((path, hash));
                    if (onCount is not null)
                    {
                        // The counter advances only when a count listener exists, and Interlocked
                        // keeps its values unique across workers.
                        int n = Interlocked.Increment(ref processed);
                        onCount.Report(n);
                    }
                }).ConfigureAwait(false);

            // Copied into a case-insensitive Dictionary, so paths that differ only in case end up
            // as one entry.
            return new Dictionary<string, string>(results, StringComparer.OrdinalIgnoreCase);
        }

    }
}
