/*
 * Tests the update flow against a temporary install: manifests and files are published on the
 * server side, local files are written, and a service provider is built from the install. The
 * first test runs startup, checks for pending updates, then builds and executes a plan. The second
 * covers always-refetched, INI-keyed and wrongly hashed entries. The last parses the ini sample
 * from README.md.
 */
using GameLauncher.Services.Update;
using GameLauncher.Services.Update.Parser;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameLauncher.Tests;

public class UpdateTests
{
    /// <summary>
    /// A Progress with no handler, shared by every call that needs a progress sink, so its reports
    /// go nowhere.
    /// </summary>
    private static readonly IProgress<UpdateProgress> NoProgress = new Progress<UpdateProgress>();

    [Fact]
    public async Task StartupCheck_FindsUpdates_ThenUpToDateAfterUpdate()
    {
        using var install = new TestInstall();
        // changed.dll exists locally with other content, missing.dll is absent, and the d| line
        // names a file to delete; each hash is the MD5 of the body published for it.
        install.Publish("update.dat", $"""
            [UpdateFiles]
            EXE/changed.dll|files/changed.dll|{TestInstall.Md5("new")}
            EXE/missing.dll|files/missing.dll|{TestInstall.Md5("added")}
            d|EXE/old.dll
            """);
        install.Publish("files/changed.dll", "new");
        install.Publish("files/missing.dll", "added");
        install.Write("EXE/changed.dll", "old");
        install.Write("EXE/old.dll", "obsolete");
        using var sp = install.Build();
        var coordinator = sp.GetRequiredService<IUpdateCoordinator>();

        // Startup runs first, so HasPendingUpdatesAsync has state to report. After the plan runs,
        // localhash.lhi must exist and the same coordinator must report nothing pending.
        await coordinator.RunStartupAsync(NoProgress, CancellationToken.None);
        Assert.True(await coordinator.HasPendingUpdatesAsync(CancellationToken.None));

        var plan = await coordinator.BuildPlanAsync(CancellationToken.None);
        await coordinator.ExecutePlanAsync(plan, new Uri(install.BaseUrl), NoProgress, CancellationToken.None);

        Assert.Equal("new", File.ReadAllText(Path.Combine(install.Root, "EXE", "changed.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(install.Root, "EXE", "missing.dll")));
        Assert.False(File.Exists(Path.Combine(install.Root, "EXE", "old.dll")));
        Assert.True(File.Exists(Path.Combine(install.Launcher, "localhash.lhi")));
        Assert.False(await coordinator.HasPendingUpdatesAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Update_RefetchesAlways_FetchesOnlyDifferingIni_AndFailsWrongHash()
    {
        using var install = new TestInstall();
        // news.txt has the hash immer and is replaced even though a local copy exists. The
        // INI@General@Version@2 entries are compared by that key, so same.ini (Version=2) is kept
        // and other.ini (Version=1) is fetched.
        install.Publish("update.dat", $"""
            [UpdateFiles]
            EXE/news.txt|files/news.txt|immer
            EXE/same.ini|files/same.ini|INI@General@Version@2
            EXE/other.ini|files/other.ini|INI@General@Version@2
            EXE/bad.dll|files/bad.dll|{TestInstall.Md5("expected")}
            """);
        // bad.dll is published as "server bad.dll", but its manifest hash is the MD5 of
        // "expected", so its download fails the check.
        foreach (var name in new[] { "news.txt", "same.ini", "other.ini", "bad.dll" })
            install.Publish("files/" + name, "server " + name);
        install.Write("EXE/news.txt", "old news");
        install.Write("EXE/same.ini", "[General]\nVersion=2");
        install.Write("EXE/other.ini", "[General]\nVersion=1");
        using var sp = install.Build();
        var coordinator = sp.GetRequiredService<IUpdateCoordinator>();

        var plan = await coordinator.BuildPlanAsync(CancellationToken.None);
        // The plan must complete without throwing despite bad.dll; afterwards neither that file
        // nor its .tmp may remain.
        await coordinator.ExecutePlanAsync(plan, new Uri(install.BaseUrl), NoProgress, CancellationToken.None);

        Assert.Equal("server news.txt", File.ReadAllText(Path.Combine(install.Root, "EXE", "news.txt")));
        Assert.Equal("[General]\nVersion=2", File.ReadAllText(Path.Combine(install.Root, "EXE", "same.ini")));
        Assert.Equal("server other.ini", File.ReadAllText(Path.Combine(install.Root, "EXE", "other.ini")));
        Assert.False(File.Exists(Path.Combine(install.Root, "EXE", "bad.dll")));
        Assert.False(File.Exists(Path.Combine(install.Root, "EXE", "bad.dll.tmp")));
    }

    [Fact]
    public async Task ReadmeSample_ParsesIntoManifest()
    {
        var readme = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "README.md"));
        // Adding 7, the length of the opening fence plus its newline, puts start on the sample's
        // first line, and the sample ends at the next fence. If the fence is missing, IndexOf
        // gives -1 and start becomes 6.
        var start = readme.IndexOf("```ini\n", StringComparison.Ordinal) + 7;
        var sample = readme[start..readme.IndexOf("```", start, StringComparison.Ordinal)];

        var manifest = await new UpdateDatParser().ParseAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sample)), CancellationToken.None);

        Assert.Contains(manifest.GameFileUpdates, f => f.IsDelete && f.Target == "EXE/old.dll");
        Assert.Contains(manifest.GameFileUpdates, f => f.IsAlways && f.Hash == "immer");
        Assert.Contains(manifest.GameFileUpdates, f => f.IsIniUpdate && !f.IsDelete);
        // A hash of length 32 is a hex MD5, so this is a checksummed entry whose Source adds the
        // files/ prefix to its target.
        Assert.Contains(manifest.GameFileUpdates, f => f.Target == "EXE/common.dll" && f.Source == "files/EXE/common.dll" && f.Hash.Length == 32);
        Assert.Single(manifest.LauncherUpdates);
        Assert.False(string.IsNullOrWhiteSpace(manifest.FlArguments));
    }
}
