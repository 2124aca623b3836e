/*
 * An INI@Section@Key@Expected directive from update.dat.
 */
namespace GameLauncher.Models;

public sealed record IniDirective(string Section, string Key, string Expected);
