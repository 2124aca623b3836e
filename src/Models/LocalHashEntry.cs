/*
 * A cached file hash with the file metadata it was taken from, and the compact form that the
 * encrypted cache file stores.
 */
using System.Collections.Generic;

namespace GameLauncher.Models;

public sealed record LocalHashEntry(string Hash, long Length, long LastWriteUtcTicks, long CreationTimeUtcTicks, int FileAttributes);

public sealed class LocalHashIndex
{
    // Required, so a file in another shape fails this one instead of loading as an empty map.
    [System.Text.Json.Serialization.JsonRequired]
    public Dictionary<string, LocalHashEntryCompact> e { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class LocalHashEntryCompact
{
    public string h { get; set; } = string.Empty;
    public long l { get; set; }
    public long t { get; set; }
    public long c { get; set; }
    public int a { get; set; }
}
