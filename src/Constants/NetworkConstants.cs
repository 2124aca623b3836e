/*
 * Holds the update server addresses, the download concurrency and retry limits, the HTTP timeouts
 * and the default request headers.
 */
namespace GameLauncher.Constants;

public static class NetworkConstants
{
    /// <summary>
    /// The one update server address; the environment variable LAUNCHER_UPDATE_URL replaces it,
    /// e.g. http://127.0.0.1:8000/ for the local stand-in server from stubs/.
    /// </summary>
    public static readonly string BaseUpdateUrl =
        Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_URL") ?? "https://updates.example/DE/CFupdates20/";

    public static readonly string UpdateUrl = BaseUpdateUrl.TrimEnd('/') + "/update.dat";

    public const int MaxConcurrentDownloads = 6;

    public const int MaxConnectionsPerServer = 16;

    public const int MaxRetries = 3;

    public const int HttpTimeoutMinutes = 5;

    public const int PooledConnectionLifetimeMinutes = 5;

    public const int PooledConnectionIdleTimeoutMinutes = 2;

    public const string UserAgent = "CFLauncher/1.0";

    public const string AcceptHeader = "*/*";

    /// <summary>
    /// Prefers German, then English at quality 0.8.
    /// </summary>
    public const string AcceptLanguageHeader = "de-DE,de;q=0.9,en;q=0.8";

    public const string AcceptEncodingHeader = "gzip, deflate, br";

    public const string CacheControlHeader = "no-cache";

    public const string ConnectionHeader = "keep-alive";
}
