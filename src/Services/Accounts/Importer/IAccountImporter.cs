/*
 * Contract for importing accounts from a file, given the existing accounts, that returns an import
 * result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services.Accounts.Importer;

public interface IAccountImporter
{
    Task<AccountImportResult> ImportFromFileAsync(
        string filePath,
        IEnumerable<FreelancerAccount> existingAccounts,
        CancellationToken ct);
}
