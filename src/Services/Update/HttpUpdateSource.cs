/*
 * Downloads the update list from one fixed absolute URL and keeps the bytes in memory for ten
 * minutes, measured on the monotonic Environment.TickCount64 clock. A semaphore lets one caller
 * fetch at a time, so callers arriving during a download wait and then reuse its buffer. Each
 * caller gets its own read-only MemoryStream over the shared array. InvalidateCache and
 * ResetClient clear the cache so the next call downloads again, and ResetClient also replaces the
 * HttpClient.
 */
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Buffers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using GameLauncher.Constants;
using GameLauncher.Services.Hashing;
using GameLauncher.Models;

namespace GameLauncher.Services.Update;

public class HttpUpdateSource : IUpdateSource, IDisposable
{
    private const long CacheDurationMs = 600_000;

    private System.Net.Http.HttpClient _http;
    private readonly Uri _uri;
    private long _lastFetchTick;
    private byte[]? _updateDatCache;
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    public HttpUpdateSource(string updateDatUrl)
    {
        _http = CreateHttpClient();
        // Throws here if the URL is not absolute.
        _uri = new Uri(updateDatUrl, UriKind.Absolute);
    }

    private static System.Net.Http.HttpClient CreateHttpClient()
    {
        // Pooled connections are replaced after five minutes, gzip, deflate and Brotli responses
        // are decompressed by the handler, and no cookies are kept.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            PooledConnectionLifetime = TimeSpan.FromMinutes(NetworkConstants.PooledConnectionLifetimeMinutes),
            UseCookies = false,
            EnableMultipleHttp2Connections = true,
        };

        return new System.Net.Http.HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromMinutes(2),
        };
    }

    /// <summary>
    /// Releases the underlying <see cref="HttpClient"/> and its connection pool so sockets aren't leaked.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        GC.SuppressFinalize(this);
    }

    public async Task<Stream> GetUpdateDatAsync(CancellationToken ct)
    {
        await _cacheLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read once, so an InvalidateCache from another thread cannot null it under this call.
            var cached = _updateDatCache;
            var needsRefresh = cached == null
                || Environment.TickCount64 - _lastFetchTick > CacheDurationMs;

            if (needsRefresh)
            {
                // On an error status, EnsureSuccessStatusCode throws and leaves the previous
                // buffer and timestamp untouched; the finally block still releases the lock.
                using var response = await _http.GetAsync(_uri, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // HttpClient already decompresses transparently via SocketsHttpHandler
                var buffer = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                _updateDatCache = cached = buffer;
                _lastFetchTick = Environment.TickCount64;
            }

            // writable: false stops callers from changing the shared cached array through their
            // stream.
            return new MemoryStream(cached!, writable: false);
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    public void InvalidateCache()
    {
        _updateDatCache = null;
        _lastFetchTick = 0;
    }

    /// <summary>
    /// Swaps in a fresh <see cref="System.Net.Http.HttpClient"/>, disposes the old one, and clears the in-memory update.dat cache.
    /// Call when outbound networking must be reset.
    /// </summary>
    public void ResetClient()
    {
        var previous = _http;
        _http = CreateHttpClient();
        previous.Dispose();
        _updateDatCache = null;
        _lastFetchTick = 0;
    }
}
