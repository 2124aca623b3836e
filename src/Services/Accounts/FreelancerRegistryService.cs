/*
 * Reads and writes the game's multiplayer identity values under one key in the current user's
 * registry hive. Each read returns null when the key or value is missing or is not a string.
 */
using System;
using Microsoft.Win32;

namespace GameLauncher.Services.Accounts;

public sealed class FreelancerRegistryService : IFreelancerRegistryService
{
    public string? ReadMpAccountName()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Microsoft Games\Freelancer\1.0", writable: false);
        return key?.GetValue("MPAccountName") as string;
    }

    public string? ReadMpAccountNameSig()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Microsoft Games\Freelancer\1.0", writable: false);
        return key?.GetValue("MPAccountNameSig") as string;
    }

    public string? ReadInstallKey()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Microsoft Games\Freelancer\1.0", writable: false);
        return key?.GetValue("InstallKey") as string;
    }

    /// <summary>
    /// Trims both values and rejects empty ones before touching the registry; CreateSubKey creates
    /// the key if needed, and both values are written as plain strings, name first.
    /// </summary>
    public void WriteMpAccount(string name, string sig)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(sig);

        name = name.Trim();
        sig = sig.Trim();

        // Whitespace-only input is caught here because trimming has already reduced it to an empty
        // string.
        if (name.Length == 0) throw new ArgumentException("MPAccountName is empty.", nameof(name));
        if (sig.Length == 0) throw new ArgumentException("MPAccountNameSig is empty.", nameof(sig));

        const string regPath = @"Software\Microsoft\Microsoft Games\Freelancer\1.0";
        const string nameValue = "MPAccountName";
        const string sigValue = "MPAccountNameSig";

        using var key = Registry.CurrentUser.CreateSubKey(regPath, writable: true)
            ?? throw new InvalidOperationException("Cannot open/create registry key.");

        key.SetValue(nameValue, name, RegistryValueKind.String);
        key.SetValue(sigValue, sig, RegistryValueKind.String);
    }
}
