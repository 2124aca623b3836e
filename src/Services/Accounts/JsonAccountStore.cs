/*
 * Persists the account list and install key as one indented JSON file and passes each successful
 * save to an optional backup service. Loading throws only on cancellation: a missing, unreadable
 * or malformed file yields an empty AccountsData, and a malformed file is first renamed aside.
 * Saving logs failures and rethrows them, so callers learn that the write did not happen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;
using GameLauncher.Services.Helpers;
using GameLauncher.Services.Ui;

namespace GameLauncher.Services.Accounts;

public sealed class JsonAccountStore : IAccountStore
{
    /// <summary>
    /// Case-insensitive property names and tolerated trailing commas let hand-edited files load.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _filePath;
    private readonly ILogService? _logger;
    private readonly IMpidBackupService? _mpidBackupService;

    public JsonAccountStore(string filePath, ILogService? logger = null, IMpidBackupService? mpidBackupService = null)
    {
        _filePath = filePath;
        _logger = logger;
        _mpidBackupService = mpidBackupService;
    }

    public async Task<AccountsData> LoadAsync(CancellationToken ct)
    {
        // A missing file is the normal first-run case and is not logged.
        if (!File.Exists(_filePath))
            return new AccountsData();

        try
        {
            await using var stream = new FileStream(
                _filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            var data = await JsonSerializer.DeserializeAsync<AccountsData>(
                stream, _jsonOptions, ct)
                .ConfigureAwait(false);

            // A JSON literal null deserializes to null and is mapped to an empty object.
            return data ?? new AccountsData();
        }
        catch (JsonException ex)
        {
            try
            {
                // Moving the bad file to a UTC-timestamped name keeps its content and lets the
                // next save write a fresh file; if the move fails, that failure is logged and an
                // empty set is still returned.
                var backup = $"{_filePath}.corrupt.{DateTime.UtcNow:yyyyMMddHHmmss}";
                File.Move(_filePath, backup);
                _logger?.LogWarning(
                    $"JSON deserialization failed for {_filePath}; moved to {backup}. " +
                            $"Description: {ex.Message}");
            }
            catch (Exception moveEx)
            {
                _logger?.LogError("Failed to move corrupt file " + _filePath + ". Description: " + moveEx.Message);
            }
            return new AccountsData();
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general handler so that cancellation is not swallowed as a load
            // failure.
            throw;
        }
        catch (IOException ioEx)
        {
            _logger?.LogError("IO error while reading accounts file " + _filePath + ". Description: " + ioEx.Message);
            return new AccountsData();
        }
        catch (Exception ex)
        {
            _logger?.LogError("Unexpected error while loading accounts from " + _filePath + ". Description: " + ex.Message);
            return new AccountsData();
        }
    }

    public async Task SaveAsync(IEnumerable<FreelancerAccount> accounts, string? installKey, CancellationToken ct)
    {
        // Makes sure the folder exists before writing; a bare file name has no directory part and
        // skips this step.
        var arg = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(arg))
            Directory.CreateDirectory(arg);

        var data = new AccountsData
        {
            InstallKey = installKey,
            Accounts = accounts.ToList()
        };

        // Serialized before the try, so serialization errors reach the caller without being logged
        // here.
        var json = JsonSerializer.Serialize(data, _jsonOptions);

        try
        {
            await FileHelper.SafeWriteAllTextAsync(_filePath, json, ct).ConfigureAwait(false);
            // The backup runs only after the write succeeded; MpidBackupService catches its own
            // failures other than cancellation, so with it a failed backup does not fail the save.
            if (_mpidBackupService != null)
                await _mpidBackupService.TryBackupAsync(_filePath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IOException ioEx)
        {
            _logger?.LogError("IO error while writing accounts file " + _filePath + ". Description: " + ioEx.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError("Unexpected error while saving accounts to " + _filePath + ". Description: " + ex.Message);
            throw;
        }
    }
}
