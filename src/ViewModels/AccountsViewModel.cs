/*
 * Backs an accounts screen where each entry pairs a display name with a multiplayer ID and its
 * signature, which are written to the Windows registry to switch the game's active pilot. Commands
 * created in the constructor drive the actions: loading from and saving to the account store,
 * adding generated IDs, importing from the registry or from files through one shared import
 * routine, reordering, deleting, activating and checking signatures. The registry value read by
 * RefreshRegistry decides which account is active, and its setter recomputes each account's
 * IsActive flag. A collection handler and per-account property subscriptions set
 * HasUnsavedChanges, which gates SaveCommand. The two backup settings are read from and written to
 * the launcher settings file, with a loading flag keeping reads from triggering writes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GameLauncher.Infrastructure;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Ui.Settings;
using GameLauncher.Services.Update;
using Microsoft.Win32;

namespace GameLauncher.ViewModels;

/// <summary>
/// ViewModel for managing Freelancer pilot accounts.
/// Handles account list management, registry operations, file import,
/// and MPID backup settings. Tracks unsaved changes to prevent data loss
/// and active account tagging for visual indication.
/// </summary>
/// <remarks>
/// This ViewModel provides comprehensive account management features:
/// <list type="bullet">
/// <item>Display all configured accounts with metadata</item>
/// <item>Edit account properties (stored internally)</item>
/// <item>Activate accounts by writing to registry</item>
/// <item>Import accounts from existing registry</item>
/// <item>Import accounts from ADF files</item>
/// <item>Import FLIDs files (fl-id-changer format)</item>
/// <item>Select the active account on load</item>
/// <item>Protect active account from deletion</item>
/// </list>
/// Unsaved changes are tracked.
/// </remarks>
public sealed class AccountsViewModel : ViewModelBase
{
    /// <summary>
    /// Persists the account list together with the install key; read by LoadAsync and written by
    /// SaveAsync.
    /// </summary>
    private readonly IAccountStore _accountStore;
    /// <summary>
    /// Restores the account file from a backup in RestoreBackupAsync.
    /// </summary>
    private readonly IMpidBackupService _mpidBackup;
    /// <summary>
    /// Both importers receive the current list so they can split parsed accounts into new ones and
    /// duplicates; see ImportAccountsFromFileAsync.
    /// </summary>
    private readonly IAdfAccountImporter _adfImporter;
    private readonly IFlidsIniAccountImporter _flidImporter;
    /// <summary>
    /// Reads and writes the multiplayer ID, its signature and the install key in the registry; its
    /// ID value alone decides which account counts as active.
    /// </summary>
    private readonly IFreelancerRegistryService _freelancerRegistry;
    /// <summary>
    /// Reads and writes the launcher settings file, at _options.IniPath, where the two backup
    /// settings are kept.
    /// </summary>
    private readonly Services.ILauncherIniStore _iniStore;
    private readonly ILogService _logs;
    private readonly ILauncherOptions _options;
    /// <summary>
    /// Last ID read from the registry, or null when reading failed; accounts are matched to it by
    /// exact string comparison.
    /// </summary>
    private string? _currentRegistryMpAccountName;
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Set from stored data on load, then replaced by the registry value on each refresh; saved
    /// alongside the accounts.
    /// </summary>
    private string? _installKey;
    /// <summary>
    /// True while LoadBackupSettingsAsync assigns the backup properties, so their setters don't
    /// write the values just read straight back to the settings file.
    /// </summary>
    private bool _isLoadingBackup;
    private bool _mpidBackupEnabled;

    /// <summary>
    /// Gets the collection of accounts managed by this ViewModel.
    /// Changes to this collection automatically trigger unsaved change tracking.
    /// </summary>
    /// <remarks>
    /// The collection is initialized with a CollectionChanged event handler
    /// that tracks changes and manages property change subscriptions for
    /// new and removed accounts.
    /// </remarks>
    public ObservableCollection<FreelancerAccount> Accounts { get; } = new();

    /// <summary>
    /// Never null: the loader maps a missing stored path to an empty string.
    /// </summary>
    private string _mpidBackupTargetPath = "";
    private FreelancerAccount? _selected;

    /// <summary>
    /// Initializes a new instance of the <see cref="AccountsViewModel" /> class.
    /// </summary>
    /// <param name="store">Account storage service for loading and saving accounts.</param>
    /// <param name="registry">Freelancer registry service for reading/writing account data.</param>
    /// <param name="logs">Logging service for diagnostic messages.</param>
    /// <param name="ui">UI settings service for tooltip display preferences.</param>
    /// <param name="adfImporter">Importer for loading accounts from ADF files.</param>
    /// <param name="flidImporter">Importer for loading accounts from FLIDs files.</param>
    /// <param name="iniStore">INI storage service for reading and writing backup settings.</param>
    /// <param name="options">Launcher options service for accessing file paths.</param>
    /// <param name="mpidBackup">MPID backup service for automatic file backups.</param>
    public AccountsViewModel(
        IAccountStore store,
        IFreelancerRegistryService registry,
        ILogService logs,
        IUiSettings ui,
        IAdfAccountImporter adfImporter,
        IFlidsIniAccountImporter flidImporter,
        Services.ILauncherIniStore iniStore,
        ILauncherOptions options,
        IMpidBackupService mpidBackup)
    {
        _accountStore = store;
        _freelancerRegistry = registry;
        _logs = logs;
        Ui = ui;
        _adfImporter = adfImporter;
        _flidImporter = flidImporter;
        _iniStore = iniStore;
        _options = options;
        _mpidBackup = mpidBackup;

        // The predicates below are re-evaluated through the RaiseCanExecuteChanged calls in the
        // Selected, HasUnsavedChanges and CurrentRegistryMpAccountName setters and in
        // OnAccountPropertyChanged.
        LoadCommand = new AsyncRelayCommand(LoadAsync, _ => true);
        SaveCommand = new AsyncRelayCommand(SaveAsync, _ => HasUnsavedChanges);
        AddCommand = new RelayCommand(_ => Add());
        DeleteCommand = new RelayCommand(_ => Delete(), CanDelete);
        ImportCurrentCommand = new RelayCommand(_ => ImportCurrent());
        // Activation is offered only for a selected account whose IsActive flag is false;
        // UpdateActiveStates sets that flag from the registry value, so the button follows what
        // the registry holds.
        ActivateSelectedCommand = new RelayCommand(_ => ActivateSelected(), _ => Selected is not null && !Selected.IsActive);
        RefreshRegistryCommand = new RelayCommand(_ => RefreshRegistry());
        ImportFromAdfCommand = new AsyncRelayCommand(ImportFromAdfAsync, _ => true);
        ImportFromFlIdChangerCommand = new AsyncRelayCommand(ImportFromFlIdChangerAsync, _ => true);
        MoveUpCommand = new RelayCommand(MoveUp, CanMoveUp);
        MoveDownCommand = new RelayCommand(MoveDown, CanMoveDown);
        RegenerateSigCommand = new RelayCommand(_ => RegenerateSig(), _ => Selected is not null);
        VerifySigCommand = new RelayCommand(_ => VerifySig(), _ => Selected is not null);
        RestoreBackupCommand = new AsyncRelayCommand(RestoreBackupAsync, _ => true);
        CopySelectedMpidCommand = new RelayCommand(_ => System.Windows.Clipboard.SetText(Selected!.MpAccountName), _ => Selected is not null);

        // Attached before any load so later adds, removals and moves subscribe to new accounts and
        // mark the list as changed.
        Accounts.CollectionChanged += OnAccountsCollectionChanged;
        // Runs while the list is still empty, so only the registry properties are set here;
        // IsActive flags are applied when LoadAsync refreshes again after filling the list.
        RefreshRegistry();
    }

    /// <summary>
    /// Gets the command to activate the selected account by writing it to the registry.
    /// </summary>
    /// <remarks>
    /// This command is enabled when an account is selected and not already active.
    /// </remarks>
    public ICommand ActivateSelectedCommand { get; }

    /// <summary>
    /// Gets the command to add a new account to the list.
    /// </summary>
    /// <remarks>
    /// This command is always available.
    /// </remarks>
    public ICommand AddCommand { get; }

    /// <summary>
    /// Gets the command to copy the selected account's MPID to the clipboard.
    /// </summary>
    /// <remarks>
    /// This command is used for sharing or backing up account identifiers.
    /// </remarks>
    public ICommand? CopySelectedMpidCommand { get; }

    /// <summary>
    /// Gets the MPID name currently stored in the ship's registry.
    /// </summary>
    /// <remarks>
    /// This property is read-only and is automatically updated when
    /// the registry is refreshed. Accounts matching this MPID will be
    /// marked as active.
    /// </remarks>
    public string? CurrentRegistryMpAccountName
    {
        get => _currentRegistryMpAccountName;
        private set
        {
            // Every assignment, even of the same value, recomputes each account's IsActive and
            // re-evaluates Delete, because the account matching the registry may not be deleted.
            _currentRegistryMpAccountName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsRegistryMpAccountNameKnown));
            UpdateActiveStates();
            (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Gets the command to delete the selected account.
    /// </summary>
    /// <remarks>
    /// This command is disabled for the active account (matching the current registry MPID)
    /// to protect the user from accidentally deleting their registered account.
    /// </remarks>
    public ICommand DeleteCommand { get; }

    /// <summary>
    /// Gets a value indicating whether there are unsaved changes to the accounts list.
    /// </summary>
    /// <remarks>
    /// This property is automatically set to true when accounts are added, removed,
    /// or modified. It is set to false after saving accounts to disk.
    /// </remarks>
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set
        {
            // Notification and the Save button's re-check happen only on a real change, so
            // repeated sets to the same value stay silent.
            if (_hasUnsavedChanges != value)
            {
                _hasUnsavedChanges = value;
                OnPropertyChanged();
                (SaveCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets the command to import the currently registered account from the ship's registry.
    /// If the account already exists in the list, it is selected instead of being duplicated.
    /// </summary>
    /// <remarks>
    /// This is useful for pilots who want to add their current account to the manager
    /// without losing their existing accounts.
    /// </remarks>
    public ICommand ImportCurrentCommand { get; }

    /// <summary>
    /// Gets the command to import accounts from an ADF file.
    /// </summary>
    /// <remarks>
    /// Accounts already present in the list are skipped and reported as duplicates.
    /// </remarks>
    public ICommand? ImportFromAdfCommand { get; }

    /// <summary>
    /// Gets the command to import accounts from a FLIDs file (fl-id-changer format).
    /// </summary>
    /// <remarks>
    /// FLIDs files store accounts in INI format.
    /// Accounts already present in the list are skipped and reported as duplicates.
    /// </remarks>
    public ICommand? ImportFromFlIdChangerCommand { get; }

    /// <summary>
    /// Gets the Install Key for this Freelancer installation.
    /// Individual installs have a unique key; Steam-shared accounts share the same key.
    /// </summary>
    public string? InstallKey
    {
        get => _installKey;
        private set
        {
            _installKey = value;
            OnPropertyChanged();
        }
    }


    /// <summary>
    /// Gets a value indicating whether the MPID could be read from the registry.
    /// </summary>
    /// <remarks>
    /// This property is derived from <see cref="CurrentRegistryMpAccountName"/> and
    /// is used to control UI visibility of registry-dependent features.
    /// </remarks>
    public bool IsRegistryMpAccountNameKnown => !string.IsNullOrWhiteSpace(CurrentRegistryMpAccountName);

    /// <summary>
    /// Gets the command to load accounts from storage.
    /// </summary>
    public ICommand LoadCommand { get; }

    /// <summary>
    /// Gets the command to move the selected account down in the list order.
    /// </summary>
    public ICommand MoveDownCommand { get; }

    /// <summary>
    /// Gets the command to move the selected account up in the list order.
    /// </summary>
    public ICommand MoveUpCommand { get; }

    /// <summary>
    /// Gets or sets a value indicating whether MPID auto-backup is enabled.
    /// When enabled, the launcher automatically creates a backup of the
    /// Freelancer registry ID file at launch time.
    /// </summary>
    public bool MpidBackupEnabled
    {
        get => _mpidBackupEnabled;
        set
        {
            // SetProperty returns true only when the value changed, so reassigning the same value
            // never writes; while _isLoadingBackup is set the change came from the file and isn't
            // written back. The save runs without being awaited and reports its own errors to the
            // log.
            if (SetProperty(ref _mpidBackupEnabled, value) && !_isLoadingBackup)
            {
                _ = SaveBackupSettingsAsync();
            }
        }
    }

    /// <summary>
    /// Gets or sets the user-defined target path for the MPID backup.
    /// This setting is remembered between sessions.
    /// </summary>
    public string MpidBackupTargetPath
    {
        get => _mpidBackupTargetPath;
        set
        {
            // Same rule as MpidBackupEnabled: only a real change made outside loading starts a
            // background write of both backup values.
            if (SetProperty(ref _mpidBackupTargetPath, value) && !_isLoadingBackup)
            {
                _ = SaveBackupSettingsAsync();
            }
        }
    }
    /// <summary>
    /// Gets the command to refresh the registry state and update UI indicators.
    /// </summary>
    public ICommand RefreshRegistryCommand { get; }

    /// <summary>
    /// Gets the command to regenerate the signature for the selected account.
    /// </summary>
    public ICommand RegenerateSigCommand { get; }

    /// <summary>
    /// Gets the command to save accounts to storage.
    /// </summary>
    /// <remarks>
    /// This command is only enabled when HasUnsavedChanges is true.
    /// </remarks>
    public ICommand SaveCommand { get; }

    /// <summary>
    /// Gets or sets the currently selected account in the list.
    /// </summary>
    /// <remarks>
    /// The selected account is used by commands (Delete, Activate).
    /// When an account is replaced, property change subscriptions are properly managed.
    /// </remarks>
    public FreelancerAccount? Selected
    {
        get => _selected;
        set
        {
            // Reassigning the current account does nothing, so the subscription changes and
            // command re-checks below run only on a real change.
            if (ReferenceEquals(_selected, value)) return;

            // Unsubscribe from old account
            if (_selected is not null)
            {
                // Removes one subscription of the handler, the one added when this account became
                // selected.
                _selected.PropertyChanged -= OnAccountPropertyChanged;
            }

            _selected = value;
            // Delete, Activate, Regenerate and Verify all depend on the selection, so each is told
            // to re-check whether it may run.
            OnPropertyChanged();
            (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ActivateSelectedCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RegenerateSigCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (VerifySigCommand as RelayCommand)?.RaiseCanExecuteChanged();

            // Subscribe to new account
            if (_selected is not null)
            {
                // Edits to the selected account's properties reach OnAccountPropertyChanged
                // through this subscription as well.
                _selected.PropertyChanged += OnAccountPropertyChanged;
            }
        }
    }

    /// <summary>
    /// Gets the UI settings service for controlling tooltip display and other UI preferences.
    /// </summary>
    public IUiSettings Ui { get; }

    /// <summary>
    /// Gets the command to verify the signature of the selected account.
    /// </summary>
    public ICommand VerifySigCommand { get; }

    public ICommand RestoreBackupCommand { get; }

    /// <summary>
    /// Checks whether another Freelancer.exe process is currently running.
    /// Used to determine if switching accounts is safe (won't switch during an active game sector).
    /// </summary>
    /// <returns>True if Freelancer.exe is running; false otherwise.</returns>
    public static bool IsFreelancerRunning()
    {
        try
        {
            // The launcher's own process is excluded by ID in case it carries the same process
            // name.
            var currentPid = Environment.ProcessId;
            var processes = Process.GetProcessesByName("Freelancer");
            foreach (var p in processes)
            {
                try
                {
                    if (p.Id == currentPid) continue;
                    // Reading another process's main module can throw, for example for processes
                    // the launcher may not inspect; the empty catch skips such a process instead
                    // of ending the scan.
                    var mainModule = p.MainModule;
                    if (mainModule is not null)
                    {
                        var path = mainModule.FileName;
                        // Besides the name lookup, the module's file path must end in
                        // Freelancer.exe, ignoring case.
                        if (!string.IsNullOrEmpty(path) &&
                            path.EndsWith("Freelancer.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch
        {
        }
        // Reached when no match was found or enumeration itself failed, so any failure counts as
        // not running.
        return false;
    }

    private void ActivateSelected()
    {
        var selected = Selected;
        if (selected is null)
        {
            return;
        }

        // If Freelancer is running, warn the user about switching accounts mid-game.
        if (IsFreelancerRunning())
        {
            // Only a Yes answer continues; choosing No or closing the dialog returns before the
            // registry is touched.
            var warningResult = System.Windows.MessageBox.Show(
                "Commander, your ship is still docked in an active sector — the game is running!\n\n" +
                "Switching your transponder ID mid-flight is highly irregular and may cause server-side anomalies. " +
                "Your character could end up lost in uncharted space or — worse — corrupted beyond repair.\n\n" +
                "Make sure you are at the server selection screen before proceeding, pilot.\n\n" +
                "Do you want to override the safety lock and switch accounts anyway?",
                "Transponder Override Warning",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (warningResult != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            // The registry is written first; if it throws, nothing below runs, so the timestamp,
            // active flags and saved file stay as they were and the error dialog is shown.
            _freelancerRegistry.WriteMpAccount(selected.MpAccountName, selected.MpAccountNameSig);
            // OnAccountPropertyChanged ignores LastUsedAtUtc, so this stamp does not enable Save;
            // it is persisted by the save started two lines below.
            selected.LastUsedAtUtc = DateTime.UtcNow;
            // Re-reads the registry so CurrentRegistryMpAccountName now equals this account's ID,
            // which sets its IsActive flag and blocks deleting it.
            RefreshRegistry();
            // Started without awaiting; it saves the whole list, including any other pending
            // edits, and clears HasUnsavedChanges on success. Its errors go only to the log, not
            // to the catch below.
            _ = SaveAsync();
            _logs.LogInfo($"Activated account profile: {selected.DisplayName}");
            // Raised so bindings that go through Selected re-read the account, such as its new
            // last-used time.
            OnPropertyChanged(nameof(Selected));
        }
        catch (Exception ex)
        {
            _logs.LogError($"Activating account failed: {ex.Message}");
            System.Windows.MessageBox.Show(
                $"Could not write account to the registry:\n{ex.Message}\n\n" +
                "The engineering crew hit a snag while updating your ship's transponder.",
                "Activate Account",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void Add()
    {
        try
        {
            // Generate random unique MPID and signature
            var (mpAccountName, mpAccountNameSig) = FreelancerAccountGenerator.GeneratePair();

            var acc = new FreelancerAccount
            {
                DisplayName = "New Pilot Account",
                MpAccountName = mpAccountName,
                MpAccountNameSig = mpAccountNameSig,
                Notes = ""
            };

            // Adding raises the collection handler, which subscribes to the new account and sets
            // the unsaved flag.
            Accounts.Add(acc);
            Selected = acc;
            HasUnsavedChanges = true;
        }
        catch (Exception ex)
        {
            _logs.LogError($"Generating account ID failed: {ex.Message}");
            System.Windows.MessageBox.Show(
                $"Could not generate a new account ID:\n{ex.Message}",
                "Add Account",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private bool CanDelete(object? parameter)
    {
        // The account whose ID equals the registry value can't be deleted; when the registry
        // couldn't be read the value is null, so any selected account with a non-null ID passes.
        return Selected is not null && Selected.MpAccountName != CurrentRegistryMpAccountName;
    }

    private bool CanMoveDown(object? parameter)
    {
        var selected = Selected;
        // Example: with three accounts, index 2 is the last and can't move down, while indexes 0
        // and 1 can.
        return selected is not null && Accounts.IndexOf(selected) < Accounts.Count - 1;
    }

    private bool CanMoveUp(object? parameter)
    {
        var selected = Selected;
        // Index 0 is already the top, so only later positions may move up.
        return selected is not null && Accounts.IndexOf(selected) > 0;
    }

    private void Delete()
    {
        if (Selected is null)
        {
            return;
        }

        // Protect active account from deletion
        if (Selected.MpAccountName == CurrentRegistryMpAccountName)
        {
            System.Windows.MessageBox.Show(
                "This pilot is currently active in the ship's transponder!\n\n" +
                "You cannot delete the active account. Please activate a different account first.",
                "Active Account Protection",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            _logs.LogWarning($"Attempted to delete active account: {Selected.DisplayName}");
            return;
        }

        // The index is taken before removal so the selection stays at the same position. Example:
        // removing index 2 of three leaves two, and Math.Min(2, 1) selects the new last item;
        // removing index 0 of three selects the account that moved into index 0.
        var oldIndex = Accounts.IndexOf(Selected);
        // Removal fires the collection handler, which unsubscribes the account and marks the list
        // as changed.
        Accounts.Remove(Selected);

        Selected = Accounts.Count == 0 ? null : Accounts[Math.Min(oldIndex, Accounts.Count - 1)];

        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Shared import logic: validates the file, shows warnings for empty/duplicate results,
    /// adds new accounts (with property subscriptions), selects the last added account,
    /// and displays a summary dialog.
    /// </summary>
    private async Task<bool> ImportAccountsFromFileAsync(string fileName, IAccountImporter importer)
    {
        // Returns false for a blank file name and for files that give no new accounts; true only
        // when at least one account was added.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            _logs.LogWarning("Import failed: No file selected");
            return false;
        }

        _logs.LogInfo($"Importing accounts from file: {fileName}");

        // The current list is passed so the importer can separate new accounts from duplicates;
        // the continuation stays on the UI thread because the collection changes and dialogs below
        // need it.
        var importResult = await importer.ImportFromFileAsync(fileName, Accounts, CancellationToken.None).ConfigureAwait(true);

        // Two early exits follow, nothing parsed or everything parsed already present; both leave
        // the list and the unsaved flag as they were.
        if (importResult.TotalParsed == 0)
        {
            System.Windows.MessageBox.Show(
                "No valid accounts found in the selected file.\n\n" +
                "Please verify that the file contains valid account data.",
                "Import Result",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            _logs.LogWarning("No accounts found in file");
            return false;
        }

        if (importResult.NewCount == 0)
        {
            System.Windows.MessageBox.Show(
                $"All {importResult.TotalParsed} account(s) from the import file already exist.\n\n" +
                "No new accounts were imported.",
                "Import Result",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            _logs.LogInfo($"Import completed: 0 new accounts, {importResult.DuplicateCount} duplicates skipped");
            return false;
        }

        // Subscribe each new account explicitly while the collection handler is detached.
        Accounts.CollectionChanged -= OnAccountsCollectionChanged;
        try
        {
            foreach (var account in importResult.NewAccounts)
            {
                account.PropertyChanged += OnAccountPropertyChanged;
                Accounts.Add(account);
            }
        }
        finally
        {
            Accounts.CollectionChanged += OnAccountsCollectionChanged;
        }

        // Set explicitly because the detached handler didn't run for these adds.
        HasUnsavedChanges = true;

        var message = new StringBuilder();
        // Counts are formatted with the invariant culture. Example: TotalParsed 5, NewCount 2 and
        // DuplicateCount 3 give all three count lines; with DuplicateCount 0 the duplicates line
        // is left out.
        message.AppendLine(CultureInfo.InvariantCulture, $"Successfully imported {importResult.NewCount} new account(s) from file.");
        message.AppendLine();
        message.AppendLine(CultureInfo.InvariantCulture, $"Total accounts found: {importResult.TotalParsed}");
        message.AppendLine(CultureInfo.InvariantCulture, $"New accounts added: {importResult.NewCount}");
        if (importResult.DuplicateCount > 0)
        {
            message.AppendLine(CultureInfo.InvariantCulture, $"Duplicates skipped: {importResult.DuplicateCount}");
        }
        message.AppendLine();
        message.AppendLine("Remember to save your changes!");

        System.Windows.MessageBox.Show(
            message.ToString(),
            "Import Complete",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);

        _logs.LogInfo($"Import completed: {importResult.NewCount} accounts added, {importResult.DuplicateCount} duplicates skipped");

        // Select the last added account
        if (importResult.NewCount > 0 && Accounts.Count > 0)
        {
            // New accounts were appended to the end, so the last item is the last one imported.
            Selected = Accounts[Accounts.Count - 1];
        }

        return true;
    }

    private void ImportCurrent()
    {
        // Refreshed first so the import uses the current registry value rather than one read
        // earlier.
        RefreshRegistry();
        if (string.IsNullOrWhiteSpace(CurrentRegistryMpAccountName))
        {
            System.Windows.MessageBox.Show(
                "No account detected in the ship's transponder. Did you forget to register with the Sirius Sector, pilot?",
                "Import Account",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // Matching is by exact ID string; an existing match is only selected, so no duplicate is
        // created and the unsaved flag is left alone.
        var existing = Accounts.FirstOrDefault(a => a.MpAccountName == CurrentRegistryMpAccountName);
        if (existing is not null)
        {
            Selected = existing;
            _logs.LogInfo("Current account already detected in ship's registry. Welcome back, pilot!");
            return;
        }

        // The display name carries the local time as year-month-day hours:minutes; the signature
        // falls back to an empty string when none can be read.
        var acc = new FreelancerAccount
        {
            DisplayName = $"Pilot Account {DateTime.Now:yyyy-MM-dd HH:mm}",
            MpAccountName = CurrentRegistryMpAccountName,
            MpAccountNameSig = _freelancerRegistry.ReadMpAccountNameSig() ?? "",
            LastUsedAtUtc = DateTime.UtcNow
        };

        Accounts.Add(acc);
        // Needed because the registry setter ran before this account existed; it marks the new
        // account active, since its ID is the registry value.
        UpdateActiveStates();
        Selected = acc;

        HasUnsavedChanges = true;
    }

    private async Task ImportFromAdfAsync()
    {
        try
        {
            // CheckFileExists makes the dialog refuse names of missing files; a cancelled dialog
            // only writes a log entry.
            var dialog = new OpenFileDialog
            {
                Title = "Select ADF File",
                Filter = "ADF Files (*.adf)|*.adf|All Files (*.*)|*.*",
                DefaultExt = ".adf",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() != true)
            {
                _logs.LogInfo("ADF import cancelled by user");
                return;
            }
            // Exceptions from reading or parsing the file land in the catch below; the import
            // outcome itself is reported inside ImportAccountsFromFileAsync.
            await ImportAccountsFromFileAsync(dialog.FileName, _adfImporter).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logs.LogError($"ADF import failed: {ex.Message}");
            System.Windows.MessageBox.Show(
                $"Failed to import accounts from ADF file:\n\n{ex.Message}\n\n" +
                $"Please verify that the file is a valid ADF format.",
                "Import Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private async Task ImportFromFlIdChangerAsync()
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select FLID Changer File",
                Filter = "FLIDs Files (*.ini)|*.ini|All Files (*.*)|*.*",
                DefaultExt = ".ini",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() != true)
            {
                _logs.LogInfo("FLID import cancelled by user");
                return;
            }
            // Same flow as the ADF import, only with the INI-based importer and its file filter.
            await ImportAccountsFromFileAsync(dialog.FileName, _flidImporter).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logs.LogError($"FLIDs import failed: {ex.Message}");
            System.Windows.MessageBox.Show(
                $"Failed to import accounts from FLIDs file:\n\n{ex.Message}\n\n" +
                $"Please verify that the file is a valid FLIDs format.",
                "Import Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private async Task LoadAsync()
    {
        // Yellow alert: unsaved changes detected
        if (HasUnsavedChanges)
        {
            // Only Yes discards the edits; any other answer returns before the list is touched.
            var result = System.Windows.MessageBox.Show(
                "Warning, Commander! Your flight log contains unsaved modifications.\n\n" +
                "Reloading will jettison all changes into the void of space. Are you sure you want to proceed " +
                "without docking at the nearest station to save your progress?",
                "Unsaved Flight Data Detected",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes)
            {
                _logs.LogInfo("Account reload cancelled by pilot - unsaved changes preserved");
                return;
            }

            _logs.LogInfo("Account reload confirmed - discarding unsaved changes");
        }

        try
        {
            // The handler is detached so clearing and refilling don't mark the list as changed;
            // loaded accounts are subscribed one by one instead.
            Accounts.CollectionChanged -= OnAccountsCollectionChanged;
            Accounts.Clear();
            // The continuation stays on the UI thread, which the collection changes below need.
            var data = await _accountStore.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            // RefreshRegistry below overwrites this with the registry value, or with null if that
            // read fails.
            InstallKey = data.InstallKey;
            foreach (var a in data.Accounts)
            {
                a.PropertyChanged += OnAccountPropertyChanged;
                Accounts.Add(a);
            }
            Accounts.CollectionChanged += OnAccountsCollectionChanged;

            // Runs after the list is filled so the registry setter's UpdateActiveStates marks the
            // active account.
            RefreshRegistry();

            // Active account is determined by contrasting the registry value against each account.
            // The account matching the registry name is active; no stored property needed.
            // If the registry name is empty, no account is active.
            var registryMpid = CurrentRegistryMpAccountName;
            bool registryIsSet = !string.IsNullOrWhiteSpace(registryMpid);
            FreelancerAccount? activeAccount = null;
            if (registryIsSet)
            {
                foreach (var a in Accounts)
                {
                    if (a.MpAccountName == registryMpid)
                    {
                        activeAccount = a;
                        break;
                    }
                }
            }
            // Example: with accounts A, B and C and the registry holding B's ID, B is selected;
            // with no match or an unreadable registry, A is; an empty list yields null.
            Selected = activeAccount ?? Accounts.FirstOrDefault();

            // Cleared because the list now mirrors the store, which also ends any edits discarded
            // through the prompt above.
            HasUnsavedChanges = false;
            _logs.LogInfo("Accounts loaded");
        }
        catch (Exception ex)
        {
            _logs.LogError($"Loading accounts failed: {ex.Message}");
            // The handler detached above is attached again (once), so later edits still count.
            Accounts.CollectionChanged -= OnAccountsCollectionChanged;
            Accounts.CollectionChanged += OnAccountsCollectionChanged;
            System.Windows.MessageBox.Show(
                $"Critical system failure! Unable to retrieve pilot records from the neural net:\n\n{ex.Message}\n\nContact your nearest Liberty Navy technical officer for assistance.",
                "Data Retrieval Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }

        // Runs whether the account load succeeded or failed, but not when the pilot cancels the
        // reload.
        await LoadBackupSettingsAsync().ConfigureAwait(true);
    }

    private async Task LoadBackupSettingsAsync()
    {
        try
        {
            // The file is read before the flag is raised, so a read failure leaves the current
            // values and the flag untouched.
            var settings = await _iniStore.LoadAsync(_options.IniPath, CancellationToken.None).ConfigureAwait(false);
            _isLoadingBackup = true;
            try
            {
                // Any non-zero stored value enables backups and 0 disables them; a missing path
                // becomes an empty string.
                MpidBackupEnabled = settings.MpidBackupEnabled != 0;
                MpidBackupTargetPath = settings.MpidBackupTargetPath ?? "";
            }
            finally
            {
                _isLoadingBackup = false;
            }
        }
        catch (Exception ex)
        {
            _logs.LogWarning($"Could not load backup settings: {ex.Message}");
        }
    }

    private void MoveDown(object? parameter)
    {
        var selected = Selected;
        if (selected is null) return;

        var index = Accounts.IndexOf(selected);
        if (index < Accounts.Count - 1)
        {
            // Selection stays on the moved account object, so the same account can be moved again
            // with repeated commands.
            Accounts.Move(index, index + 1);
            HasUnsavedChanges = true;
        }
    }

    private void MoveUp(object? parameter)
    {
        var selected = Selected;
        if (selected is null) return;

        var index = Accounts.IndexOf(selected);
        if (index > 0)
        {
            Accounts.Move(index, index - 1);
            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Every account property other than the two named below marks the list as changed, so editing
    /// a name, notes or signature enables Save.
    /// </summary>
    private void OnAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skip LastUsedAtUtc and IsActive — they are display metadata and must not mark accounts
        // as having unsaved changes. Clicking Activate (→ LastUsedAtUtc change) would otherwise
        // enable the SAVE button, giving the false impression that pressing SAVE applies to the
        // registry. Registry changes are applied immediately by Activate; SaveCommand only
        // persists the accounts.json file.
        if (e.PropertyName != nameof(FreelancerAccount.LastUsedAtUtc) &&
            e.PropertyName != nameof(FreelancerAccount.IsActive))
        {
            HasUnsavedChanges = true;
        }

        // When IsActive changes, re-raise the activate button's CanExecute so the
        // button correctly re-checks whether the selected account is already active.
        if (e.PropertyName == nameof(FreelancerAccount.IsActive) && sender == Selected)
        {
            (ActivateSelectedCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// For a Move the same account appears in both NewItems and OldItems, so it is subscribed and
    /// then unsubscribed once, leaving its subscription count as before. Any change, reorders
    /// included, marks the list unsaved.
    /// </summary>
    private void OnAccountsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Subscribe to new items
        if (e.NewItems is not null)
        {
            foreach (FreelancerAccount account in e.NewItems)
            {
                account.PropertyChanged += OnAccountPropertyChanged;
            }
        }

        // Unsubscribe from removed items
        if (e.OldItems is not null)
        {
            foreach (FreelancerAccount account in e.OldItems)
            {
                account.PropertyChanged -= OnAccountPropertyChanged;
            }
        }

        HasUnsavedChanges = true;
    }

    private void RefreshRegistry()
    {
        try
        {
            // Both values come from the registry; a failed read sets both to null, and through the
            // name setter this clears every IsActive flag.
            CurrentRegistryMpAccountName = _freelancerRegistry.ReadMpAccountName();
            InstallKey = _freelancerRegistry.ReadInstallKey();
        }
        catch (Exception ex)
        {
            _logs.LogWarning($"Could not read the account name from registry: {ex.Message}");
            CurrentRegistryMpAccountName = null;
            InstallKey = null;
        }
    }

    private void RegenerateSig()
    {
        var selected = Selected;
        if (selected is null)
        {
            return;
        }

        // A blank name is refused before any signature is generated.
        if (string.IsNullOrWhiteSpace(selected.MpAccountName))
        {
            System.Windows.MessageBox.Show(
                "Account name is empty. Please enter a valid account name first.",
                "Regenerate Signature",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The signature is derived only from the name; assigning it also fires
        // OnAccountPropertyChanged, which sets the same unsaved flag as the line below.
        selected.MpAccountNameSig = FreelancerAccountGenerator.GenerateMpAccountNameSig(selected.MpAccountName);
        HasUnsavedChanges = true;
        _logs.LogInfo($"Regenerated signature for account: {selected.DisplayName}");
    }

    private async Task SaveAsync()
    {
        try
        {
            // The install key is saved with the list so a later load can restore it.
            await _accountStore.SaveAsync(Accounts, InstallKey, CancellationToken.None).ConfigureAwait(true);
            // Reached only on success; a failure is only logged and leaves HasUnsavedChanges set,
            // so Save stays enabled for another try.
            HasUnsavedChanges = false;
            _logs.LogInfo("Accounts saved");
        }
        catch (Exception ex)
        {
            _logs.LogError($"Saving accounts failed: {ex.Message}");
        }
    }

    private async Task SaveBackupSettingsAsync()
    {
        try
        {
            // Loads the current settings and changes only the two backup fields before writing, so
            // the other values are written back as loaded. Errors are logged, not shown.
            var existing = await _iniStore.LoadAsync(_options.IniPath, CancellationToken.None).ConfigureAwait(false);
            existing.MpidBackupEnabled = _mpidBackupEnabled ? 1 : 0;
            existing.MpidBackupTargetPath = _mpidBackupTargetPath;
            await _iniStore.SaveGeneralAsync(existing).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logs.LogError($"Saving backup settings failed: {ex.Message}");
        }
    }

    private void UpdateActiveStates()
    {
        var registryName = CurrentRegistryMpAccountName;
        foreach (var acc in Accounts)
        {
            // A blank registry value leaves every account inactive; otherwise each account whose
            // ID equals it becomes active, which is more than one if IDs repeat.
            acc.IsActive = !string.IsNullOrWhiteSpace(registryName) && acc.MpAccountName == registryName;
        }
    }

    private void VerifySig()
    {
        var selected = Selected;
        if (selected is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(selected.MpAccountName))
        {
            System.Windows.MessageBox.Show(
                "Account name is empty. Cannot verify signature.",
                "Verify Signature",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Recomputes the signature from the name exactly as RegenerateSig does and compares it
        // with the stored one.
        var expectedSig = FreelancerAccountGenerator.GenerateMpAccountNameSig(selected.MpAccountName);
        // Case is ignored, so signatures differing only in letter case count as valid.
        var isValid = string.Equals(expectedSig, selected.MpAccountNameSig, StringComparison.OrdinalIgnoreCase);

        if (isValid)
        {
            System.Windows.MessageBox.Show(
                "Signature is valid — the account name and signature match.",
                "Verify Signature",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        else
        {
            // A mismatch shows both values side by side; nothing is changed until the pilot
            // regenerates.
            System.Windows.MessageBox.Show(
                $"Signature mismatch!\n\nExpected: {expectedSig}\nCurrent:  {selected.MpAccountNameSig}\n\n" +
                "Use 'Regenerate Signature' to fix this.",
                "Verify Signature",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        _logs.LogInfo($"Signature verification for '{selected.DisplayName}': {(isValid ? "valid" : "invalid")}");
    }

    private async Task RestoreBackupAsync()
    {
        // The accounts file is resolved from the application's base directory into a sibling
        // CFLauncher folder.
        var accountsPath = System.IO.Path.Combine(
            AppContext.BaseDirectory,
            "../CFLauncher",
            "accounts.json");

        // A false result ends here without touching the list or the unsaved flag.
        var restored = await _mpidBackup.RestoreBackupAsync(accountsPath, CancellationToken.None).ConfigureAwait(true);
        if (!restored)
        {
            return;
        }

        // Cleared first so LoadAsync reloads from the restored file without asking to discard
        // edits.
        HasUnsavedChanges = false;
        await LoadAsync().ConfigureAwait(true);

        System.Windows.MessageBox.Show(
            "Backup successfully restored.",
            "Restore Backup",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }
}
