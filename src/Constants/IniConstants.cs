/*
 * Gathers INI section and key names, together with the marker, separator and comment characters
 * used to read INI text and update operation lines.
 */
namespace GameLauncher.Constants;

public static class IniConstants
{
    public const string GeneralSection = "General";

    public const string ShadersSection = "Shaders";

    public const string ParticleColorsSection = "ParticleColors";

    public const string MouseCursorsSection = "MouseCursors";

    public const string HudOptionsSection = "HudOptions";

    public const string AspectRatiosSection = "AspectRatios";

    public const string UpdateLauncherSection = "UpdateLauncher";

    public const string UpdateFilesSection = "UpdateFiles";

    public const string UpdateFlArguments = "FlArguments";

    public const string OpenSPKey = "OpenSP";

    public const string ActiveShaderKey = "ActiveShader";

    public const string WindowModeKey = "WindowMode";

    public const string ActiveParticleColorKey = "ActiveParticleColor";

    public const string ActiveMouseCursorKey = "ActiveMouseCursor";

    public const string ActiveHudOptionKey = "ActiveHudOption";

    public const string AdjDesktopResKey = "AdjDesktopRes";

    public const string UseLowResKey = "UseLowRes";

    public const string VersionKey = "Version";

    public const string UiScaleKey = "UiScale";

    public const string VolumeLevelKey = "VolumeLevel";

    public const string MusicEnabledKey = "MusicEnabled";

    public const string MpidBackupEnabledKey = "MpidBackupEnabled";

    public const string MpidBackupTargetPathKey = "MpidBackupTargetPath";

    public const string AspectRatioKey = "AspectRatio";

    public const string ActiveAspectRatioKey = "ActiveAspectRatio";

    public const string ShaderKey = "Shader";

    public const string ColorKey = "Color";

    public const string CursorKey = "Cursor";

    public const string HudKey = "Hud";

    public const string DeleteOperationMarker = "d";

    /// <summary>
    /// The directive prefix ends in '@', the same character as DirectiveSeparator, so splitting
    /// such a token on that separator leaves "INI" as its first part.
    /// </summary>
    public const string IniDirectivePrefix = "INI@";

    public const string AlwaysUpdateDirective = "immer";

    public const char OperationSeparator = '|';

    public const char DirectiveSeparator = '@';

    /// <summary>
    /// Two separate comment characters are defined, so code that skips comments has to test both
    /// ';' and '#'.
    /// </summary>
    public const char CommentMarkerSemicolon = ';';

    public const char CommentMarkerHash = '#';

    public const char SectionStartMarker = '[';

    public const char SectionEndMarker = ']';

    public const char KeyValueSeparator = '=';

    /// <summary>
    /// Aspect ratios are integer codes, 0 for standard and 1 for widescreen; any other number
    /// matches neither constant.
    /// </summary>
    public const int StandardAspectRatio = 0;

    public const int WidescreenAspectRatio = 1;
}
