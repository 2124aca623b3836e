/*
 * Declares the contracts for the game side of the launcher: mod version checks and file syncing,
 * launcher settings and game folder connection, localisation, reading mod names, mod update
 * coordination, INI-based game settings, mod creation, process launching and workshop handling,
 * plus one snapshot type. Every asynchronous method here takes a CancellationToken except
 * ToggleModSelectionAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher;

public interface IModService
{
    public ModInfo ActiveMod { get; set; }

    /// <summary>
    /// Takes the mod and the cache store explicitly and returns a name/INI pair as a tuple.
    /// </summary>
    Task<(string Name, string Ini)> CheckNewVersionAsync(
        ModInfo activeMod,
        ICacheStore modCacheStore,
        CancellationToken ct);

    Task<(string SourceIniPath, string DirectoryFreelancerPath)> SyncActiveModFilesAsync(
        DownloadFileType operation,
        ICacheStore modCacheStore,
        CancellationToken ct);
}

public interface ILauncherService
{
    string? ActiveFreelancerPath { get; set; }
    string? ActiveLauncherVersion { get; }
    bool IsModSelectionBlocked { get; }

    Task<bool> ConnectGameBranchesAsync(
        string folderFreelancerPath,
        CancellationToken ct);

    Task<bool> DisconnectGameBranchesAsync(CancellationToken ct);

    Task<LauncherSettings> LoadSettingsAsync(
        CancellationToken ct);

    Task SaveSettingsAsync(
        LauncherSettings settings,
        CancellationToken ct);

    Task ToggleModSelectionAsync();
}

public interface ILocalizationService
{
    /// <summary>
    /// Synchronous lookup by key with optional format arguments, paired with a CultureChanged
    /// event.
    /// </summary>
    string Get(string key, params object[] args);
    event EventHandler CultureChanged;
}

public interface IModFileInspector
{
    Task<(string DisplayName, string DesktopName, string DirectoryName)> ReadNameScopeAsync(
        string freelancerIniPath,
        CancellationToken ct);
}

public interface IGameUpdateCoordinator
{
    /// <summary>
    /// Returns UpdateScope flags, so one call can report several kinds of update at once.
    /// </summary>
    Task<UpdateScope> GetCompatibleModsStatusAsync(
        string folderFreelancerPath,
        CancellationToken ct);

    Task InstallCompatibleModsAsync(
        string folderFreelancerPath,
        CancellationToken ct);

    Task DowngradeVersionAsync(
        CancellationToken ct);
}

public interface IFreelancerServices
{
    /// <summary>
    /// Exposes the shared LauncherOptions and the GitHub service through one object.
    /// </summary>
    LauncherOptions Config { get; }
    IGithubService GithubService { get; }
}

public interface IGameSettingStore
{
    Task<GameSettingSnapshot> LoadGameSettingOnModeAsync(
        string sourceIniPath,
        CancellationToken ct);

    Task UpdateGameSettingOnModeAsync(
        GameSettingSnapshot snapshot,
        CancellationToken ct);
}

public interface ILauncherIniStore
{
    Task<LauncherSettings> LoadAsync(string path, CancellationToken ct);
    Task SaveAsync(LauncherSettings settings, string path, CancellationToken ct);
}

public interface IModCreationService
{
    /// <summary>
    /// Reports success and a message as a tuple; the model argument may be null.
    /// </summary>
    Task<(bool Success, string Message)> CreateNewModAsync(
        string name,
        ModEntry? model,
        CancellationToken ct);
}

public interface IProcessLauncher
{
    Task<bool> LaunchModeAsync(
        DownloadFileType mode,
        string targetPath,
        CancellationToken ct);

    Task<bool> LaunchProcessAsync(
        DownloadFileType operation,
        CancellationToken ct);
}

public interface IWorkshopService
{
    Task<(string Package, string[] Files)> UpdateWorkshopModsAsync(
        string directoryTargetPath,
        string directoryPackagePath,
        CancellationToken ct);
}

public interface IWorkshopInspector
{
    Task<WorkshopInspectionResult> InspectAsync(
        string modPath,
        string iniFilePath,
        UpdateScope currentModType,
        CancellationToken ct);
}

#region Snapshots

/// <summary>
/// Mutable holder for an INI path, its source INI path and a maximum sound volume, taken and
/// returned by IGameSettingStore.
/// </summary>
public sealed class GameSettingSnapshot
{
    public string IniPath { get; set; }
    public string SourceIniPath { get; set; }
    public int MaxSoundVolume { get; set; }
}

#endregion
