/*
 * End-to-end checks of starting the game and of the launcher's self-update, each on a fresh temp
 * install whose server folder the shared local HTTP server serves. GameInstall builds a game tree
 * whose two DATA/AUDIO .utf files are copies of an executable script; the assertions read the
 * standin-game.log it leaves in the root to see the arguments and working folder the launcher
 * used. Launches are awaited through AsyncRelayCommand.ExecuteAsync, so each assertion runs after
 * the whole start sequence. The self-update tests swap in a LauncherSelfUpdateService built with
 * an exe path inside the launcher folder.
 */
using GameLauncher.Infrastructure;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Update.LauncherUpdate;
using GameLauncher.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameLauncher.Tests;

public class LaunchTests
{
    /// <summary>
    /// The script copied over the game executables; its records end up in standin-game.log under
    /// the install root.
    /// </summary>
    private static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "standin-game.sh");

    private static TestInstall GameInstall(string launcherIni)
    {
        var install = new TestInstall();
        // The manifest lists no game files, so the update fetches nothing, and its only start
        // argument is -nointro.
        install.Publish("update.dat", "[UpdateFiles]\n[FlArguments]\n-nointro\n");
        install.Write("EXE/game.dll", "game");
        // Both files get the user execute bit so the launch can run them on Unix.
        foreach (var exe in new[] { "ambienteA.utf", "ambienteB.utf" })
        {
            var path = Path.Combine(install.Root, "DATA", "AUDIO", exe);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(StandIn, path);
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }
        // These two files hold x|source|target lines; the single-player test expects sp.txt in
        // EXE/mode.txt and the multiplayer test mp.txt.
        install.Write("DATA/AUDIO/canis0n.utf", "x|DATA/opt/sp.txt|EXE/mode.txt");
        install.Write("DATA/AUDIO/canis0r.utf", "x|DATA/opt/mp.txt|EXE/mode.txt");
        install.Write("DATA/opt/sp.txt", "single");
        install.Write("DATA/opt/mp.txt", "multi");
        install.Write("DATA/shaders/blue.txt", "blue shader");
        install.Write("CFLauncher/Launcher.ini", launcherIni);
        return install;
    }

    /// <summary>
    /// With WindowMode=1 the single-player test expects -w after -nointro; the multiplayer test
    /// sets WindowMode=0 and expects -nointro alone. The Blue section copies blue.txt to
    /// EXE/shader.txt.
    /// </summary>
    private const string Ini = """
        [General]
        ActiveShader=0
        WindowMode=1
        AdjDesktopRes=0

        [Shaders]
        Shader=Blue

        [Blue]
        DATA/shaders/blue.txt|EXE/shader.txt
        """;

    [Fact]
    public async Task SinglePlayer_StartsStandInWithArguments_AppliesOptions_AndCleansUp()
    {
        using var install = GameInstall(Ini);
        using var sp = install.Build();

        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);
        // Execute is async void and would return before the launch ends; ExecuteAsync lets the
        // test await it.
        await ((AsyncRelayCommand)vm.StartSingleCommand).ExecuteAsync();

        Assert.StartsWith("Docking complete", vm.UpdateStatusText);
        var record = File.ReadAllLines(Path.Combine(install.Root, "standin-game.log"));
        Assert.Equal("args=-nointro -w", record[0]);
        // The game ran from EXE2 under the root, and the final assertion checks that folder is
        // gone once the launch has ended.
        Assert.Equal("cwd=" + Path.Combine(install.Root, "EXE2"), record[1]);
        Assert.Equal("single", File.ReadAllText(Path.Combine(install.Root, "EXE", "mode.txt")));
        Assert.Equal("blue shader", File.ReadAllText(Path.Combine(install.Root, "EXE", "shader.txt")));
        Assert.False(Directory.Exists(Path.Combine(install.Root, "EXE2")));
    }

    [Fact]
    public async Task Multiplayer_UsesActiveAccount_AndSavesLastUsed()
    {
        using var install = GameInstall(Ini.Replace("WindowMode=1", "WindowMode=0"));
        using var sp = install.Build();
        var store = sp.GetRequiredService<IAccountStore>();
        var account = new FreelancerAccount { DisplayName = "Pilot", MpAccountName = "MP-1", MpAccountNameSig = "SIG" };
        // The account is saved under TESTKEY, the install key TestRegistry returns, and the
        // registry then holds its name and signature, so this account is the active one.
        await store.SaveAsync([account], "TESTKEY", CancellationToken.None);
        sp.GetRequiredService<IFreelancerRegistryService>().WriteMpAccount("MP-1", "SIG");

        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);
        await ((AsyncRelayCommand)vm.StartMultiCommand).ExecuteAsync();

        Assert.StartsWith("Docking complete", vm.UpdateStatusText);
        Assert.Equal("args=-nointro", File.ReadAllLines(Path.Combine(install.Root, "standin-game.log"))[0]);
        Assert.Equal("multi", File.ReadAllText(Path.Combine(install.Root, "EXE", "mode.txt")));
        var saved = await store.LoadAsync(CancellationToken.None);
        // The store still holds exactly one account, and the launch has stamped it with a
        // last-used time.
        Assert.NotNull(Assert.Single(saved.Accounts).LastUsedAtUtc);
    }

    [Fact]
    public async Task LauncherUpdate_IsDetected_Staged_AndBatchGenerated_WrongHashRefused()
    {
        using var install = new TestInstall();
        // Each hash is the MD5 of the content published for that file, so both downloads should
        // verify; the delete line targets old.txt, written below.
        install.Publish("update.dat", $"""
            [UpdateLauncher]
            readme.txt|files/readme.txt|{TestInstall.Md5("v2")}
            sub/readme.txt|files/sub/readme.txt|{TestInstall.Md5("v2 sub")}
            d|old.txt
            """);
        install.Publish("files/readme.txt", "v2");
        install.Publish("files/sub/readme.txt", "v2 sub");
        install.Write("CFLauncher/readme.txt", "v1");
        install.Write("CFLauncher/old.txt", "old");
        var tmp = Directory.CreateDirectory(Path.Combine(install.Root, "tmp")).FullName;
        // The replacement gets the exe path inside the launcher folder as an extra constructor
        // argument.
        using var sp = install.Build(s => s.AddSingleton<ILauncherSelfUpdateService>(p =>
            ActivatorUtilities.CreateInstance<LauncherSelfUpdateService>(p, Path.Combine(install.Launcher, "GameLauncher.exe"))));
        var self = sp.GetRequiredService<ILauncherSelfUpdateService>();

        Assert.True(await self.CheckForAvailableUpdatesAsync());
        Assert.True(await self.DownloadLauncherUpdatesAsync());
        var staging = Path.Combine(install.Launcher, ".update_staging");
        Assert.Equal("v2", File.ReadAllText(Path.Combine(staging, "readme.txt")));
        // Staging flattens folders with underscores and stores each relative target in a .target
        // file beside it: sub/readme.txt is staged as sub_readme.txt with "sub/readme.txt" as its
        // target.
        Assert.Equal("readme.txt", File.ReadAllText(Path.Combine(staging, "readme.txt.target")));
        Assert.Equal("v2 sub", File.ReadAllText(Path.Combine(staging, "sub_readme.txt")));
        Assert.Equal("sub/readme.txt", File.ReadAllText(Path.Combine(staging, "sub_readme.txt.target")));
        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);
        vm.LauncherUpdatePending = await self.CheckForPendingUpdatesAsync();
        Assert.True(vm.RestartLauncherCommand!.CanExecute(null));

        // On Unix Path.GetTempPath follows TMPDIR, so the batch file lands in tmp; the old value
        // is restored in finally.
        var oldTmp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
        try { vm.RestartLauncherCommand.Execute(null); } finally { Environment.SetEnvironmentVariable("TMPDIR", oldTmp); }
        var batch = File.ReadAllText(Assert.Single(Directory.GetFiles(tmp, "UpdateLauncher_*.bat")));
        // The batch moves each staged file over its launcher file and deletes the file from the
        // delete line.
        Assert.Contains($"move /y \"{Path.Combine(staging, "readme.txt")}\" \"{Path.Combine(install.Launcher, "readme.txt")}\"", batch);
        Assert.Contains("del /f /q \"" + Path.Combine(install.Launcher, "old.txt"), batch);

        // The manifest still expects the MD5 of "v2", so the new content fails the check, the
        // download reports false and the staging folder is removed.
        install.Publish("files/readme.txt", "tampered");
        Assert.False(await self.DownloadLauncherUpdatesAsync());
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public async Task LauncherUpdate_DeleteLine_IsAnUpdateOnlyWhileItsTargetExists()
    {
        using var install = new TestInstall();
        install.Publish("update.dat", "[UpdateLauncher]\nd|old.txt\n");
        using var sp = install.Build(s => s.AddSingleton<ILauncherSelfUpdateService>(p =>
            ActivatorUtilities.CreateInstance<LauncherSelfUpdateService>(p, Path.Combine(install.Launcher, "GameLauncher.exe"))));
        var self = sp.GetRequiredService<ILauncherSelfUpdateService>();

        // The delete line alone is not an update while old.txt is missing; once the file exists it
        // counts as one.
        Assert.False(await self.CheckForAvailableUpdatesAsync());
        Assert.False(await self.DownloadLauncherUpdatesAsync());
        install.Write("CFLauncher/old.txt", "old");
        Assert.True(await self.CheckForAvailableUpdatesAsync());
    }

    [Fact]
    public void CompositionRoot_ResolvesEveryService()
    {
        using var install = new TestInstall();
        using var sp = install.Build();
        // Each of these comes from AddLauncherServices or the test replacements and must resolve
        // without error.
        foreach (var type in new[] { typeof(IGameLaunchService), typeof(ILauncherSelfUpdateService), typeof(GameLauncher.Services.Update.IUpdateCoordinator),
                     typeof(IAccountStore), typeof(IMpidBackupService), typeof(IAdfAccountImporter), typeof(IFlidsIniAccountImporter),
                     typeof(GameLauncher.Services.Ui.Settings.IUiSettings) })
            Assert.NotNull(sp.GetRequiredService(type));
    }
}
