/*
 * Saves the per-file hash map to one file, optionally gzip-compressed and then protected with
 * Windows DPAPI using the chosen scope and entropy bytes. A save converts the map to a compact
 * index type with short property names, serialises it, compresses it, encrypts it, writes a .tmp
 * sibling and swaps that in through FileHelper.SafeReplace. A load undoes these steps loosely: a
 * payload that fails decryption is treated as unencrypted, gzip is recognised by its header, and
 * three JSON shapes are tried in turn before the file is set aside and an empty map returned. A
 * static semaphore serialises loads and saves across all instances.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using GameLauncher.Models;

using GameLauncher.Services.Helpers;

namespace GameLauncher.Services.Hashing
{
    public sealed class EncryptedLocalHashStore : ILocalHashStore
    {
        private readonly string _path;
        private readonly bool _saveEncrypt;
        private readonly bool _saveCompress;
        private readonly DataProtectionScope _scope;
        /// <summary>
        /// These bytes are mixed into the DPAPI protection, so a file only unprotects with the same
        /// entropy string and scope it was saved with.
        /// </summary>
        private readonly byte[] _entropy;
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = null
        };

        private static readonly JsonSerializerOptions JsonOptsNonIndented = new()
        {
            WriteIndented = false,
            PropertyNamingPolicy = null
        };

        /// <summary>
        /// Static, so every instance shares it, even instances that point at different paths.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        public EncryptedLocalHashStore(string path, bool compressForSave = true, bool encryptForSave = true, DataProtectionScope scope = DataProtectionScope.CurrentUser, string entropy = "SelneFen.localhash.v2")
        {
            _path = path;
            _saveCompress = compressForSave;
            _saveEncrypt = encryptForSave;
            _scope = scope;
            _entropy = Encoding.UTF8.GetBytes(entropy);
        }

        /// <summary>
        /// Plain mode means neither compression nor encryption; it is the only case where the
        /// output is readable text, indented and sorted.
        /// </summary>
        private bool IsPlain => !_saveEncrypt && !_saveCompress;

        /// <summary>
        /// Maps each public entry to the compact form field by field: h is the hash, l the length,
        /// t the last-write ticks, c the creation ticks and a the attributes.
        /// </summary>
        private static LocalHashIndex FromPublic(ConcurrentDictionary<string, LocalHashEntry> src)
        {
            var idx = new LocalHashIndex();
            idx.e.EnsureCapacity(src.Count);
            foreach (var (k, v) in src)
            {
                idx.e[k] = new LocalHashEntryCompact
                {
                    h = v.Hash,
                    l = v.Length,
                    t = v.LastWriteUtcTicks,
                    c = v.CreationTimeUtcTicks,
                    a = v.FileAttributes
                };
            }
            return idx;
        }

        /// <summary>
        /// SmallestSize gives up speed for the smallest output. leaveOpen keeps ms usable after the
        /// GZipStream is disposed, and that disposal must happen before ToArray so the final gzip
        /// block and trailer are flushed.
        /// </summary>
        private static byte[] Gzip(byte[] data)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
                gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Keys are case-insensitive, so paths that differ only in letter case map to one entry.
        /// </summary>
        private static ConcurrentDictionary<string, LocalHashEntry> NewEmpty()
            => new(StringComparer.OrdinalIgnoreCase);

        private static ConcurrentDictionary<string, LocalHashEntry> ToPublic(LocalHashIndex idx)
        {
            var dict = new ConcurrentDictionary<string, LocalHashEntry>(
                concurrencyLevel: Environment.ProcessorCount,
                capacity: idx.e.Count,
                comparer: StringComparer.OrdinalIgnoreCase);

            foreach (var (k, v) in idx.e)
            {
                dict[k] = new LocalHashEntry(
                    Hash: v.h,
                    Length: v.l,
                    LastWriteUtcTicks: v.t,
                    CreationTimeUtcTicks: v.c,
                    FileAttributes: v.a
                );
            }
            return dict;
        }

        /// <summary>
        /// The bytes 0x1F 0x8B are the gzip magic header. A payload without them, or one that fails
        /// to decompress, is returned unchanged so it can still be tried as JSON.
        /// </summary>
        private static byte[] TryGunzip(byte[] payload)
        {
            if (payload.Length < 2 || payload[0] != 0x1F || payload[1] != 0x8B) return payload;
            try
            {
                using var src = new MemoryStream(payload);
                using var gz = new GZipStream(src, CompressionMode.Decompress);
                using var dst = new MemoryStream();
                gz.CopyTo(dst);
                return dst.ToArray();
            }
            catch
            {
                return payload;
            }
        }

        /// <summary>
        /// Renames the unreadable file to its path plus ".corrupt-" and a UTC timestamp to the
        /// second, so the next save starts fresh while the old file is kept. Any failure here is
        /// ignored.
        /// </summary>
        private static void TryQuarantine(string path)
        {
            try
            {
                string quarantine = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                FileHelper.SafeMove(path, quarantine, overwrite: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing or zero-length file gives an empty map and is not quarantined.
        /// </summary>
        public async Task<ConcurrentDictionary<string, LocalHashEntry>> LoadAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!File.Exists(_path)) return NewEmpty();

                byte[] protectedBytes = await File.ReadAllBytesAsync(_path).ConfigureAwait(false);
                if (protectedBytes.Length == 0) return NewEmpty();

                byte[] unprotected;
                try
                {
                    // A failed unprotect is treated as data saved without encryption, so the raw
                    // bytes go on to the next steps.
                    unprotected = ProtectedData.Unprotect(protectedBytes, _entropy, _scope);
                }
                catch (CryptographicException ex)
                {
                    Console.WriteLine("Decryption failed: " + ex.Message + ". Assuming plain text.");
                    unprotected = protectedBytes;
                }

                unprotected = TryGunzip(unprotected);

                try
                {
                    // First shape: the compact index that SaveAsync writes, accepted only when its
                    // e map is present.
                    var idx = JsonSerializer.Deserialize<LocalHashIndex>(unprotected, JsonOpts);
                    if (idx?.e != null) return ToPublic(idx);
                }
                catch { /* ignore & fallback */ }

                try
                {
                    // Second shape: the public entry map serialised directly.
                    var dictPublic = JsonSerializer.Deserialize<ConcurrentDictionary<string, LocalHashEntry>>(unprotected, JsonOpts);
                    if (dictPublic != null) return new(dictPublic, StringComparer.OrdinalIgnoreCase);
                }
                catch { /* ignore & fallback */ }

                try
                {
                    // Third shape: a map from path to hash string only. Migrated entries get
                    // Length -1 and zero ticks and attributes, which marks their file metadata as
                    // unknown.
                    var legacy = JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(unprotected, JsonOptsNonIndented);
                    if (legacy != null)
                    {
                        var migrated = new ConcurrentDictionary<string, LocalHashEntry>(
                            concurrencyLevel: Environment.ProcessorCount,
                            capacity: legacy.Count,
                            comparer: StringComparer.OrdinalIgnoreCase);

                        foreach (var kv in legacy)
                            migrated[kv.Key] = new LocalHashEntry(kv.Value, Length: -1, LastWriteUtcTicks: 0, CreationTimeUtcTicks: 0, FileAttributes: 0);

                        return migrated;
                    }
                }
                catch { /* ignore & fallback */ }

                // Reached only when none of the three shapes parsed.
                TryQuarantine(_path);
                return NewEmpty();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task SaveAsync(ConcurrentDictionary<string, LocalHashEntry> hashes)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var index = FromPublic(hashes);

                // Copies the entries through a case-insensitive SortedDictionary, so the rebuilt
                // dictionary is filled in key order for readable plain files. A single entry needs
                // no sort.
                if (IsPlain && index.e.Count > 1)
                {
                    var sorted = new SortedDictionary<string, LocalHashEntryCompact>(index.e, StringComparer.OrdinalIgnoreCase);
                    index.e = new Dictionary<string, LocalHashEntryCompact>(sorted, StringComparer.OrdinalIgnoreCase);
                }

                var jsonOpts = IsPlain ? JsonOpts : JsonOptsNonIndented;

                byte[] json = JsonSerializer.SerializeToUtf8Bytes(index, jsonOpts);
                // Compression must come before encryption, because LoadAsync unprotects first and
                // gunzips second.
                byte[] payload = _saveCompress ? Gzip(json) : json;
                byte[] toWrite = _saveEncrypt
                    ? ProtectedData.Protect(payload, _entropy, _scope)
                    : payload;

                // A path with no directory part, such as a bare file name, skips directory
                // creation.
                string? dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Writing the whole file to .tmp first means an interrupted save leaves the
                // previous file intact. SafeReplace then swaps the new file in, using a .bak
                // backup.
                string tmp = _path + ".tmp";

                await FileHelper.SafeWriteAllBytesAsync(tmp, toWrite).ConfigureAwait(false);
                FileHelper.SafeReplace(tmp, _path, _path + ".bak");
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
