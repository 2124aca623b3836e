/*
 * Holds the user's launcher settings as plain properties with defaults, loaded and saved through
 * ILauncherIniStore.
 */
namespace GameLauncher.Models;

public class LauncherSettings
{
    public bool IsAutoUpdateEnabled { get; set; } = true;
    public bool IsActionSoundEnabled { get; set; } = true;
    public bool IsDeletingSoundEnabled {  get; set; } = true;
    public bool KeepWindowMode { get; set; } = false;
    public bool BrowserMode { get; set; } = false;
    public bool IsSoundEnabled { get; set; } = true;
    public bool IsInfoPageEnabled { get; set; } = true;
    public bool OverwriteIncompatibleFiles { get; set; } = false;
    public bool OverwriteCorruptFiles { get; set; } = false;
    public bool HideWorkshopMods { get; set; } = false;
    public bool SortWorkshopModsByUpdateDate {  get; set; } = false;
    public bool DoubleMemory { get; set; } = false;
    public bool FullMidFile { get; set; } = false;
    public bool FullMusFile { get; set; } = false;
    public bool EnableFreeResolution { get; set; } = false;
    /// <summary>
    /// Read by MpidBackupService: 0 turns automatic account backups off, and any other value turns
    /// them on.
    /// </summary>
    public int MpidBackupEnabled { get; set; } = 0;
    /// <summary>
    /// Backup folder; while null or blank, no automatic backup is made even when backups are
    /// enabled.
    /// </summary>
    public string? MpidBackupTargetPath { get; set; } = null;
}
