/*
 * Computes lowercase hex MD5 digests of files and hashes batches of paths in parallel.
 * ComputeAsync picks a read size from the file length and alternates two pooled buffers, so the
 * next read is already running while the previous chunk goes into an incremental MD5. Both public
 * batch overloads lead into one core routine that records a result for each path and reports
 * either a running count or each path-and-hash pair.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GameLauncher.Constants;

namespace GameLauncher.Services.Hashing
{
    public class Md5FileHashService : IFileHashService
    {
        /// <summary>
        /// A property that returns a span over a literal avoids allocating; index n gives the hex
        /// digit for nibble n.
        /// </summary>
        private static ReadOnlySpan<char> HexLower => "0123456789abcdef";

        /// <summary>
        /// Each byte yields two characters, high nibble first: 0xAB becomes "ab", so a 16-byte MD5
        /// gives 32 characters.
        /// </summary>
        private static string FormatHexLower(ReadOnlySpan<byte> bytes)
        {
            var chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                chars[i * 2] = HexLower[b >> 4];
                chars[i * 2 + 1] = HexLower[b & 0xF];
            }
            return new string(chars);
        }

        /// <summary>
        /// Larger files get larger reads: a 5,000,000-byte file uses 256 KiB and a 200,000,000-byte
        /// file uses 4 MiB. The thresholds are decimal byte counts.
        /// </summary>
        private static int GetOptimalBufferSize(long fileSize)
        {
            return fileSize switch
            {
                < FileConstants.SmallFileThreshold => FileConstants.SixtyFourKilobytesBufferSize,
                < FileConstants.MediumFileThreshold => FileConstants.QuarterMegabyteBufferSize,
                < FileConstants.LargeFileThreshold => FileConstants.OneMegabyteBufferSize,
                _ => FileConstants.FourMegabyteBufferSize
            };
        }

        public async Task<string> ComputeAsync(string path, CancellationToken ct)
        {
            var fileInfo = new FileInfo(path);
            int bufferSize = GetOptimalBufferSize(fileInfo.Length);

            // Rent may return a larger array, so every read and span below is bounded by
            // bufferSize.
            var buf0 = ArrayPool<byte>.Shared.Rent(bufferSize);
            var buf1 = ArrayPool<byte>.Shared.Rent(bufferSize);

            try
            {
                using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

                // bufferSize 0 turns off FileStream's own buffering, because the rented buffers
                // already fill that role.
                await using var fs = new FileStream(
                    path: path,
                    mode: FileMode.Open,
                    access: FileAccess.Read,
                    share: FileShare.Read,
                    bufferSize: 0,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous
                );

                int bytesRead;
                int curr = 0;

                bytesRead = await fs.ReadAsync(buf0.AsMemory(0, bufferSize), ct).ConfigureAwait(false);

                while (bytesRead > 0)
                {
                    int next = 1 - curr;
                    // Starts reading into the other buffer before hashing this one. The two never
                    // overlap, because the current buffer is not refilled until its chunk has been
                    // appended.
                    var nextReadTask = fs.ReadAsync(
                        (curr == 0 ? buf1 : buf0).AsMemory(0, bufferSize), ct
                    );

                    var span = (curr == 0 ? buf0 : buf1).AsSpan(0, bytesRead);
                    md5.AppendData(span);

                    bytesRead = await nextReadTask.ConfigureAwait(false);
                    // Swaps roles so the buffer just filled becomes current. A read of zero bytes
                    // ends the loop at end of file.
                    curr = next;
                }

                var hash = md5.GetHashAndReset();
                return FormatHexLower(hash);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buf0);
                ArrayPool<byte>.Shared.Return(buf1);
            }
        }

        /// <summary>
        /// The two overloads differ only by progress type, and each passes null for the other
        /// channel.
        /// </summary>
        public Task<Dictionary<string, string>> ComputeBatchAsync(IEnumerable<string> paths, CancellationToken ct, IProgress<int>? progress = null)
            => ComputeBatchCoreAsync(paths, onItem: null, onCount: progress, ct);

        public Task<Dictionary<string, string>> ComputeBatchAsync(IEnumerable<string> paths, CancellationToken ct, IProgress<(string Path, string Hash)>? itemProgress = null)
            => ComputeBatchCoreAsync(paths, onItem: itemProgress, onCount: null, ct);

        private async Task<Dictionary<string, string>> ComputeBatchCoreAsync(
            IEnumerable<string> paths,
            IProgress<(string Path, string Hash)>? onItem,
            IProgress<int>? onCount,
            CancellationToken ct)
        {
            // Materialised once, so its length can size the dictionary and the sequence is
            // enumerated only once.
            var pathArray = paths.ToArray();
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
                    string md5;
                    // A failure on one file, such as a missing or unreadable file, records an
                    // empty string instead of failing the whole batch.
                    try
                    {
                        md5 = await ComputeAsync(path, token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        md5 = string.Empty;
                    }

                    results[path] = md5;

                    onItem?.Report((path, md5));
                    if (onCount is not null)
                    {
                        // Interlocked gives each finished item a distinct count from 1 to N,
                        // though parallel workers may deliver the reports out of order.
                        int n = Interlocked.Increment(ref processed);
                        onCount.Report(n);
                    }
                }).ConfigureAwait(false);

            // Copied into a plain case-insensitive Dictionary. Paths that differ only in case
            // collapse to one key holding the last result written.
            return new Dictionary<string, string>(results, StringComparer.OrdinalIgnoreCase);
        }
    }
}
