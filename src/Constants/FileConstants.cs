/*
 * Collects the file names, marker extensions, folder paths, buffer sizes and size thresholds for
 * update, account and game-option handling.
 */
namespace GameLauncher.Constants;

public static class FileConstants
{
    public const string AccountsFileName = "accounts.json";

    public const string LocalHashFileName = "localhash.lhi";

    public const string LauncherIniFileName = "Launcher.ini";

    /// <summary>
    /// Each of these extensions starts with a dot, so appending one to "a.dll" gives "a.dll.tmp"
    /// rather than "a.dlltmp".
    /// </summary>
    public const string TempFileExtension = ".tmp";

    public const string BackupFileExtension = ".bak";

    public const string TargetFileExtension = ".target";

    public const string DeleteMarkerExtension = ".delete";

    public const string CorruptFileMarker = ".corrupt-";

    /// <summary>
    /// A relative path one level up. It uses a forward slash, while the game data folders below use
    /// backslashes.
    /// </summary>
    public const string CFLauncherFolder = "../CFLauncher";

    public const string UpdateStagingFolderName = ".update_staging";

    public const string GameExeFolder = "EXE";

    public const string GameExe2Folder = "EXE2";

    public const string FreelancerExeName = "Freelancer.exe";

    /// <summary>
    /// The buffer sizes are powers of two: 64 KiB, 256 KiB, 1 MiB, 4 MiB and, listed last, 16 KiB.
    /// </summary>
    public const int SixtyFourKilobytesBufferSize = 65536;

    public const int QuarterMegabyteBufferSize = 262144;

    public const int OneMegabyteBufferSize = 1048576;

    public const int FourMegabyteBufferSize = 4194304;

    public const int SixteenKilobytesBufferSize = 16384;

    /// <summary>
    /// The thresholds are decimal byte counts (10^6, 10^7 and 10^8), not binary sizes like the
    /// buffers, so a 1,048,576-byte file already exceeds the small threshold.
    /// </summary>
    public const long SmallFileThreshold = 1000000;

    public const long MediumFileThreshold = 10000000;

    public const long LargeFileThreshold = 100000000;

    public const string GameOptionDataFolder = @"DATA\AUDIO";

    public const string GameScriptsBasesFolder = @"DATA\SCRIPTS\BASES";

    public const string WidescreenScriptsFolderName = "WSFix";

    public const string AspectRatioBackupFolderName = "_AspectRatioBackup43";

    public const string SinglePlayerOptionFileOpenSp = "canis0.utf";

    public const string SinglePlayerOptionFileNormalSp = "canis0n.utf";

    public const string MultiPlayerOptionFile = "canis0r.utf";

    public const string SinglePlayerGameFile = "ambienteB.utf";

    public const string MultiPlayerGameFile = "ambienteA.utf";

    public const string HighResOptionFile = "HighRes.utf";

    public const string LowResOptionFile = "LowRes.utf";

    public const string WindowModeFlag = "-w";

    public const string AdjDesktopResFlag = "-dx";
}
