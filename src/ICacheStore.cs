/*
 * Declares a cache store contract: a session folder, initialisation, cleanup that can optionally
 * reset mod files, storing mod entries, and generic load/save by local path, where the loaded type
 * must be constructible without arguments.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher;

public interface ICacheStore
{
    string SessionFolder { get; }
    Task CleanAsync(bool resetModFiles = false, CancellationToken ct = default);
    Task InitAsync(CancellationToken ct);
    Task StoreAsync(List<ModEntry> modEntries, CancellationToken ct);
    Task<T> LoadAsync<T>(string localPath, CancellationToken ct) where T : notnull, new();
    Task SaveAsync<T>(T data, string localPath, CancellationToken ct);
}
