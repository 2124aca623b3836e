/*
 * Reads and writes the launcher's INI settings file. LoadAsync creates a default file when none
 * exists and parses every section into case-insensitive dictionaries. It then fills
 * LauncherSettings from [General], collects the option lists from the Shaders, ParticleColors,
 * MouseCursors, HudOptions and AspectRatios sections, and reads each named option's own section as
 * a list of copy or delete operations. SaveGeneralAsync rewrites only the [General] block through
 * a temporary file. Preview images for options are looked up among the assembly's embedded WPF
 * resources, and secrets can be stored DPAPI-protected for the current Windows user.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Constants;
using GameLauncher.Services;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using GameLauncher.Services.Hashing;
using GameLauncher.Models;
using System.IO.Hashing;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services;

public sealed class LauncherIniStore : ILauncherIniStore
{
    /// <summary>
    /// Marks values that hold base64 DPAPI output; values without it are read back as plain text.
    /// </summary>
    private const string EncryptedValuePrefix = "enc:";

    /// <summary>One entropy for DPAPI — same every run; do not change or existing <c>enc:…</c> values stop decrypting.</summary>
    private static readonly byte[] CredentialEntropy =
        Encoding.UTF8.GetBytes("CFLauncher.mpidbackup.credentials.v1");

    /// <summary>Writes a minimal INI with only the General section.</summary>
    private static async Task CreateDefaultIniAsync(string iniPath, CancellationToken ct)
    {
        // These defaults match the fallbacks LoadAsync uses for missing keys, including
        // AspectRatio, which is left null so no aspect key is written.
        var s = new LauncherSettings
        {
            IniPath = iniPath,
            OpenSP = 0,
            ActiveShader = 0,
            AspectRatio = null,
            WindowMode = 0,
            ActiveParticleColor = 0,
            ActiveMouseCursor = 0,
            ActiveHudOption = -1,
            AdjDesktopRes = 1,
            UseLowRes = 0,
            Version = 0,
            UiScale = UiConstants.DefaultUiScale,
            VolumeLevel = UiConstants.DefaultMusicVolume,
            MusicEnabled = 1,
            MpidBackupEnabled = 0,
            MpidBackupTargetPath = ""
        };
        var blockGeneral = CreateGeneralSectionBlock(s);
        // Only [General] is written, so loading this file finds no option sections and every
        // option list comes back empty.
        await File.WriteAllLinesAsync(iniPath, blockGeneral, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the [General] lines in a fixed order and ends them with a blank line that separates
    /// the block from whatever follows. Doubles use the invariant culture so GetDouble reads them
    /// back on any locale; e.g. 0.035 stays "0.035" and does not become "0,035".
    /// </summary>
    private static string[] CreateGeneralSectionBlock(LauncherSettings launcherSettings)
    {
        var list = new List<string>
        {
            "[General]",
            $"{nameof(LauncherSettings.OpenSP)}={launcherSettings.OpenSP}",
            $"{nameof(LauncherSettings.ActiveShader)}={launcherSettings.ActiveShader}",
            $"{nameof(LauncherSettings.WindowMode)}={launcherSettings.WindowMode}",
            $"{nameof(LauncherSettings.ActiveParticleColor)}={launcherSettings.ActiveParticleColor}",
            $"{nameof(LauncherSettings.ActiveMouseCursor)}={launcherSettings.ActiveMouseCursor}",
            $"{nameof(LauncherSettings.ActiveHudOption)}={launcherSettings.ActiveHudOption}",
            $"{nameof(LauncherSettings.AdjDesktopRes)}={launcherSettings.AdjDesktopRes}",
            $"{nameof(LauncherSettings.UseLowRes)}={launcherSettings.UseLowRes}",
            $"{nameof(LauncherSettings.Version)}={launcherSettings.Version}",
            "UiScale=" + launcherSettings.UiScale.ToString(CultureInfo.InvariantCulture),
            "VolumeLevel=" + launcherSettings.VolumeLevel.ToString(CultureInfo.InvariantCulture),
            $"{nameof(LauncherSettings.MusicEnabled)}={launcherSettings.MusicEnabled}",
            $"{nameof(LauncherSettings.MpidBackupEnabled)}={launcherSettings.MpidBackupEnabled}",
            $"{nameof(LauncherSettings.MpidBackupTargetPath)}={launcherSettings.MpidBackupTargetPath}"
        };
        // Written under ActiveAspectRatio, the key LoadAsync checks before AspectRatio; when there
        // is no value, no line is written and it loads as null.
        if (launcherSettings.AspectRatio.HasValue)
            list.Add($"ActiveAspectRatio={launcherSettings.AspectRatio.Value}");
        list.Add("");
        return list.ToArray();
    }

    /// <summary>
    /// Yields entries whose key is keyName itself or keyName followed by a digit, ignoring case.
    /// This pairs with ParseIni's renaming of repeated keys: three Shader= lines become Shader,
    /// Shader1 and Shader2, and all three are returned. A key like ShaderPack is skipped because
    /// the character after the prefix is not a digit.
    /// </summary>
    private static IEnumerable<(string Key, string Value)> EnumEntries(Dictionary<string, string> sec, string keyName)
    {
        var n = keyName.Length;
        foreach (var kv in sec)
        {
            var lenK = kv.Key.Length;
            if (lenK == n)
            {
                if (kv.Key.Equals(keyName, StringComparison.OrdinalIgnoreCase))
                    yield return (kv.Key, kv.Value);
            }
            else if (lenK > n
                     && kv.Key.StartsWith(keyName, StringComparison.OrdinalIgnoreCase)
                     && char.IsDigit(kv.Key[n]))
                yield return (kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Start is the header line and end is the last line before the next [..] header, or the file's
    /// last line, so trailing blank lines inside the section fall within the range. An absent
    /// header gives (-1, -1), and a header on the last line gives start == end.
    /// </summary>
    private static (int start, int end) FindSection(string[] lines, string sectionName)
    {
        var target = $"[{sectionName}]";
        var start = -1;
        var end = lines.Length - 1;
        for (var i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            if (start < 0)
            {
                if (string.Equals(t, target, StringComparison.OrdinalIgnoreCase)) start = i;
            }
            else
            {
                if (t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal))
                {
                    end = i - 1;
                    break;
                }

                if (i == lines.Length - 1) end = i;
            }
        }

        return (start, start < 0 ? -1 : end);
    }

    private static double GetDouble(Dictionary<string, string> sec, string key, double def)
    {
        // Unparsable text falls back to def, as does a missing key.
        return sec.TryGetValue(key, out var v)
               && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : def;
    }

    private static string GetString(Dictionary<string, string> sec, string key, string def)
    {
        return sec.TryGetValue(key, out var v) ? v : def;
    }

    private static int GetInt(Dictionary<string, string> sec, string key, int def)
    {
        return sec.TryGetValue(key, out var v) && int.TryParse(v, out var r) ? r : def;
    }

    /// <summary>
    /// Produces enc: plus base64 of a DPAPI blob tied to the current Windows user and the fixed
    /// entropy; blank input becomes an empty string and is not encrypted.
    /// </summary>
    private static string EncryptSecretForIni(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var raw = Encoding.UTF8.GetBytes(value);
        var protectedBytes = ProtectedData.Protect(raw, CredentialEntropy, DataProtectionScope.CurrentUser);
        return EncryptedValuePrefix + Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Unprefixed values are returned unchanged, so plain text typed into the INI still works. Bad
    /// base64, a blob from another user or any other DPAPI failure yields an empty string instead
    /// of an exception.
    /// </summary>
    private static string DecryptSecretFromIni(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        if (!value.StartsWith(EncryptedValuePrefix, StringComparison.Ordinal)) return value;

        var encoded = value.Substring(EncryptedValuePrefix.Length);
        if (string.IsNullOrWhiteSpace(encoded)) return string.Empty;

        try
        {
            var protectedBytes = Convert.FromBase64String(encoded);
            var raw = ProtectedData.Unprotect(protectedBytes, CredentialEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int? GetIntOrNull(Dictionary<string, string> sec, string key)
    {
        // Has no default, so LoadAsync can tell an absent aspect key from a stored value.
        return sec.TryGetValue(key, out var v) && int.TryParse(v, out var r) ? r : null;
    }

    private static Dictionary<string, string> GetSec(
        Dictionary<string, Dictionary<string, string>> sections,
        string name)
    {
        // A missing section reads as an empty case-insensitive dictionary, so callers need no null
        // checks and treat it like an empty section.
        return sections.TryGetValue(name, out var d) ? d : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps section name to key to value, all case-insensitive. Blank lines, lines starting with ;
    /// or #, and lines before the first header are skipped. A repeated section header replaces the
    /// earlier dictionary, so only its last occurrence survives.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseIni(string[] lines)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;

            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                var name = line[1..^1].Trim();
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections[name] = current;
                counts.Clear();
                continue;
            }

            if (current == null) continue;

            var i = line.IndexOf('=');
            if (i >= 0)
            {
                var key = line[..i].Trim();
                var value = line[(i + 1)..].Trim();
                // A repeated key gets a running number appended: the second Color= becomes Color1
                // and the third becomes Color2. Numbering restarts in each section.
                if (current.ContainsKey(key))
                {
                    if (!counts.ContainsKey(key)) counts[key] = 0;
                    counts[key]++;
                    var newKey = $"{key}{counts[key]}";
                    current[newKey] = value;
                }
                else
                {
                    current[key] = value;
                }
            }
            else
            {
                // A line without '=' is kept as a key with an empty value; option sections store
                // their source|target operations this way.
                current[line] = "";
            }
        }

        return sections;
    }

    /// <summary>
    /// Splits "name|preview" once, at the first '|'. Every entry uses an explicit preview token;
    /// without one, colour entries search embedded images under Previews/Colors and cursor and HUD
    /// entries under Previews/Cursors.
    /// </summary>
    private static OptionItem ParseOptionItem(string raw, bool isColorEntry)
    {
        var parts = raw.Split('|', 2, StringSplitOptions.TrimEntries);
        var name = parts[0];
        var previewToken = parts.Length > 1 ? parts[1] : null;

        if (isColorEntry)
        {
            var resolved = previewToken
                ?? TryFindPreviewPathInAssembly(name, "Previews/Colors");
            return new OptionItem { Name = name, PreviewResourcePath = resolved };
        }

        var chosen = previewToken ?? TryFindPreviewPathInAssembly(name, "Previews/Cursors");
        return new OptionItem { Name = name, PreviewResourcePath = chosen };
    }

    /// <summary>Returns the first preview resource path that exists for the option name, or null.</summary>
    private static string? TryFindPreviewPathInAssembly(string name, string previewSubdir)
    {
        // The name is URI-escaped before lookup, e.g. "Blue Fire" checks
        // previews/colors/blue%20fire.png, then .jpg, then .bmp. The first hit is returned without
        // lowercasing.
        var safeName = Uri.EscapeDataString(name);
        foreach (var ext in PreviewImageExtensions)
        {
            var key = $"{previewSubdir}/{safeName}{ext}".ToLowerInvariant();
            if (EmbeddedResourceKeys.Value.Contains(key))
                return $"{previewSubdir}/{safeName}{ext}";
        }

        return null;
    }

    public async Task<LauncherSettings> LoadAsync(string iniPath, CancellationToken ct = default)
    {
        // A missing file is created with defaults first, so the read below has a file to open.
        if (!File.Exists(iniPath))
            await CreateDefaultIniAsync(iniPath, ct).ConfigureAwait(true);

        var lines = await File.ReadAllLinesAsync(iniPath, ct).ConfigureAwait(true);
        var sections = ParseIni(lines);
        var s = new LauncherSettings { IniPath = iniPath };

        var general = GetSec(sections, "General");
        s.ActiveShader = GetInt(general, nameof(LauncherSettings.ActiveShader), 0);
        s.ActiveParticleColor = GetInt(general, nameof(LauncherSettings.ActiveParticleColor), 0);
        s.ActiveMouseCursor = GetInt(general, nameof(LauncherSettings.ActiveMouseCursor), 0);
        s.ActiveHudOption = GetInt(general, nameof(LauncherSettings.ActiveHudOption), -1);
        s.WindowMode = GetInt(general, nameof(LauncherSettings.WindowMode), 0);
        s.OpenSP = GetInt(general, nameof(LauncherSettings.OpenSP), 0);
        s.AdjDesktopRes = GetInt(general, nameof(LauncherSettings.AdjDesktopRes), 1);
        s.UseLowRes = GetInt(general, nameof(LauncherSettings.UseLowRes), 0);
        s.Version = GetInt(general, nameof(LauncherSettings.Version), 0);
        // Out-of-range values are pulled into bounds, not rejected: UiScale 2.0 loads as 1.5 and
        // VolumeLevel -0.2 loads as 0.0.
        s.UiScale = Math.Clamp(GetDouble(general, nameof(LauncherSettings.UiScale), UiConstants.DefaultUiScale), UiConstants.MinUiScale, UiConstants.MaxUiScale);
        s.VolumeLevel = Math.Clamp(GetDouble(general, nameof(LauncherSettings.VolumeLevel), UiConstants.DefaultMusicVolume), UiConstants.MinMusicVolume, UiConstants.MaxMusicVolume);
        s.MusicEnabled = GetInt(general, nameof(LauncherSettings.MusicEnabled), 1);
        s.MpidBackupEnabled = GetInt(general, nameof(LauncherSettings.MpidBackupEnabled), 0);
        s.MpidBackupTargetPath = GetString(general, nameof(LauncherSettings.MpidBackupTargetPath), "");
        // ActiveAspectRatio wins when both keys exist, and a stored 0 is turned into -1.
        s.AspectRatio = GetIntOrNull(general, "ActiveAspectRatio") ?? GetIntOrNull(general, "AspectRatio");
        if (s.AspectRatio == 0) s.AspectRatio = -1;

        var shaderSec = GetSec(sections, "Shaders");
        foreach (var entry in EnumEntries(shaderSec, "Shader"))
        {
            s.ShaderNames.Add(entry.Value);
        }

        var colorSec = GetSec(sections, "ParticleColors");
        foreach (var entry in EnumEntries(colorSec, "Color"))
        {
            s.ParticleColorOptions.Add(ParseOptionItem(entry.Value, isColorEntry: true));
        }

        var cursorSec = GetSec(sections, "MouseCursors");
        foreach (var entry in EnumEntries(cursorSec, "Cursor"))
        {
            s.MouseCursorOptions.Add(ParseOptionItem(entry.Value, isColorEntry: false));
        }

        var hudSec = GetSec(sections, "HudOptions");
        foreach (var entry in EnumEntries(hudSec, "Hud"))
        {
            s.HudOptions.Add(ParseOptionItem(entry.Value, isColorEntry: false));
        }

        var aspectSec = GetSec(sections, "AspectRatios");
        foreach (var entry in EnumEntries(aspectSec, "AspectRatio"))
        {
            s.AspectRatioOptions.Add(entry.Value);
        }

        // Reads the section named after an option as its file operations, one per key of the form
        // source|target, or d|target for a delete, both relative to the game root. Keys with fewer
        // than two non-empty parts are ignored. A repeated option name overwrites the earlier
        // list.
        void LoadOptionOps(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // GetSec returns an empty dictionary for a missing section, so it takes the same
            // empty-list path as the None-style case below.
            var sec = GetSec(sections, name);
            var ops = new List<CopyFileOp>();

            // "None"-style profile: empty section — valid; no file copies. Do not log as missing.
            if (sec.Count == 0)
            {
                s.OptionsByName[name] = ops;
                return;
            }

            foreach (var key in sec.Select(kv => kv.Key))
            {
                var p = key.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                if (p[0].Equals("d", StringComparison.OrdinalIgnoreCase))
                    ops.Add(new CopyFileOp
                    {
                        IsDelete = true, Target = p[1]
                    });
                else
                    ops.Add(new CopyFileOp
                    {
                        IsDelete = false, Source = p[0], Target = p[1]
                    });
            }

            s.OptionsByName[name] = ops;
        }

        // Every listed option gets an OptionsByName entry, even one whose section is absent;
        // GameOptionApplier looks these up by name.
        foreach (var n in s.ShaderNames) LoadOptionOps(n);
        foreach (var o in s.ParticleColorOptions) LoadOptionOps(o.Name);
        foreach (var o in s.MouseCursorOptions) LoadOptionOps(o.Name);
        foreach (var o in s.HudOptions) LoadOptionOps(o.Name);
        return s;
    }

    /// <summary>
    /// Replaces only the <c>[General]</c> section; rest of the INI (option sections) stay as is.
    /// </summary>
    public async Task SaveGeneralAsync(LauncherSettings s, CancellationToken ct = default)
    {
        // The file at IniPath must already exist, because no default is created here.
        var path = s.IniPath;
        var lines = await File.ReadAllLinesAsync(path, ct).ConfigureAwait(true);
        var (start, end) = FindSection(lines, "General");
        var blockGeneral = CreateGeneralSectionBlock(s);

        var merged = new List<string>();
        // With no [General] yet, the whole file is kept and the block is appended, after one blank
        // line unless the file already ends with one.
        if (start < 0)
        {
            merged.AddRange(lines);

            if (merged.Count > 0 && !string.IsNullOrWhiteSpace(merged[^1]))
                merged.Add("");

            merged.AddRange(blockGeneral);
        }
        else
        {
            // Otherwise the lines from the header through end are replaced by the new block. At
            // most one blank line after that range is also dropped, since the block already ends
            // with an empty line.
            merged.AddRange(lines.Take(start));

            merged.AddRange(blockGeneral);

            var after = end + 1;
            if (after < lines.Length && string.IsNullOrWhiteSpace(lines[after])) after++;

            merged.AddRange(lines.Skip(after));
        }

        // The merged text goes to a .tmp beside the INI with write-through. FileHelper.SafeReplace
        // then swaps it in using a .bak path, and the .bak is removed afterwards.
        var tmp = path + ".tmp";
        var backup = path + ".bak";
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, FileConstants.SixteenKilobytesBufferSize,
                         FileOptions.Asynchronous | FileOptions.WriteThrough))
        await using (var writer = new StreamWriter(fs, bufferSize: FileConstants.SixteenKilobytesBufferSize))
        {
            foreach (var line in merged)
                await writer.WriteLineAsync(line).ConfigureAwait(true);

            await writer.FlushAsync(ct).ConfigureAwait(true);
        }

        Helpers.FileHelper.SafeReplace(tmp, path, backup, true);
        Helpers.FileHelper.SafeDelete(backup);
    }

    /// <summary>Resource keys in the assembly's .g.resources, used to look up preview images.</summary>
    private static readonly Lazy<IReadOnlySet<string>> EmbeddedResourceKeys = new(() =>
    {
        // The manifest prefix is always the assembly simple name, regardless of output .exe name.
        var entry = Assembly.GetExecutingAssembly();
        // Falls back to the name GameLauncher when the assembly name is null.
        var manifestName = (entry.GetName().Name ?? "GameLauncher") + ".g.resources";

        // Built once, on the first preview lookup; if this stream is absent, every lookup returns
        // null.
        using var stream = entry.GetManifestResourceStream(manifestName);
        if (stream == null)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Case-insensitive, so the lowercased lookup keys match however the resource names are
        // stored.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new ResourceReader(stream);
        foreach (System.Collections.DictionaryEntry e in reader)
            set.Add((string)e.Key);
        return set;
    });

    /// <summary>
    /// Checked in this order, so .png wins when one option has several image formats.
    /// </summary>
    private static readonly string[] PreviewImageExtensions = [
        ".png",
        ".jpg",
        ".bmp",
    ];
}
