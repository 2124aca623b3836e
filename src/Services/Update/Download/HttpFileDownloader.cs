/*
 * Downloads files over HTTP into local temp paths, retrying transient failures and capping batch
 * downloads at six at a time. DownloadAsync builds the URL from a base URI and a relative path.
 * ExecuteDownloadWithRetryAsync then calls ExecuteSingleDownloadAsync up to four times, with a
 * growing delay between attempts. Each attempt streams the response body to disk through
 * SaveStreamAsync and reports cumulative bytes. All requests share one HttpClient, either built
 * here with its own connection pool and default headers or supplied by the caller.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Constants;
using GameLauncher.Services.Helpers;
using GameLauncher.Services.Ui;

namespace GameLauncher.Services.Update.Download;

public class HttpFileDownloader : IFileDownloader, IDisposable
{
    private readonly HttpClient _http;
    private readonly ILogService _log;

    public HttpFileDownloader(ILogService log)
    {
        // Pooled connections are replaced after five minutes and dropped after two idle minutes.
        // Cookies are not stored between requests.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            MaxConnectionsPerServer = NetworkConstants.MaxConnectionsPerServer,
            PooledConnectionLifetime = TimeSpan.FromMinutes(NetworkConstants.PooledConnectionLifetimeMinutes),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(NetworkConstants.PooledConnectionIdleTimeoutMinutes),
            UseCookies = false,
            EnableMultipleHttp2Connections = true
        };
        _http = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromMinutes(NetworkConstants.HttpTimeoutMinutes)
        };
        // These headers are attached to every request sent through this client, including the HEAD
        // reachability check.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "*/*");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "de-DE,de;q=0.9,en;q=0.8");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip, deflate, br");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CFLauncher/1.0");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Connection", "keep-alive");
        _log = log;
    }

    /// <summary>
    /// With a caller-supplied client, none of the handler settings or default headers above apply,
    /// and Dispose still disposes that client.
    /// </summary>
    public HttpFileDownloader(HttpClient http, ILogService log)
    {
        _http = http;
        _log = log;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Uri BuildUri(Uri baseUri, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return baseUri;

        ReadOnlySpan<char> span = relativePath.AsSpan();
        int i = 0;
        while (i < span.Length && span[i] == '/')
            i++;

        span = span.Slice(i);

        var containsBackslash = span.IndexOf('\\') >= 0;

        // string.Create fills the new string straight from the original at offset i. Without
        // backslashes, the original string is reused when nothing was stripped.
        string rel = containsBackslash
            ? string.Create(span.Length, (relativePath, i), static (buf, state) =>
            {
                ReadOnlySpan<char> s = state.relativePath.AsSpan(state.i);
                for (int x = 0; x < s.Length; x++)
                    buf[x] = (s[x] == '\\') ? '/' : s[x];
            })
            : (i == 0 ? relativePath : span.ToString());

        return new Uri(baseUri, rel);
    }

    /// <summary>
    /// Larger expected downloads get larger copy buffers. For example, a 3 MB body falls under the
    /// 5 MiB bound and gets 256 KiB. An unknown length gets 1 MiB.
    /// </summary>
    private static int GetBufferSize(long? contentLength)
    {
        if (!contentLength.HasValue)
            return FileConstants.OneMegabyteBufferSize;

        long size = contentLength.Value;
        return size switch
        {
            < 512 * 1024 => FileConstants.SixtyFourKilobytesBufferSize,
            < 5 * 1024 * 1024 => FileConstants.QuarterMegabyteBufferSize,
            < 50 * 1024 * 1024 => 512 * 1024,
            < 500 * 1024 * 1024 => FileConstants.OneMegabyteBufferSize,
            _ => FileConstants.FourMegabyteBufferSize
        };
    }

    /// <summary>
    /// Cancellation, including HttpClient timeouts surfacing as TaskCanceledException, is never
    /// retried. An HttpRequestException without a status code (a connection failure) is retried, as
    /// are 408, 429, 500, 502, 503 and 504. DirectoryNotFoundException must stay above IOException
    /// because it derives from it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static bool IsRetryableException(Exception ex) => ex switch
    {
        OperationCanceledException => false,
        HttpRequestException http => http.StatusCode switch
        {
            null => true,
            HttpStatusCode.Forbidden or HttpStatusCode.NotFound => false,
            HttpStatusCode.Unauthorized => false,
            HttpStatusCode.RequestTimeout or
            HttpStatusCode.TooManyRequests or
            HttpStatusCode.InternalServerError or
            HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout => true,
            _ => false
        },
        DirectoryNotFoundException => false,
        IOException => true,
        UnauthorizedAccessException => false,
        _ => false
    };

    private static async Task SaveStreamAsync(HttpResponseMessage resp, string tempPath, IProgress<long>? progress, CancellationToken ct)
    {
        // Null when the server sends no Content-Length; this then selects the 1 MiB buffer and
        // skips pre-sizing.
        var contentLength = resp.Content.Headers.ContentLength;

        await using Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

        var directory = Path.GetDirectoryName(tempPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        FileHelper.EnsureWritable(tempPath);

        int bufferSize = GetBufferSize(contentLength);

        // Rent can return a larger array. Slicing to bufferSize below keeps each read at the
        // chosen size.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        try
        {
            // FileMode.Create truncates any earlier partial file, so each retry writes from byte
            // zero.
            await using var dst = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);

            // Pre-sizing only happens for a known positive length. A failure here is ignored and
            // the copy loop proceeds regardless.
            if (contentLength.HasValue && contentLength.Value > 0)
            {
                try { dst.SetLength(contentLength.Value); } catch { }
            }

            long total = 0;

            var bufferMemory = buffer.AsMemory(0, bufferSize);
            var hasProgress = progress != null;
            // Progress is throttled to at most one report per 100 ms, measured with the monotonic
            // tick count.
            long lastReport = Environment.TickCount64;

            int read;
            while ((read = await src.ReadAsync(bufferMemory, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(bufferMemory.Slice(0, read), ct).ConfigureAwait(false);
                total += read;

                if (hasProgress)
                {
                    var now = Environment.TickCount64;
                    if (now - lastReport >= 100)
                    {
                        lastReport = now;
                        progress!.Report(total);
                    }
                }
            }

            // A final report delivers the exact total, which throttling may have skipped.
            if (hasProgress)
                progress!.Report(total);
        }
        catch (OperationCanceledException)
        {
            // The FileStream declared in the try block is already disposed here, so the partial
            // file can be deleted. Other exceptions leave it for the next attempt to overwrite.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
        finally
        {
            // The pooled buffer is returned on success and on failure.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The delay is 2^retryCount × 100 ms, shifted by up to ±15 % at random, with a floor of 50 ms.
    /// For example, retry 1 gives 200 ms ±30 and retry 3 gives 800 ms ±120.
    /// </summary>
    private TimeSpan ComputeRetryDelayAndLog(int retryCount, string tempPath)
    {
        const int baseDelayMs = 100;
        const double jitterFactor = 0.15;

        double exponentialDelayMs = Math.Pow(2, retryCount) * baseDelayMs;
        double jitterMs = exponentialDelayMs * jitterFactor * (System.Random.Shared.NextDouble() * 2 - 1);
        double delayMs = Math.Max(50, exponentialDelayMs + jitterMs);

        var delay = TimeSpan.FromMilliseconds(delayMs);
        _log.LogWarning($"Download retry {retryCount}/3 for {Path.GetFileName(tempPath)} in {delay.TotalSeconds:F1}s");
        return delay;
    }

    private async Task ExecuteDownloadWithRetryAsync(Uri url, string tempPath, IProgress<long>? progress, CancellationToken ct)
    {
        // retryCount runs 0 to 3, giving at most four attempts.
        int retryCount = 0;
        Exception? lastException = null;

        while (retryCount <= NetworkConstants.MaxRetries)
        {
            try
            {
                var threadId = Environment.CurrentManagedThreadId;
                _log.Debug($"[Thread {threadId}] Starting download: {Path.GetFileName(tempPath)}");

                await ExecuteSingleDownloadAsync(url, tempPath, progress, ct).ConfigureAwait(false);
                
                _log.Debug($"[Thread {threadId}] Completed download: {Path.GetFileName(tempPath)}");
                return;
            }
            catch (Exception ex) when (retryCount < NetworkConstants.MaxRetries && IsRetryableException(ex))
            {
                // The filter above only catches while retryCount < 3. A failure on the fourth
                // attempt, or any non-retryable failure, propagates unchanged.
                lastException = ex;
                retryCount++;
                TimeSpan delay = ComputeRetryDelayAndLog(retryCount, tempPath);
                // Cancellation during the wait throws and ends the retries.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }

        throw lastException ?? new InvalidOperationException("Download failed after retries");
    }

    private async Task ExecuteSingleDownloadAsync(Uri url, string tempPath, IProgress<long>? progress, CancellationToken ct)
    {
        // Requests HTTP/2 but accepts a downgrade to HTTP/1.1 if the server does not offer it.
        using var req = new HttpRequestMessage(HttpMethod.Get, url)
        {
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            Version = HttpVersion.Version20
        };
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory. The
        // response is disposed after SaveStreamAsync finishes.
        using var resp = await _http
            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // This exception carries its StatusCode, so IsRetryableException treats it as permanent
        // and the download is not attempted again.
        if (resp.StatusCode == HttpStatusCode.Ambiguous)
        {
            var fileName = Path.GetFileName(tempPath);
            throw new HttpRequestException(
                $"HTTP 300 Multiple Choices for {fileName}. File not downloaded.", null, resp.StatusCode);
        }

        // Other non-success codes throw an HttpRequestException carrying the status code, which
        // IsRetryableException then classifies.
        resp.EnsureSuccessStatusCode();

        await SaveStreamAsync(resp, tempPath, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the shared client, even when it was supplied through the second constructor.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        GC.SuppressFinalize(this);
    }

    public async Task DownloadAsync(Uri baseUri, string relativePath, string tempPath, IProgress<long>? bytesProgress, CancellationToken ct)
    {
        Uri url = BuildUri(baseUri, relativePath);

        await ExecuteDownloadWithRetryAsync(url, tempPath, bytesProgress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every download task is created at once, and the semaphore lets six run concurrently.
    /// Task.WhenAll waits for all of them and then rethrows the first failure; a failed file does
    /// not cancel the others.
    /// </summary>
    public async Task DownloadBatchAsync(IEnumerable<(Uri baseUri, string relativePath, string tempPath, IProgress<long>? progress)> downloads, CancellationToken ct = default)
    {
        using var semaphore = new SemaphoreSlim(NetworkConstants.MaxConcurrentDownloads, NetworkConstants.MaxConcurrentDownloads);
        
        var tasks = downloads.Select(async d =>
        {
            // If cancellation hits while waiting, the exception is thrown before the try block, so
            // no slot is released that was never taken.
            await semaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await DownloadAsync(d.baseUri, d.relativePath, d.tempPath, d.progress, ct).ConfigureAwait(false);
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a HEAD to the base URI. Any non-2xx answer counts as unreachable.
    /// </summary>
    public async Task<bool> IsServerReachableAsync(Uri baseUri, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, baseUri);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Caller cancellation also lands here and yields false instead of throwing; other
            // exception types propagate.
            _log.LogWarning($"Server reachability check failed: {ex.Message}");
            return false;
        }
    }
}
