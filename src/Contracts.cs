/*
 * Shared vocabulary of the launcher: enums for download kinds, version comparison results,
 * launcher status and update scope; a family of cancellation exceptions; and plain models
 * describing mods, launcher packages, mod list entries and file operations. ModEntry and
 * ModCategory derive from the toolkit's ObservableObject so that bound views can follow selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GameLauncher;

#region Enums

public enum DownloadFileType
{
    Mod,        // Zip mod files
    Launcher,   // Github Release packages
    IniFile,    // INI files
    Skin        // Skin files
}

/// <summary>
/// Result of a launcher version comparison; CompareVersion below adds NoCompatible.
/// </summary>
public enum CompareLauncherVersion
{
    NoNewVersion,
    NewDevVersion,
    NewReleaseVersion
}

public enum CompareVersion
{
    NoNewVersion,
    NewDevVersion,
    NewReleaseVersion,
    NoCompatible
}

/// <summary>
/// Each state carries a human-readable status text in a Description attribute.
/// </summary>
public enum LauncherState
{
    [Description("Initialization...")]
    Initializing,
    [Description("Ready to launcher")]
    Completed,
    [Description("Ready to install")]
    Ready,
    [Description("Set your game folder.")]
    NotConfigured,
    [Description("Checking for updates...")]
    Checking,
    [Description("Checking for client updates...")]
    CheckingModule, 
    [Description("Preparing download...")]
    Preparing,
    [Description("Downloading...")]
    Downloading,
    [Description("Installing...")]
    Installing,
    [Description("Update Complete. Restarting...")]
    Restarting,
    [Description("Offline")]
    OfflineMode,
    [Description("Connection Lost.")]
    NoInternetSignal,
    [Description("Source not responding.")]
    NoResponding,
    [Description("Updater Error.")]
    ErrorState
}

/// <summary>
/// Bit flags, so scopes combine: Mod | IniFile is 5, and None (0) means no scope.
/// </summary>
[Flags]
public enum UpdateScope
{
    None = 0,
    Mod = 1 << 0,
    Launcher = 1 << 1,
    IniFile = 1 << 2
}
#endregion Enums

#region Exceptions
/// <summary>
/// Every subclass goes through the parameterless base constructor, so all of them share one
/// message, and catching this type also catches startup, verification and launch cancellations.
/// </summary>
public class UpdaterCanceledException : Exception
{
    public UpdaterCanceledException()
        : base("Updater operation was cancelled.") { }
}

public class UpdaterStartupCanceledException : UpdaterCanceledException
{
    public UpdaterStartupCanceledException()
        : base() { }
}

public class VerificationCanceledException : UpdaterCanceledException
{
    public VerificationCanceledException()
        : base() { }
}

public class LaunchCanceledException : UpdaterCanceledException
{
    public LaunchCanceledException()
        : base() { }
}
#endregion

#region Domain Models

/// <summary>
/// Positional record; BackgroundPath defaults to an empty string when omitted.
/// </summary>
public record BackgroundModOption(string DisplayName, string Url, bool IsAnimated, string BackgroundPath = "");

/// <summary>
/// Identification and Package are required, so every object initializer must set them; all other
/// strings default to empty rather than null, and Files to an empty array.
/// </summary>
public class ModUpdateInfoBase
{
    public required string Identification { get; set; }
    public required string Package { get; set; }
    public string BackgroundPath { get; set; } = string.Empty;
    public string DisplayPage { get; set; } = string.Empty;
    public string LocalFreelancerIni { get; set; } = string.Empty;
    public string IncompatibleIni { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;
    public string LanguagePath { get; set; } = string.Empty;
    public string MusicPath { get; set; } = string.Empty;
    public string VoicePath { get; set; } = string.Empty;
    public string Musik { get; set; } = string.Empty;
    public string Speech { get; set; } = string.Empty;
    public string Mp3Path { get; set; } = string.Empty;
    public string Mp3Music { get; set; } = string.Empty;
    public string InterfaceDll { get; set; } = string.Empty;

    public string[] Files { get; set; } = [];
}

public class ModListInfoBase
{
    public required string Name { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsAnimated { get; set; } = true;
    public bool IsRoot { get; set; } = false;
    public string BackgroundPath { get; set; } = "../BACKGROUND";
    public bool IsSelected { get; set; } = false;
    public int IsDefault { get; set; } = 0;
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Kept as text rather than a date type, defaulting to a fixed early timestamp.
    /// </summary>
    public string LastUpdate { get; set; } = "1900-01-01 00:00:00";
}

public class LauncherInfo : ModUpdateInfoBase
{
    public required string LocalLauncherVersion { get; set; }
}

public class ModInfo : ModUpdateInfoBase
{
    public int Category { get; set; } = 1;
    public string Url { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;

    public string LocalFreelancerVersion { get; set; } = string.Empty;
    public string LocalModVersion { get; set; } = string.Empty;
    /// <summary>
    /// Derived rather than stored: a mod counts as animated exactly when its default background
    /// index is 0, e.g. index 2 gives false.
    /// </summary>
    public bool IsAnimated => DefaultBackgroundIndex == 0;
    
    public int DefaultBackgroundIndex { get; set; } = 0;
    public int DefaultMusicIndex { get; set; } = 0;
}
#endregion Domain Models

public class ModEntry : ObservableObject
{
    private bool _isSelected;
    /// <summary>
    /// Raises PropertyChanged only on a real change, so setting the same value twice notifies once.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public required string Name { get; set; }
    public bool IsRoot { get; set; }
    public string Description { get; set; } = string.Empty;
    public List<BackgroundModOption> BackgroundOptions { get; set; } = [];
}

public class ModCategory : ObservableObject
{
    public int Id { get; set; }
    public required string Name { get; set; }
    public ObservableCollection<ModEntry> Entries { get; set; } = [];

    /// <summary>
    /// Get-only view of the selected entries; it does not track Entries by itself and changes only
    /// through RefreshFilteredEntries.
    /// </summary>
    public ObservableCollection<ModEntry> FilteredEntries { get; } = [];

    /// <summary>
    /// Clears and refills the view in Entries order, keeping only entries whose IsSelected is true;
    /// an empty Entries leaves it empty.
    /// </summary>
    public void RefreshFilteredEntries()
    {
        FilteredEntries.Clear();
        foreach (ModEntry entry in Entries)
            if (entry.IsSelected)
                FilteredEntries.Add(entry);
    }
}

/// <summary>
/// Describes a file by path and text content, tagged with an update scope (Mod by default) and a
/// MustReplace flag that starts false.
/// </summary>
public class FileOperation
{
    public string Path { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public UpdateScope Type { get; set; } = UpdateScope.Mod;
    public bool MustReplace { get; set; } = false;
}

/// <summary>
/// Positional record; ContentIniFolder may be null and IsRootMod defaults to false.
/// </summary>
public sealed record FlContext(
    string DirectoryName,
    string iniFilePath,
    string? ContentIniFolder,
    bool IsRootMod = false);
