/*
 * Defines a format version number, 2, and the one-letter property keys for stored local file hash
 * entries.
 */
namespace GameLauncher.Constants;

public static class LocalHashConstants
{
    public const int CurrentVersion = 2;

    public const string HashProperty = "h";

    public const string LengthProperty = "l";

    public const string LastWriteTicksProperty = "t";

    public const string CreationTimeTicksProperty = "c";

    public const string AttributesProperty = "a";

    public const string VersionProperty = "v";

    public const string EntriesProperty = "e";
}
