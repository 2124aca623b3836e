/*
 * Holds the user's launcher settings as plain properties with defaults, loaded and saved through
 * ILauncherIniStore.
 */
using GameLauncher.Constants;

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
    public string IniPath { get; init; } = string.Empty;
    public int OpenSP { get; set; }
    public int ActiveShader { get; set; }
    public int WindowMode { get; set; }
    public int ActiveParticleColor { get; set; }
    public int ActiveMouseCursor { get; set; }
    public int ActiveHudOption { get; set; } = -1;
    public int AdjDesktopRes { get; set; } = 1;
    public int UseLowRes { get; set; }
    public int Version { get; set; }
    public double UiScale { get; set; } = UiConstants.DefaultUiScale;
    public double VolumeLevel { get; set; } = UiConstants.DefaultMusicVolume;
    public int MusicEnabled { get; set; } = 1;
    public int? AspectRatio { get; set; }
    public List<string> ShaderNames { get; } = [];
    public List<string> AspectRatioOptions { get; } = [];
    public List<OptionItem> ParticleColorOptions { get; } = [];
    public List<OptionItem> MouseCursorOptions { get; } = [];
    public List<OptionItem> HudOptions { get; } = [];
    public Dictionary<string, List<CopyFileOp>> OptionsByName { get; } = new(StringComparer.OrdinalIgnoreCase);
}
