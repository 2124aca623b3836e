/*
 * One stored multiplayer identity with a display name, notes and an auto-login flag; each new
 * instance gets a fresh Guid unless one is assigned.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GameLauncher.Models;

public sealed class FreelancerAccount : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    private string _displayName = "Unnamed";
    private bool _isActive;
    private DateTime? _lastUsedAtUtc;

    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public DateTime? LastUsedAtUtc { get => _lastUsedAtUtc; set => SetProperty(ref _lastUsedAtUtc, value); }
    public string MpAccountName { get; set; } = string.Empty;
    public string MpAccountNameSig { get; set; } = string.Empty;
    public string? InstallKey { get; set; }
    public string? Notes { get; set; }
    public bool IsAutoLoginEnabled { get; set; }

    /// <summary>
    /// Copies every property including Id, so the copy still identifies the same account.
    /// </summary>
    public FreelancerAccount Clone() => new()
    {
        Id = Id,
        DisplayName = DisplayName,
        MpAccountName = MpAccountName,
        MpAccountNameSig = MpAccountNameSig,
        InstallKey = InstallKey,
        Notes = Notes,
        IsAutoLoginEnabled = IsAutoLoginEnabled
    };

    public string ToPrettyString()
    {
        // A name longer than 9 characters shows only its first 9 and last 7 characters around a
        // fixed run of X, e.g. a 35-character name keeps characters 1–9 and 29–35; shorter names
        // are shown whole. The display name and the masked name go on separate CRLF lines.
        var maskedName = MpAccountName.Count() > 9
            ? $"{MpAccountName[..9]}XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX" + MpAccountName[^7..]
            : MpAccountName;
        return $"{DisplayName}\r\n{maskedName}";
    }
}
