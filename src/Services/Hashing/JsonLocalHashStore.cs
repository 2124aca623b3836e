/*
 * Stores the public hash map as compact JSON in one file, using the same
 * temporary-file-and-replace save as the encrypted store but with no compression or encryption. A
 * load accepts the full entry format or an older map from path to hash string, and migrates the
 * older one. If neither parses, the file is renamed aside and an empty map returned. A static
 * semaphore serialises loads and saves across all instances.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

using GameLauncher.Constants;
using GameLauncher.Models;

using GameLauncher.Services.Helpers;

namespace GameLauncher.Services.Hashing
{
    public class JsonLocalHashStore : ILocalHashStore
    {
        private readonly string _path;
        private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = false };
        /// <summary>
        /// Static, so all instances share one gate whatever their path.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        public JsonLocalHashStore(string path) => _path = path;

        public async Task SaveAsync(ConcurrentDictionary<string, LocalHashEntry> hashes)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                string? directory = Path.GetDirectoryName(_path);
                // The null-forgiving operator assumes _path has a directory part.
                Directory.CreateDirectory(directory!);
                string tmp = _path + ".tmp";
                string bak = _path + ".bak";

#pragma warning disable CA2007
                // WriteThrough asks the OS to push writes to disk before returning, and
                // FileShare.None keeps other readers off the half-written temp file. The stream is
                // disposed before the replace, so the file is closed and flushed by then.
                await using (var fs = new FileStream(
                    path: tmp,
                    mode: FileMode.Create,
                    access: FileAccess.Write,
                    share: FileShare.None,
                    bufferSize: FileConstants.SixtyFourKilobytesBufferSize,
                    options: FileOptions.Asynchronous | FileOptions.WriteThrough))
                {
                    await JsonSerializer.SerializeAsync(fs, hashes, _jsonOptions).ConfigureAwait(false);
                }
#pragma warning restore CA2007

                FileHelper.SafeReplace(tmp, _path!, bak);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<ConcurrentDictionary<string, LocalHashEntry>> LoadAsync()
        {
#pragma warning disable CA2007
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!File.Exists(_path))
                {
#pragma warning restore CA2007
                    return new(StringComparer.OrdinalIgnoreCase);
                }

                var fi = new FileInfo(_path);
                // Zero-length or whitespace-only files count as empty rather than corrupt, so they
                // are not quarantined.
                if (fi.Length == 0)
                {
                    return new(StringComparer.OrdinalIgnoreCase);
                }

                string txt = await File.ReadAllTextAsync(_path).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(txt))
                {
                    return new(StringComparer.OrdinalIgnoreCase);
                }

                try
                {
                    // Only a JsonException falls through to the legacy attempt. A literal JSON
                    // null also falls through, because rich is then null.
                    var rich = JsonSerializer.Deserialize<ConcurrentDictionary<string, LocalHashEntry>>(txt);
                    if (rich is not null)
                    {
                        return new(rich, StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (JsonException)
                {
                }

                try
                {
                    // A JSON null here yields an empty map.
                    var legacy = JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(txt) ?? new();
                    var migrated = new ConcurrentDictionary<string, LocalHashEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in legacy)
                    {
                        // Positional arguments: the hash, Length -1, then zero for both tick
                        // values and the attributes, which marks the metadata as unknown.
                        migrated[kv.Key] = new LocalHashEntry(kv.Value, -1, 0, 0, 0);
                    }

                    return migrated;
                }
                catch (JsonException)
                {
                    try
                    {
                        // The quarantine name is the path plus ".corrupt-" and a UTC timestamp to
                        // the second. SafeMove is called without overwrite, and any failure is
                        // ignored.
                        string quarantine = _path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        FileHelper.SafeMove(_path, quarantine);
                    }
                    catch
                    {
                    }

                    return new(StringComparer.OrdinalIgnoreCase);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
