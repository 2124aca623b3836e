/*
 * Imports accounts from an INI-style file read as ISO-8859-1. Keys are collected per section; when
 * a section whose name starts with FLID (ignoring case) closes, it becomes an account if it has
 * INSTALL, MAN and MANS values. DISC becomes the notes and the section name the display name.
 * Results are split into new accounts and duplicates of stored ones, matched by name and signature
 * ignoring case.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services.Accounts.Importer;

public sealed class FlidsIniAccountImporter : IFlidsIniAccountImporter
{
    private static readonly Encoding _iso88591Encoding = Encoding.GetEncoding("ISO-8859-1");

    private static List<FreelancerAccount> ParseIniLines(string[] lines)
    {
        var accounts = new List<FreelancerAccount>();
        if (lines == null || lines.Length == 0)
            return accounts;

        string? currentSectionName = null;
        var currentSectionKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in lines)
        {
            if (rawLine == null) continue;
            var line = rawLine.AsSpan().Trim().ToString();

            // Blank lines and lines starting with ';' or '#' are treated as comments.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            // Section header e.g. [FLID_1]
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // process previous section if it looks like an account
                if (currentSectionName is not null && currentSectionName.StartsWith("FLID", StringComparison.OrdinalIgnoreCase))
                {
                    // A new header closes the previous section, and the end of the file closes the
                    // last one the same way; only FLID sections collect keys, so only they need
                    // the dictionary cleared.
                    ProcessSection(currentSectionName, currentSectionKeys, accounts);
                    currentSectionKeys.Clear();
                }

                // Brackets are stripped and the name trimmed, e.g. "[ FLID_2 ]" gives "FLID_2".
                currentSectionName = line[1..^1].Trim();
                continue;
            }

            // Key lines before the first header are ignored.
            if (currentSectionName is null)
                continue; // only handle keys inside sections

            // key = value
            var idx = line.IndexOf('=');
            // Lines with no '=' or with '=' as the first character (an empty key) are skipped; the
            // value keeps any further '=' signs, e.g. "MAN=a=b" stores "a=b".
            if (idx <= 0) continue;
            var key = line[..idx].Trim();
            var val = line[(idx + 1)..].Trim();

            // Only keep keys inside FLID sections
            if (currentSectionName.StartsWith("FLID", StringComparison.OrdinalIgnoreCase))
            {
                // A repeated key within one section overwrites the earlier value.
                currentSectionKeys[key] = val;
            }
        }

        // process last section
        if (currentSectionName is not null && currentSectionName.StartsWith("FLID", StringComparison.OrdinalIgnoreCase))
            ProcessSection(currentSectionName, currentSectionKeys, accounts);

        return accounts;
    }

    internal static void ProcessSection(string sectionName, Dictionary<string, string> kv, List<FreelancerAccount> outList)
    {
        // A section with no keys, or with INSTALL, MAN or MANS missing or whitespace-only, adds
        // nothing.
        if (kv.Count == 0) return;

        kv.TryGetValue("INSTALL", out var installKey);
        kv.TryGetValue("MAN", out var man);
        kv.TryGetValue("MANS", out var mans);
        kv.TryGetValue("DISC", out var disc);

        if (string.IsNullOrWhiteSpace(installKey) || string.IsNullOrWhiteSpace(man) || string.IsNullOrWhiteSpace(mans))
            return;

        // Values are trimmed and a blank DISC gives null Notes; unlike the ADF importer, this one
        // fills InstallKey on each account.
        var account = new FreelancerAccount
        {
            InstallKey = installKey.Trim(),
            MpAccountName = man.Trim(),
            MpAccountNameSig = mans.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(sectionName) ? $"Imported Account {outList.Count + 1}" : sectionName.Trim(),
            Notes = string.IsNullOrWhiteSpace(disc) ? null : disc.Trim()
        };

        outList.Add(account);
    }

    public async Task<AccountImportResult> ImportFromFileAsync(
        string filePath,
        IEnumerable<FreelancerAccount> existingAccounts,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(existingAccounts);

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"FLIDs.ini file not found: {filePath}", filePath);

        var rawLines = await File.ReadAllLinesAsync(filePath, _iso88591Encoding, ct).ConfigureAwait(false);

        var allParsedAccounts = ParseIniLines(rawLines);

        // As in the ADF importer, only stored accounts seed the key set, so repeated sections in
        // one file all count as new.
        var existingKeys = new HashSet<(string MP_ACCOUNT, string MP_SIGNATURE)>(allParsedAccounts.Count, new AccountKeyComparer());
        foreach (var acc in existingAccounts)
        {
            existingKeys.Add((acc.MpAccountName, acc.MpAccountNameSig));
        }

        var newAccounts = new List<FreelancerAccount>(allParsedAccounts.Count);
        var duplicateAccounts = new List<FreelancerAccount>();

        foreach (var parsedAccount in allParsedAccounts)
        {
            var key = (parsedAccount.MpAccountName, parsedAccount.MpAccountNameSig);
            if (existingKeys.Contains(key))
            {
                duplicateAccounts.Add(parsedAccount);
            }
            else
            {
                newAccounts.Add(parsedAccount);
            }
        }

        return new AccountImportResult
        {
            NewAccounts = newAccounts,
            DuplicateAccounts = duplicateAccounts,
            TotalParsed = allParsedAccounts.Count
        };
    }
}
