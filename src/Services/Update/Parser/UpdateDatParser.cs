/*
 * Reads update.dat: an INI-style text with the sections [UpdateFiles] (game files),
 * [UpdateLauncher] (launcher files) and [FlArguments] (the game's start arguments). A file line is
 * target|source|hash, a delete line is d|target; ';' and '#' start comments.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Constants;
using GameLauncher.Models;

namespace GameLauncher.Services.Update.Parser;

public sealed class UpdateDatParser : IUpdateParser
{
    public async Task<UpdateManifest> ParseAsync(Stream iniStream, CancellationToken ct)
    {
        var gameFiles = new List<UpdateFile>();
        var launcherFiles = new List<UpdateFile>();
        var arguments = new List<string>();
        // Section stays empty until the first header, so data lines before any header match no
        // section and are skipped.
        string section = string.Empty;

        // The reader owns the stream and disposes it when parsing ends, so the caller's stream is
        // closed afterwards.
        using var reader = new StreamReader(iniStream);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } raw)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == IniConstants.CommentMarkerSemicolon || line[0] == IniConstants.CommentMarkerHash)
                continue;

            // A header needs both brackets on the trimmed line; "[Foo" without the closing bracket
            // is treated as a data line.
            if (line[0] == IniConstants.SectionStartMarker && line[^1] == IniConstants.SectionEndMarker)
            {
                section = line[1..^1].Trim();
                continue;
            }

            // Every non-comment line in this section is kept whole; the lines are joined with
            // single spaces at the end, so "-nointro" and "-w" on two lines give "-nointro -w".
            if (section.Equals(IniConstants.UpdateFlArguments, StringComparison.OrdinalIgnoreCase))
            {
                arguments.Add(line);
                continue;
            }

            var target = section.Equals(IniConstants.UpdateFilesSection, StringComparison.OrdinalIgnoreCase) ? gameFiles
                : section.Equals(IniConstants.UpdateLauncherSection, StringComparison.OrdinalIgnoreCase) ? launcherFiles
                : null;
            // A line always yields at least one part; "EXE/a.dll|files/a.dll|<md5>" gives three,
            // and parts after the third are ignored.
            var parts = line.Split(IniConstants.OperationSeparator, StringSplitOptions.TrimEntries);
            if (target is null || parts[0].Length == 0)
                continue;

            // "d|old.txt" becomes a delete of old.txt with empty source and hash; a bare "d" with
            // no target is dropped.
            if (parts[0].Equals(IniConstants.DeleteOperationMarker, StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length > 1 && parts[1].Length > 0)
                    target.Add(new UpdateFile(parts[1], string.Empty, string.Empty, IsDelete: true));
                continue;
            }

            // A line holding only a target, such as "readme.txt", uses the target as its source
            // and gets an empty hash.
            var source = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : parts[0];
            target.Add(new UpdateFile(parts[0], source, parts.Length > 2 ? parts[2] : string.Empty, IsDelete: false));
        }

        // A stream with no known sections still returns empty lists and an empty argument string.
        return new UpdateManifest(gameFiles, launcherFiles, string.Join(' ', arguments));
    }
}
