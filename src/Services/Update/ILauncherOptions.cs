/*
 * Read-only game root, INI path and parallel download limit for the update code.
 */
namespace GameLauncher.Services.Update;

public interface ILauncherOptions
{
    string GameRoot { get; }

    string IniPath { get; }

    int MaxParallelDownloads { get; }
}
