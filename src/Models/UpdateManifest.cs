/*
 * The parsed update.dat: game file entries, launcher file entries and the game's start arguments.
 */
using System.Collections.Generic;
using GameLauncher.Constants;

namespace GameLauncher.Models;

public sealed record UpdateManifest(
    IReadOnlyList<UpdateFile> GameFileUpdates,
    IReadOnlyList<UpdateFile> LauncherUpdates,
    string FlArguments);

/// <summary>
/// One update.dat line: Target is relative to the install folder, Source relative to the update
/// address. Hash holds an MD5, "immer" (always fetch) or an INI@Section@Key@Expected directive.
/// </summary>
public sealed record UpdateFile(string Target, string Source, string Hash, bool IsDelete)
{
    public bool IsAlways => Hash.Equals(IniConstants.AlwaysUpdateDirective, StringComparison.OrdinalIgnoreCase);

    public bool IsIniUpdate => Hash.StartsWith(IniConstants.IniDirectivePrefix, StringComparison.OrdinalIgnoreCase);
}
