/*
 * Tests the accounts, settings and log view models by building each from the same service provider
 * over a temporary install and driving it through its commands. Results are read back from the
 * files the install holds, from the test Registry, Clipboard and MessageBox values, and from a
 * second load. Async commands are awaited by casting them to AsyncRelayCommand, so every command
 * driven that way must be that type.
 */
using System.Windows;
using GameLauncher.Infrastructure;
using GameLauncher.Models;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using GameLauncher.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>The accounts, settings and log windows' view models, built as the composition root builds them.</summary>
public class WindowTests
{
    /// <summary>
    /// Creates the view model with its dependencies from the provider, then awaits its load;
    /// Execute alone would return no task to await.
    /// </summary>
    private static async Task<AccountsViewModel> LoadedAccounts(IServiceProvider sp)
    {
        var vm = ActivatorUtilities.CreateInstance<AccountsViewModel>(sp);
        await ((AsyncRelayCommand)vm.LoadCommand).ExecuteAsync();
        return vm;
    }

    /// <summary>
    /// Awaits an async command to completion; a command of any other type throws
    /// InvalidCastException here.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((AsyncRelayCommand)command).ExecuteAsync();

    [Fact]
    public async Task Accounts_AddMoveDelete_SavedToAccountsJson_AndReloaded()
    {
        using var install = new TestInstall();
        using var sp = install.Build();
        var vm = await LoadedAccounts(sp);

        // Each Add must select the new account, or Selected! would be null; after the loop C is
        // selected, so MoveUp moves C.
        foreach (var name in new[] { "A", "B", "C" })
        {
            vm.AddCommand.Execute(null);
            vm.Selected!.DisplayName = name;
        }
        vm.MoveUpCommand.Execute(null);             // A C B
        vm.Selected = vm.Accounts[0];
        vm.MoveDownCommand.Execute(null);           // C A B
        vm.DeleteCommand.Execute(null);             // C B
        Assert.True(vm.HasUnsavedChanges);
        await Run(vm.SaveCommand);

        Assert.True(File.Exists(Path.Combine(install.Launcher, "accounts.json")));
        // A second load from the same provider reads accounts.json back, so it shows that the
        // order C, B was saved and that the reloaded list starts with no unsaved changes.
        var reloaded = await LoadedAccounts(sp);
        Assert.Equal(["C", "B"], reloaded.Accounts.Select(a => a.DisplayName));
        Assert.False(reloaded.HasUnsavedChanges);
    }

    [Fact]
    public async Task Accounts_SelectingRequeriesMoveAndCopy_MoveToTopDisablesMoveUp()
    {
        using var install = new TestInstall();
        using var sp = install.Build();
        var vm = await LoadedAccounts(sp);
        for (var i = 0; i < 3; i++) vm.AddCommand.Execute(null);
        // The counter is attached only while the selection changes, so it counts just the
        // CanExecuteChanged events raised by setting Selected.
        var requeried = 0;
        EventHandler count = (_, _) => requeried++;
        vm.MoveUpCommand.CanExecuteChanged += count;

        // With three accounts the middle one can move both ways; moved up, it sits at index 0,
        // where MoveUp is disabled.
        vm.Selected = vm.Accounts[1];
        vm.MoveUpCommand.CanExecuteChanged -= count;
        Assert.True(requeried > 0);
        Assert.True(vm.MoveUpCommand.CanExecute(null) && vm.MoveDownCommand.CanExecute(null) && vm.CopySelectedMpidCommand!.CanExecute(null));
        vm.MoveUpCommand.Execute(null);
        Assert.False(vm.MoveUpCommand.CanExecute(null));
    }

    [Fact]
    public async Task Accounts_ImportAdfAndFlidsIni_SkipsDuplicates()
    {
        using var install = new TestInstall();
        using var sp = install.Build();
        var vm = await LoadedAccounts(sp);
        // The ADF holds two blocks split by a blank line: Alpha with id, signature and a
        // COMENTARIO note, and Beta with only an id; the assertion expects only Alpha from it. In
        // the INI, [General] gives no account, while [FLID Trader] supplies the name, MAN the id
        // and INSTALL the key.
        install.Write("pilots.adf", "ADF\nAlpha\nID-ONE\nSIG-ONE\n<COMENTARIO>\nfirst pilot\n</COMENTARIO>\n\nBeta\nID-TWO\n\n");
        install.Write("FLIDs.ini", "[General]\nMAN=ignored\n[FLID Trader]\nINSTALL=KEY\nMAN=ID-THREE\nMANS=SIG-THREE\nDISC=trader\n");

        Microsoft.Win32.OpenFileDialog.Pick = Path.Combine(install.Root, "pilots.adf");
        await Run(vm.ImportFromAdfCommand!);
        Microsoft.Win32.OpenFileDialog.Pick = Path.Combine(install.Root, "FLIDs.ini");
        await Run(vm.ImportFromFlIdChangerCommand!);

        Assert.Collection(vm.Accounts,
            a => Assert.Equal(("Alpha", "ID-ONE", "SIG-ONE", "first pilot"), (a.DisplayName, a.MpAccountName, a.MpAccountNameSig, a.Notes)),
            a => Assert.Equal(("FLID Trader", "ID-THREE", "KEY"), (a.DisplayName, a.MpAccountName, a.InstallKey)));

        // Importing the same ADF again adds nothing; the count stays at two and the message says
        // the accounts already exist.
        Microsoft.Win32.OpenFileDialog.Pick = Path.Combine(install.Root, "pilots.adf");
        await Run(vm.ImportFromAdfCommand!);
        Assert.Equal(2, vm.Accounts.Count);
        Assert.Contains("already exist", MessageBox.LastText);
    }

    [Fact]
    public async Task Accounts_VerifyReportsBadSignature_CopyMpid_ActivateWritesRegistry_AndProtectsActive()
    {
        using var install = new TestInstall();
        using var sp = install.Build();
        var vm = await LoadedAccounts(sp);
        vm.AddCommand.Execute(null);
        var account = vm.Selected!;

        // A new account verifies as valid; a replaced signature reports a mismatch until
        // RegenerateSig writes a matching one.
        vm.VerifySigCommand.Execute(null);
        Assert.Contains("valid", MessageBox.LastText);
        account.MpAccountNameSig = "BAD";
        vm.VerifySigCommand.Execute(null);
        Assert.Contains("mismatch", MessageBox.LastText);
        vm.RegenerateSigCommand.Execute(null);
        vm.VerifySigCommand.Execute(null);
        Assert.StartsWith("Signature is valid", MessageBox.LastText);

        vm.CopySelectedMpidCommand!.Execute(null);
        Assert.Equal(account.MpAccountName, Clipboard.Text);

        // Activation writes the id and signature to the registry, marks the account active and
        // sets LastUsedAtUtc.
        vm.ActivateSelectedCommand.Execute(null);
        Assert.Equal((account.MpAccountName, account.MpAccountNameSig), (install.Registry.Name, install.Registry.Sig));
        Assert.True(account.IsActive);
        Assert.NotNull(account.LastUsedAtUtc);

        // Deleting the active account is refused with a message, so its one entry stays.
        vm.DeleteCommand.Execute(null);
        Assert.Single(vm.Accounts);
        Assert.Contains("currently active", MessageBox.LastText);
    }

    /// <summary>
    /// Lists are given by keys repeated within a section; a ParticleColors value holds a name and a
    /// preview path split by |.
    /// </summary>
    private const string SettingsIni = """
        [General]
        ActiveShader=0
        WindowMode=0

        [Shaders]
        Shader=Plain
        Shader=Bloom

        [HudOptions]
        Hud=Classic
        Hud=Wide

        [ParticleColors]
        Color=Red|Previews/red.png

        [AspectRatios]
        AspectRatio=4:3
        AspectRatio=16:9
        """;

    [Fact]
    public async Task Settings_ChangesAreWrittenToLauncherIni_AndReadBack()
    {
        using var install = new TestInstall();
        install.Write("CFLauncher/Launcher.ini", SettingsIni);
        // The first provider is disposed before the file is read and a second is built, so the
        // values checked below come from Launcher.ini.
        using (var sp = install.Build())
        {
            var vm = ActivatorUtilities.CreateInstance<SettingsViewModel>(sp);
            await vm.LoadAsync();
            Assert.Equal(["Plain", "Bloom"], vm.ShaderNames);
            Assert.Equal(["Classic", "Wide"], vm.HudOptions.Select(o => o.Name));
            Assert.Equal("Previews/red.png", vm.ParticleColorOptions.Single().PreviewResourcePath);
            Assert.Equal(0, vm.SelectedAspectRatio);

            var changed = new List<string?>();
            vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            vm.ActiveShader = 1;
            vm.ActiveHudOption = 1;
            // Setting the ActiveHudOption index must also raise PropertyChanged for
            // SelectedHudOption.
            Assert.Contains(nameof(vm.SelectedHudOption), changed);
            vm.SelectedAspectRatio = 1;
            vm.WindowMode = true;
            vm.MusicVolume = 0.5;
            vm.Ui.UiScale = 1.25;
            vm.MpidBackupTargetPath = "/backups";
            await Task.Delay(500);          // the setters' own saves finish first
            await Run(vm.SaveCommand);
        }

        var text = File.ReadAllText(Path.Combine(install.Launcher, "Launcher.ini"));
        // MusicVolume is stored as VolumeLevel, and the shader list is still in the file after the
        // save.
        Assert.Contains("VolumeLevel=0.5", text);
        Assert.Contains("Shader=Bloom", text);
        using var sp2 = install.Build();
        var again = ActivatorUtilities.CreateInstance<SettingsViewModel>(sp2);
        await again.LoadAsync();
        Assert.Equal((1, 1, 1, true, 1.25, "/backups"),
            (again.ActiveShader, again.ActiveHudOption, again.SelectedAspectRatio, again.WindowMode, again.Ui.UiScale, again.MpidBackupTargetPath));
        // The main window scales by the same UI settings the slider and Reset change.
        var mainUi = ActivatorUtilities.CreateInstance<MainViewModel>(sp2).Ui;
        Assert.Equal(1.25, mainUi.UiScale);
        again.ResetUiScaleCommand.Execute(null);
        Assert.Equal(1.0, mainUi.UiScale);
    }

    [Fact]
    public void Log_FilterNarrowsEntries_CopyTakesFiltered_ClearEmpties()
    {
        using var install = new TestInstall();
        using var sp = install.Build();
        var log = sp.GetRequiredService<ILogService>();
        log.Add("Update", "Download finished");
        log.Add("Network", "Server timeout");
        var vm = ActivatorUtilities.CreateInstance<LogViewModel>(sp);

        // The match ignores case: "net" finds the Network entry. Copying takes only the filtered
        // entries, each written as "Category: Message" plus a newline.
        vm.FilterText = "net";
        Assert.Equal(["Server timeout"], vm.LogsView!.Cast<LogEntry>().Select(e => e.Message));
        vm.CopyLogsCommand.Execute(null);
        Assert.EndsWith("Network: Server timeout" + Environment.NewLine, Clipboard.Text);
        Assert.DoesNotContain("Update", Clipboard.Text);

        vm.FilterText = "update";
        // With "update", only Download finished matches, and it is expected to become SelectedLog.
        Assert.Equal("Download finished", vm.SelectedLog?.Message);

        // An empty filter shows both entries again; clearing the logs empties the view and also
        // resets SelectedLog to null.
        vm.FilterText = "";
        Assert.Equal(2, vm.LogsView.Cast<LogEntry>().Count());
        vm.ClearLogsCommand.Execute(null);
        Assert.Empty(vm.LogsView.Cast<LogEntry>());
        Assert.Null(vm.SelectedLog);
    }
}
