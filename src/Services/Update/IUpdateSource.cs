using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services.Update;

/// <summary>
///     Retrieves a raw update.dat stream and manages its cache lifecycle.
/// </summary>
public interface IUpdateSource
{
    /// <summary>
    ///     Downloads or returns a cached update.dat content as a stream.
    /// </summary>
    Task<Stream> GetUpdateDatAsync(CancellationToken ct);

    /// <summary>
    ///     Invalidates the cached update.dat content.
    /// </summary>
    void InvalidateCache();

    /// <summary>
    ///     Disposes and re-creates the internal HttpClient handler.
    /// </summary>
    void ResetClient();
}
