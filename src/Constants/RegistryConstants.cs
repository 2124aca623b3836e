/*
 * Names registry subkey paths and value names, given without a hive, for reading the product
 * identifier, the game's install key and the multiplayer account values.
 */
namespace GameLauncher.Constants;

public static class RegistryConstants
{
    public const string DigitalProductIdPath = @"Software\Microsoft\Windows\CurrentVersion";

    public const string DigitalProductIdPathAlternative = @"Software\Microsoft\Windows NT\CurrentVersion";

    public const string DigitalProductIdValueName = "DigitalProductId";

    public const string FreelancerKeyPath = @"Software\Microsoft\Microsoft Games\Freelancer\1.0";

    public const string InstallKey = "InstallKey";

    public const string MpAccountNameSigKeyName = "MPAccountNameSig";

    public const string MpAccountNameKeyName = "MPAccountName";
}
