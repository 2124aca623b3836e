/*
 * Contract that loads and saves the whole local hash map as a concurrent dictionary of entries.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services.Hashing;

public interface ILocalHashStore
{
    Task<ConcurrentDictionary<string, LocalHashEntry>> LoadAsync();

    Task SaveAsync(ConcurrentDictionary<string, LocalHashEntry> hashes);
}
