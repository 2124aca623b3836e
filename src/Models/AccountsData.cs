/*
 * Root object of the accounts JSON file: one shared install key and the account list, which is
 * empty by default.
 */
using System.Collections.Generic;

namespace GameLauncher.Models;

public sealed class AccountsData
{
    public string? InstallKey { get; set; }
    public List<FreelancerAccount> Accounts { get; set; } = [];
}
