/*
 * Contract for reading the stored account list and for saving it together with an install key,
 * both asynchronous and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services.Accounts;

public interface IAccountStore
{
    /// <summary>Load data from JSON. If JSON is missing and no legacy exists, returns empty.</summary>
    Task<AccountsData> LoadAsync(CancellationToken ct);

    /// <summary>Save data as JSON.</summary>
    Task SaveAsync(IEnumerable<FreelancerAccount> accounts, string installKey, CancellationToken ct);
}
