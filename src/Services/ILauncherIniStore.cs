/*
 * Loading takes an explicit INI path, while SaveGeneralAsync receives only the settings object and
 * a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services;

/// <summary>
///     Loads and saves launcher settings from/to Launcher.ini.
/// </summary>
public interface ILauncherIniStore
{
    Task<LauncherSettings> LoadAsync(string iniPath, CancellationToken ct = default);

    Task SaveGeneralAsync(LauncherSettings s, CancellationToken ct = default);
}
