#nullable enable

using System.Collections.Generic;

namespace GameLauncher.Models;

/// <summary>
/// Result of importing accounts from an external format file.
/// </summary>
public class AccountImportResult
{
    /// <summary>
    /// Accounts that are new and should be added to the account store.
    /// </summary>
    public IReadOnlyList<FreelancerAccount> NewAccounts { get; set; } = [];

    /// <summary>
    /// Accounts from import that already exist in the current store.
    /// </summary>
    public IReadOnlyList<FreelancerAccount> DuplicateAccounts { get; set; } = [];

    /// <summary>
    /// Total count of accounts parsed from the import file.
    /// </summary>
    public int TotalParsed { get; set; }

    public int NewCount => NewAccounts.Count;

    public int DuplicateCount => DuplicateAccounts.Count;
}
