/*
 * Registers the launcher's services that do not need WPF; App adds the UI services and view models,
 * and the tests build the same graph.
 */
using GameLauncher.Constants;
using GameLauncher.Services;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Accounts.Importer;
using GameLauncher.Services.Hashing;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Ui.Settings;
using GameLauncher.Services.Update;
using GameLauncher.Services.Update.Download;
using GameLauncher.Services.Update.IniFileService;
using GameLauncher.Services.Update.LauncherUpdate;
using GameLauncher.Services.Update.Parser;
using Microsoft.Extensions.DependencyInjection;

namespace GameLauncher;

/// <summary>
/// App and the tests' TestInstall.Build both call this and then register more; with
/// Microsoft.Extensions.DependencyInjection the last registration of a service type is the one
/// GetRequiredService returns, so their later lines replace entries here, such as IIniFileService.
/// </summary>
public static class AppServices
{
    /// <summary>launcherDir is the launcher's folder; the game root is its parent.</summary>
    public static IServiceCollection AddLauncherServices(this IServiceCollection services, string launcherDir)
    {
        // GetFullPath makes every path derived from dataDir (hash cache, Launcher.ini, accounts)
        // absolute even when launcherDir is relative.
        var dataDir = Path.GetFullPath(Path.Combine(launcherDir, FileConstants.CFLauncherFolder));
        var hashPath = Path.Combine(dataDir, FileConstants.LocalHashFileName);

        // Registered as a ready instance, so the INI path and download limit are fixed when this
        // method runs.
        services.AddSingleton<ILauncherOptions>(new Services.Update.LauncherOptions(launcherDir,
            Path.Combine(dataDir, FileConstants.LauncherIniFileName), NetworkConstants.MaxConcurrentDownloads));
        // The factory reads NetworkConstants.UpdateUrl only when IUpdateSource is first resolved,
        // not at registration.
        services.AddSingleton<IUpdateSource>(_ => new HttpUpdateSource(NetworkConstants.UpdateUrl));
        services.AddSingleton<IUpdateParser, UpdateDatParser>();
        services.AddSingleton<IFileHashService, Md5FileHashService>();
        // The choice is made at first resolution: on Windows the cache is the encrypted store,
        // elsewhere the JSON one, both at the same path.
        services.AddSingleton<ILocalHashStore>(_ => OperatingSystem.IsWindows()
            ? new EncryptedLocalHashStore(hashPath)
            : new JsonLocalHashStore(hashPath));
        // These factories resolve ILogService from the final provider, so they get whichever log
        // was registered last: LogService in App, TestLog in the tests.
        services.AddSingleton<IFileDownloader>(sp => new HttpFileDownloader(sp.GetRequiredService<ILogService>()));
        services.AddSingleton<IIniFileService, IniFileServiceWin32>();
        services.AddSingleton<IIniDirectiveEvaluator, IniDirectiveEvaluator>();
        services.AddSingleton<IUpdateCoordinator, UpdateCoordinator>();
        services.AddSingleton<ILauncherSelfUpdateService, LauncherSelfUpdateService>();
        services.AddSingleton<IGameOptionApplier, GameOptionApplier>();
        services.AddSingleton<Services.ILauncherIniStore, LauncherIniStore>();
        services.AddSingleton<IGameLaunchService, GameLaunchService>();
        services.AddSingleton<IUiSettings, UiSettings>();
        services.AddSingleton<IFreelancerRegistryService, FreelancerRegistryService>();
        services.AddSingleton<IMpidBackupService, MpidBackupService>();
        // The accounts file sits in dataDir beside the hash cache and Launcher.ini.
        services.AddSingleton<IAccountStore>(sp => new JsonAccountStore(Path.Combine(dataDir, FileConstants.AccountsFileName),
            sp.GetRequiredService<ILogService>(), sp.GetRequiredService<IMpidBackupService>()));
        services.AddSingleton<IAdfAccountImporter, AdfAccountImporter>();
        services.AddSingleton<IFlidsIniAccountImporter, FlidsIniAccountImporter>();
        return services;
    }
}
