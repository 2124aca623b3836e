/*
 * Drives MainViewModel against the shared local HTTP server and TestDialogs, then checks its
 * commands and bound properties, with no window shown. One test turns the server away to reach
 * offline mode and retries; another cancels from a PropertyChanged handler at a chosen status
 * text. The bindings check reads the XAML sources next to the test sources and requires every
 * binding path to name a property of the listed view model or item types.
 */
using System.Text.RegularExpressions;
using GameLauncher.Models;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update;
using GameLauncher.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameLauncher.Tests;

public class MainWindowTests
{
    [Fact]
    public async Task ServerDown_SetsOfflineMode_RetryClearsIt_TitleBarCommandsOpenWindows()
    {
        using var install = new TestInstall();
        install.Publish("update.dat", "[UpdateFiles]\n");
        var dialogs = new TestDialogs();
        using var sp = install.Build(s => s.AddSingleton<IDialogService>(dialogs));
        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);

        // While Down is set, every request is answered with 503; it is cleared in finally because
        // the server is static and shared by every test.
        TestServer.Down = true;
        try
        {
            Assert.False(await vm.RunStartupUpdateAsync(new Progress<UpdateProgress>()));
        }
        finally
        {
            TestServer.Down = false;
        }
        // Offline mode still allows single player but not multiplayer.
        Assert.True(vm.IsOfflineMode);
        Assert.True(vm.StartSingleCommand.CanExecute(null));
        Assert.False(vm.StartMultiCommand.CanExecute(null));

        // With the server back, a retry clears offline mode; no update is running afterwards, so
        // cancel is disabled.
        Assert.True(await vm.RunStartupUpdateAsync(new Progress<UpdateProgress>()));
        Assert.False(vm.IsOfflineMode);
        Assert.True(vm.StartMultiCommand.CanExecute(null));
        Assert.False(vm.CancelUpdateCommand!.CanExecute(null));

        vm.SettingsCommand.Execute(null);
        vm.AccountsCommand.Execute(null);
        vm.LogCommand.Execute(null);
        // TestDialogs records the view model types in the order the windows were opened.
        Assert.Equal([typeof(SettingsViewModel), typeof(AccountsViewModel), typeof(LogViewModel)], dialogs.Shown);
        vm.ToggleMusicCommand.Execute(null);
        // TestMusic starts enabled, so one toggle turns it off.
        Assert.False(vm.IsMusicEnabled);
    }

    [Fact]
    public async Task CancelCommand_StopsARunningUpdate_AndTheGameIsNotStarted()
    {
        using var install = new TestInstall();
        install.Publish("update.dat", "[UpdateFiles]\n" + string.Concat(
            new[] { "a", "b", "c" }.Select(n => $"EXE/{n}.dll|files/{n}.dll|{TestInstall.Md5(n)}\n")));
        foreach (var n in new[] { "a", "b", "c" }) install.Publish($"files/{n}.dll", n);
        // A download limit of 1 fetches the three files one at a time.
        using var sp = install.Build(s => s.AddSingleton<ILauncherOptions>(new LauncherOptions(install.Launcher, Path.Combine(install.Launcher, "Launcher.ini"), 1)));
        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);
        // The handler is attached after this run, so only the update started by the start command
        // is cancelled.
        await vm.RunStartupUpdateAsync(new Progress<UpdateProgress>());
        vm.PropertyChanged += (_, e) =>
        {
            // The test dispatcher and CommandManager run calls at once, so the cancel happens
            // inside this property change.
            if (e.PropertyName == nameof(vm.UpdateStatusText) && vm.UpdateStatusText.StartsWith("Updating")) vm.CancelUpdateCommand!.Execute(null);
        };

        await ((Infrastructure.AsyncRelayCommand)vm.StartMultiCommand).ExecuteAsync();

        Assert.Equal("Abort sequence initiated. Returning to base...", vm.UpdateStatusText);
        Assert.False(vm.IsUpdateInProgress);
        // Exactly two of the three files are missing: one download finished before the cancel took
        // effect.
        Assert.Equal(2, new[] { "a", "b", "c" }.Count(n => !File.Exists(Path.Combine(install.Root, "EXE", n + ".dll"))));
        // No log file means the game was not started.
        Assert.False(File.Exists(Path.Combine(install.Root, "standin-game.log")));

        // A cancel while the plan is still being built ends the run the same way.
        vm.PropertyChanged += (_, e) =>
        {
            // The first handler is still attached; this one cancels as soon as the status shows
            // the plan being built.
            if (e.PropertyName == nameof(vm.UpdateStatusText) && vm.UpdateStatusText.StartsWith("Plotting")) vm.CancelUpdateCommand!.Execute(null);
        };
        await ((Infrastructure.AsyncRelayCommand)vm.StartMultiCommand).ExecuteAsync();
        Assert.Equal("Abort sequence initiated. Returning to base...", vm.UpdateStatusText);
        Assert.False(vm.IsUpdateInProgress);
    }

    [Theory]
    [InlineData("Views/MainWindow.xaml", typeof(MainViewModel))]
    [InlineData("Controls/TitleBar.xaml", typeof(MainViewModel))]
    [InlineData("Views/SettingsWindow.xaml", typeof(SettingsViewModel), typeof(OptionItem))]
    [InlineData("Views/AccountsWindow.xaml", typeof(AccountsViewModel), typeof(FreelancerAccount))]
    [InlineData("Views/LogWindow.xaml", typeof(LogViewModel), typeof(LogEntry))]
    public void EveryBindingPath_NamesAViewModelMember(string xaml, params Type[] types)
    {
        // SourceDir gets this file's folder through CallerFilePath, so the XAML is read from the
        // source tree, not from the build output.
        var path = Path.Combine(SourceDir(), "..", "src", xaml);
        // Bindings to a named element bind the control's own properties, not the view model's.
        var paths = Regex.Matches(File.ReadAllText(path), @"\{Binding (?:Path=)?(\w+)[^}]*\}")
            .Where(m => !m.Value.Contains("ElementName"))
            .Select(m => m.Groups[1].Value).ToList();

        Assert.NotEmpty(paths);
        // A path passes if any listed type has a property of that name; the item types cover
        // bindings inside item templates.
        Assert.All(paths, p => Assert.Contains(types, t => t.GetProperty(p) is not null));
    }

    private static string SourceDir([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
}
