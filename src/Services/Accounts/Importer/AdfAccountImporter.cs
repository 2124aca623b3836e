/*
 * Imports accounts from a line-based text file read as ISO-8859-1. After one header line, each
 * record is an alias line, an MPID name line and a signature line, optionally followed by a
 * comment block between an opening and a closing tag. Parsed accounts are then split into new ones
 * and ones already in the store, comparing name and signature without regard to case.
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

public sealed class AdfAccountImporter : IAdfAccountImporter
{
    /// <summary>
    /// Single-byte encoding, so every byte maps to exactly one character.
    /// </summary>
    private static readonly Encoding _iso88591Encoding = Encoding.GetEncoding("ISO-8859-1");
    
    private static List<FreelancerAccount> ParseAdfLines(string[] lines)
    {
        var accounts = new List<FreelancerAccount>();
        
        // A file with only a header, or with no lines at all, gives no accounts.
        if (lines.Length < 2)
            return accounts;
        
        int index = 1; // Skip line 0 (header)
        while (index < lines.Length)
        {
            // Bounds check
            if (index >= lines.Length) break;
            
            // Alias name (line 1) — use span to avoid extra allocations
            var aliasSpan = lines[index].AsSpan().Trim();
            // Blank lines between records are skipped one at a time, so extra spacing does not
            // shift the three-line grouping.
            if (aliasSpan.IsEmpty) { index++; continue; } // Blank line
            var alias = aliasSpan.ToString();
            // The breaks that follow stop parsing when the file ends mid-record, so an alias with
            // no name line, or a name with no signature line, yields no account.
            index++;
            
            // Bounds check
            if (index >= lines.Length) break;
            
            // MPID Name (line 2)
            var nameStr = lines[index].AsSpan().Trim();
            index++;
            
            // Bounds check
            if (index >= lines.Length) break;
            
            // MPID signature (line 3)
            var passwordHash = lines[index].AsSpan().Trim();
            index++;
            
            // Optional comment
            string? comment = null;
            // The opening tag is matched after trimming and ignoring case; without it, the next
            // line is read as the next record's alias.
            if (index < lines.Length && lines[index].AsSpan().Trim().Equals("<COMENTARIO>", StringComparison.OrdinalIgnoreCase))
            {
                index++; // Move to first comment line
                
                var commentBuilder = new StringBuilder();
                // Trimmed comment lines are joined with '\n', and without a closing tag the
                // comment runs to the end of the file. Example: header, "Pilot", name, signature,
                // opening tag, "line a", "line b", closing tag gives one account named Pilot with
                // Notes "line a\nline b".
                while (index < lines.Length)
                {
                    // Comment parsing continues to next lines
                    var line = lines[index].AsSpan().Trim();
                    
                    if (line.Equals("</COMENTARIO>", StringComparison.OrdinalIgnoreCase))
                    {
                        index++;
                        break;
                    }
                    
                    // Append the line to comment
                    if (commentBuilder.Length > 0)
                        commentBuilder.Append('\n');
                    commentBuilder.Append(line);
                    
                    index++;
                }
                
                // An empty comment block leaves Notes null rather than empty.
                if (commentBuilder.Length > 0)
                    comment = commentBuilder.ToString();
            }
            
            // Validate required fields before creating account
            if (!nameStr.IsEmpty && !passwordHash.IsEmpty)
            {
                // Reached only when both the name and signature lines are non-blank; otherwise the
                // record's lines are consumed but nothing is added.
                var account = new FreelancerAccount
                {
                    DisplayName = aliasSpan.IsEmpty ? $"Imported Account {accounts.Count + 1}" : alias,
                    MpAccountName = nameStr.ToString(),
                    MpAccountNameSig = passwordHash.ToString(),
                    Notes = comment
                };
                accounts.Add(account);
            }
        }
        
        return accounts;
    }
    
    public async Task<AccountImportResult> ImportFromFileAsync(
        string filePath,
        IEnumerable<FreelancerAccount> existingAccounts,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(existingAccounts);
        
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"ADF file not found: {filePath}", filePath);
        
        // Reads the whole file into memory at once.
        var rawLines = await File.ReadAllLinesAsync(filePath, _iso88591Encoding, ct).ConfigureAwait(false);
        
        // Parse ALL accounts from the file
        var allParsedAccounts = ParseAdfLines(rawLines);
        
        // Build HashSet of existing keys for O(1) lookups (case-insensitive comparison)
        var existingKeys = new HashSet<(string MpAccountName, string MpAccountNameSig)>(
            allParsedAccounts.Count, new AccountKeyComparer());
        
        // Keys come only from the existing store, so two identical records inside the same file
        // both land in NewAccounts.
        foreach (var acc in existingAccounts)
        {
            existingKeys.Add((acc.MpAccountName, acc.MpAccountNameSig));
        }
        
        // Pre-allocate lists with expected size to avoid repeated reallocations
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
        
        // TotalParsed always equals the NewAccounts count plus the DuplicateAccounts count.
        return new AccountImportResult
        {
            NewAccounts = newAccounts,
            DuplicateAccounts = duplicateAccounts,
            TotalParsed = allParsedAccounts.Count
        };
    }
}
