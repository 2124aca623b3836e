/*
 * Holds launcher configuration with defaults: the INI and mod database paths resolved against the
 * folder above the application directory, GitHub repository settings, and game executable paths
 * built from the configured game folder.
 */
using System;
using System.IO;

namespace GameLauncher;
#region Configuration
public class LauncherOptions
{
    /// <summary>
    /// Same file as MusicService.DefaultMusicPath, computed the same way.
    /// </summary>
    public static string DefaultMusicPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"../DATA/AUDIO/MUSIC", "music_anticipation_moref.wav"));

    public string IniPath { get; set; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"../EXE", "freelancer.ini"));
    public string ModDbPath { get; set; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"../MODS", "ModDB.ini"));
    public string GitHubRepoUrl { get; set; } = "https://github.com/example-owner/example-repo";
    public string GitHubHistoryFilePath { get; set; } = "CHANGELOG.md";
    public string GitHubReleaseAssetExtension { get; set; } = ".zip";
    /// <summary>
    /// Derived on every read: the github.com host is swapped for GitHub's raw-content host and
    /// "/main/MODS/ModDB.Ini" is appended.
    /// </summary>
    public string GitHubDbUrl => GitHubRepoUrl.Replace("github.com", "raw.githubusercontent.com") + "/main/MODS/ModDB.Ini";
    public string FolderFreelancerFile { get; set; } = string.Empty;
    /// <summary>
    /// Joined with backslashes; with FolderFreelancerFile empty this gives "\EXE\FLConfig.exe",
    /// rooted at the current drive.
    /// </summary>
    public string FolderFLConfigFile => $"{FolderFreelancerFile}\\EXE\\FLConfig.exe";
    public string FolderFLServerFile => $"{FolderFreelancerFile}\\EXE\\FLServer.exe";
    public string FolderRemoteLauncherFile => $"{FolderFreelancerFile}\\EXE\\RemoteLauncher.exe";
    public string FolderFreelancerExeFile => $"{FolderFreelancerFile}\\EXE\\Freelancer.exe";
    
    public int MaxSoundVolume { get; set; } = 35;
    public int Cycles { get; set;} = 5;
    public int Steps { get; set;} = 49;
    public int Interval { get; set;} = 100;
    public string FreelancerVersion { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}
#endregion
