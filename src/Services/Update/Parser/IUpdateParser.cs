/*
 * Contract that turns an update.dat stream into a structured manifest asynchronously.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services.Update.Parser;

public interface IUpdateParser
{
    /// <summary>
    ///     Parses update.dat stream and returns structured manifest
    /// </summary>
    Task<UpdateManifest> ParseAsync(Stream iniStream, CancellationToken ct);
}
