/*
 * Composition root: builds the services, refuses a second instance, shows the splash and then the
 * main window, checks for launcher updates at startup and cleans up the game on exit.
 */
using System.Windows;
using GameLauncher.Constants;
using GameLauncher.Services;
using GameLauncher.Services.BackgroundMusic;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update.LauncherUpdate;
using GameLauncher.ViewModels;
using GameLauncher.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

namespace GameLauncher;

public partial class App : Application
{
    /// <summary>
    /// Owning this named mutex marks the process as the running instance; it is held for the
    /// process lifetime and only disposed in OnExit.
    /// </summary>
    private Mutex? _singleInstance;

    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Started in OnStartup and not awaited there, so the environment is created while the splash
    /// is up; anything hosting WebView2 can await the same task and share one environment, whose
    /// user data folder is WebView2 under the launcher data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> SharedWebView2EnvironmentTask { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // With initiallyOwned true, createdNew comes back false when another process already holds
        // a mutex of this name; the app then shuts down before any service is built.
        _singleInstance = new Mutex(true, ApplicationConstants.SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            new LauncherAlreadyRunningDialog().ShowDialog();
            Shutdown(0);
            return;
        }

        // The launcher services go in first and the UI services after them; the view models are
        // resolved only after BuildServiceProvider.
        var services = new ServiceCollection();
        services.AddLauncherServices(AppContext.BaseDirectory);
        services.AddSingleton<ILogService, LogService>();
        services.AddSingleton<IMusicService, MusicService>();
        services.AddSingleton<IViewResolver, ConventionViewResolver>();
        services.AddSingleton<IDialogService, DialogService>();
        // MainViewModel is a singleton, so the instance bound to the window below is the one every
        // later resolution returns; the dialog view models are transient and come new on each
        // opening.
        services.AddSingleton<MainViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AccountsViewModel>();
        services.AddTransient<LogViewModel>();
        Services = services.BuildServiceProvider();

        SharedWebView2EnvironmentTask = CoreWebView2Environment.CreateAsync(null,
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, FileConstants.CFLauncherFolder, "WebView2")));

        var splash = new SplashWindow();
        splash.Show();

        // Saved music and UI scale settings from Launcher.ini apply before MainViewModel starts the music.
        var options = Services.GetRequiredService<Services.Update.ILauncherOptions>();
        var settings = await Services.GetRequiredService<Services.ILauncherIniStore>().LoadAsync(options.IniPath);
        var music = Services.GetRequiredService<IMusicService>();
        music.Volume = settings.VolumeLevel;
        // MusicEnabled is stored as a number: any value other than 0 turns music on.
        music.IsEnabled = settings.MusicEnabled != 0;
        Services.GetRequiredService<Services.Ui.Settings.IUiSettings>().UiScale = settings.UiScale;

        var vm = Services.GetRequiredService<MainViewModel>();
        var selfUpdate = Services.GetRequiredService<ILauncherSelfUpdateService>();
        // When an update is already staged, the && short-circuits and the server is not asked, so
        // the notification shows only while nothing is staged and CheckForAvailableUpdatesAsync
        // reports an update.
        vm.LauncherUpdatePending = await selfUpdate.CheckForPendingUpdatesAsync();
        vm.ShowLauncherUpdateNotification = !vm.LauncherUpdatePending && await selfUpdate.CheckForAvailableUpdatesAsync();

        MainWindow = new MainWindow { DataContext = vm };
        MainWindow.Show();
        // The splash closes only after the main window is shown, so a window stays on screen the
        // whole time.
        splash.Close();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Services is still null when the second-instance branch shut down early, so the null
        // check skips cleanup there; OnExit cannot await, so the cleanup blocks until it has
        // finished.
        if (Services?.GetService<IGameLaunchService>() is { } launch)
            launch.ForceCleanupAsync(true).GetAwaiter().GetResult();
        // The mutex is kept until the game cleanup has finished, so a launcher started meanwhile
        // still finds it held.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
