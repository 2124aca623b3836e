/*
 * Shared numeric limits and defaults for the window shadow, UI scale, music volume and identifier
 * masking.
 */
using System.Windows;

namespace GameLauncher.Constants;

public static class UiConstants
{
    public const int ShadowInflateSize = 8;

    public const int ShadowCornerRadius = 8;

    public const double MinUiScale = 1.0;

    public const double MaxUiScale = 1.5;

    public const double DefaultUiScale = 1.0;

    public static readonly CornerRadius CornerRadius = new(ShadowCornerRadius);

    public const double MinMusicVolume = 0.0;

    public const double MaxMusicVolume = 1.0;

    public const double DefaultMusicVolume = 0.035;

    public const int MpidPrefixLength = 6;

    public const int MpidSuffixLength = 6;

    /// <summary>
    /// The prefix and suffix total 12 characters, so a value at the 15-character threshold leaves 3
    /// characters between them.
    /// </summary>
    public const int MpidMinimumLengthForMasking = 15;
}
