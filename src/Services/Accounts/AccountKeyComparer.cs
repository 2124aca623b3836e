/*
 * Treats two (name, signature) pairs as equal when both parts match ignoring case, and hashes them
 * with the same case-insensitive hashes so that HashSet lookups agree with Equals.
 */
using System;
using System.Collections.Generic;

namespace GameLauncher.Services.Accounts;

internal sealed class AccountKeyComparer : IEqualityComparer<(string, string)>
{
    public bool Equals((string, string) x, (string, string) y)
    {
        return StringComparer.OrdinalIgnoreCase.Equals(x.Item1, y.Item1)
            && StringComparer.OrdinalIgnoreCase.Equals(x.Item2, y.Item2);
    }

    public int GetHashCode((string, string) obj)
    {
        return HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1),
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
    }
}
