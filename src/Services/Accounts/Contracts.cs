/*
 * Declares the account contracts: a high-level account service, persistence of the account list,
 * registry access for the active identity, two file importers sharing one signature, and backup
 * and restore of the accounts file.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services.Accounts;

/// <summary>
/// High-level service for managing and switching game accounts.
/// </summary>
public interface IAccountService
{
    Task InitializeAsync(CancellationToken ct);

    Task<FreelancerAccount?> GetCurrentFreelancerAccountAsync(CancellationToken ct);
    /// <summary>
    /// Takes a name and signature pair instead of an account object.
    /// </summary>
    Task<FreelancerAccount?> GetCurrentFreelancerAccountViaIdAsync(string mpAccountName, string mpAccountNameSig, CancellationToken ct);

    Task<IReadOnlyList<FreelancerAccount>> GetAccountsAsync(CancellationToken ct);

    Task AddAccountAsync(FreelancerAccount account, CancellationToken ct);
    Task RemoveAccountAsync(FreelancerAccount account, CancellationToken ct);
    Task UpdateAccountAsync(FreelancerAccount account, CancellationToken ct);
    Task UpdateAccountsAsync(IEnumerable<FreelancerAccount> updatedAccounts, CancellationToken ct);

    Task LoadAccountAsync(FreelancerAccount account, CancellationToken ct);
    Task<bool> TryApplyActiveAccountRegistryAsync(CancellationToken ct);
    Task ConnectFreelancerAccountsAsync(CancellationToken ct);
}

public interface IAccountStore
{
    Task<AccountsData> LoadAsync(CancellationToken ct);
    /// <summary>
    /// Takes the whole account collection and one install key in a single call; no per-account save
    /// is declared.
    /// </summary>
    Task SaveAsync(IEnumerable<FreelancerAccount> accounts, string? installKey, CancellationToken ct);
}

public interface IFreelancerRegistryService
{
    string? ReadMpAccountName();
    string? ReadMpAccountNameSig();
    string? ReadInstallKey();

    /// <summary>
    /// Writes the name and the signature together in one call.
    /// </summary>
    void WriteMpAccount(string name, string sig);
}

public interface IAccountImporter
{
    Task<Models.AccountImportResult> ImportFromFileAsync(
        string filePath,
        IEnumerable<FreelancerAccount> existingAccounts,
        CancellationToken ct);
}

/// <summary>
/// Marker interface with no members, so each importer can be requested on its own while both keep
/// the IAccountImporter signature.
/// </summary>
public interface IAdfAccountImporter : IAccountImporter
{
}

public interface IFlidsIniAccountImporter : IAccountImporter
{
}

public interface IMpidBackupService
{
    /// <summary>
    /// Returns whether a backup was applied, while TryBackupAsync returns nothing.
    /// </summary>
    Task<bool> RestoreBackupAsync(string destinationFilePath, CancellationToken ct);
    Task TryBackupAsync(string sourceFilePath, CancellationToken ct);
}
