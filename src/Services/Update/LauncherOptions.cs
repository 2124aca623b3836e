/*
 * An immutable settings record that holds the game root folder, the INI file path and the maximum
 * number of parallel downloads.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Threading.Channels;
using GameLauncher.Services.Helpers;
using GameLauncher.Services.Hashing;
using GameLauncher.Models;

namespace GameLauncher.Services.Update;

public sealed record LauncherOptions(string GameRoot, string IniPath, int MaxParallelDownloads) : ILauncherOptions;
