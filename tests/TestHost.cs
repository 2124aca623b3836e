/*
 * Test helpers: the launcher's service graph on a temp folder, a log that keeps its lines, an INI
 * reader and a registry in memory (kernel32 and the registry are absent here), and an HTTP server
 * on 127.0.0.1 that serves a folder.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using GameLauncher.Models;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update.IniFileService;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.ComponentModel
{
    // ICollectionView lives in WPF's WindowsBase; ILogService names it.
    public interface ICollectionView : System.Collections.IEnumerable
    {
        Predicate<object>? Filter { get; set; }
        void Refresh();
    }
}

namespace System.Windows
{
    // The WPF calls the view models make; a test reads what was shown or copied and sets the answer.
    public enum MessageBoxButton { OK, OKCancel, YesNoCancel = 3, YesNo }
    public enum MessageBoxImage { None, Error = 16, Warning = 48, Information = 64 }
    public enum MessageBoxResult { None, OK, Cancel, Yes = 6, No }
    public readonly record struct CornerRadius(double UniformRadius);

    public static class MessageBox
    {
        public static string LastText = string.Empty;
        public static MessageBoxResult Answer = MessageBoxResult.Yes;
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            LastText = text;
            return Answer;
        }
    }

    public static class Clipboard
    {
        public static string Text = string.Empty;
        public static void SetText(string text) => Text = text;
    }

    public class Application : Threading.DispatcherObject
    {
        public static Application Current { get; } = new();
        public Window? MainWindow { get; set; }
        public void Shutdown(int exitCode) { }
    }

    public class Window
    {
        public Window? Owner { get; set; }
        public bool? ShowDialog() => true;
    }
}

namespace GameLauncher.Views
{
    // The main view model's dialogs; the update dialogs answer "no update".
    public class AboutWindow : System.Windows.Window { }
    public class UpdateGameDialog : System.Windows.Window { public bool UserWantsUpdate, WasAborted; }
    public class UpdateLauncherDialog : System.Windows.Window { public bool UserWantsUpdate; }
}

namespace GameLauncher.Services.BackgroundMusic
{
    // The WPF music player is not built here; the main view model names its default track.
    public static class MusicService { public static string DefaultMusicPath => "music.wav"; }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Background = 4 }

    public class DispatcherObject
    {
        public Dispatcher Dispatcher { get; } = new();
    }

    // Runs every call at once on the caller's thread.
    public class Dispatcher
    {
        public bool CheckAccess() => true;
        public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(func());
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public object? BeginInvoke(Delegate method, params object[] args) => method.DynamicInvoke(args);
        public object? BeginInvoke(DispatcherPriority priority, Delegate method) => method.DynamicInvoke();
    }
}

namespace System.Windows.Input
{
    // WPF's requery event; an invalidation raises it at once instead of on the next dispatcher pass.
    public static class CommandManager
    {
        public static event EventHandler? RequerySuggested;
        public static void InvalidateRequerySuggested() => RequerySuggested?.Invoke(null, EventArgs.Empty);
    }
}

namespace Microsoft.Win32
{
    // WPF's file dialog, which MpidBackupService opens; a test sets the file it "picks".
    public class OpenFileDialog
    {
        public static string? Pick;
        public string? Title, Filter, DefaultExt, InitialDirectory;
        public bool CheckFileExists;
        public string FileName { get; set; } = string.Empty;
        public bool? ShowDialog() { FileName = Pick ?? string.Empty; return Pick is not null; }
    }

    public class SaveFileDialog : OpenFileDialog { }

    // The Windows registry is absent here: an in-memory one, holding the machine's product id that
    // the account generator reads.
    public enum RegistryValueKind { String = 1, Binary = 3 }

    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new(), LocalMachine = new();

        static Registry() => LocalMachine.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion")
            .SetValue("DigitalProductId", new byte[] { 1, 2, 3, 4 }, RegistryValueKind.Binary);
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

        public RegistryKey? OpenSubKey(string path, bool writable = false) =>
            path.Split('\\').Aggregate((RegistryKey?)this, (k, n) => k is not null && k._subKeys.TryGetValue(n, out var sub) ? sub : null);

        public RegistryKey CreateSubKey(string path, bool writable = false) =>
            path.Split('\\').Aggregate(this, (k, n) => k._subKeys.TryGetValue(n, out var sub) ? sub : k._subKeys[n] = new());

        public object? GetValue(string name) => _values.GetValueOrDefault(name);
        public void SetValue(string name, object value, RegistryValueKind kind) => _values[name] = value;
        public void Dispose() { }
    }
}


namespace GameLauncher.Tests
{
    public sealed class TestLog : ILogService
    {
        private readonly ObservableCollection<LogEntry> _entries = [];
        public TestLog() => Entries = new(_entries);
        public ReadOnlyObservableCollection<LogEntry> Entries { get; }
        public void Add(string category, string message) { lock (_entries) _entries.Add(new LogEntry { Category = category, Message = message }); }
        public void Clear() => _entries.Clear();
        public ICollectionView CreateView() => new View(Entries);

        // Stands in for WPF's collection view: the entries that pass Filter.
        private sealed class View(IEnumerable<LogEntry> source) : ICollectionView
        {
            public Predicate<object>? Filter { get; set; }
            public void Refresh() { }
            public System.Collections.IEnumerator GetEnumerator() => source.Where(e => Filter?.Invoke(e) ?? true).GetEnumerator();
        }
    }

    public sealed class TestMusic : GameLauncher.Services.BackgroundMusic.IMusicService
    {
        public bool IsEnabled { get; set; } = true;
        public bool IsMusicAvailable => false;
        public double Volume { get; set; } = 0.035;
        public event EventHandler? IsEnabledChanged { add { } remove { } }
        public event EventHandler? MusicAvailabilityChanged { add { } remove { } }
        public void PauseMusic() { }
        public void PlayMusic(string path = null) { }
        public void StopMusic() { }
        public void Dispose() { }
    }

    /// <summary>Records the windows the main view model opens.</summary>
    public sealed class TestDialogs : IDialogService
    {
        public readonly List<Type> Shown = [];
        public bool? ShowModal<TViewModel>() where TViewModel : class { Shown.Add(typeof(TViewModel)); return true; }
        public void ShowModeless<TViewModel>() where TViewModel : class => Shown.Add(typeof(TViewModel));
    }

    public sealed class TestIniFile : IIniFileService
    {
        public string ReadValue(string iniPath, string section, string key)
        {
            string? current = null;
            foreach (var raw in File.ReadAllLines(iniPath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[')) current = line.Trim('[', ']');
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Split('=', 2) is [var k, var v]
                         && k.Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return v.Trim();
            }
            return string.Empty;
        }
    }

    public sealed class TestRegistry : IFreelancerRegistryService
    {
        public string? Name, Sig, InstallKey = "TESTKEY";
        public string? ReadInstallKey() => InstallKey;
        public string? ReadMpAccountName() => Name;
        public string? ReadMpAccountNameSig() => Sig;
        public void WriteMpAccount(string name, string sig) => (Name, Sig) = (name, sig);
    }

    /// <summary>
    /// One HTTP server on 127.0.0.1 for the test run; LAUNCHER_UPDATE_URL points the launcher's one
    /// update address at it before anything reads it. It serves the current test's update folder.
    /// </summary>
    public static class TestServer
    {
        private static readonly HttpListener Listener = new();
        public static string BaseUrl { get; private set; } = string.Empty;
        public static string Folder { get; set; } = string.Empty;
        /// <summary>While set, every request is refused with 503, as by a stopped server behind a proxy.</summary>
        public static bool Down { get; set; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_URL", BaseUrl);
            Listener.Prefixes.Add(BaseUrl);
            Listener.Start();
            _ = Task.Run(Serve);
        }

        private static async Task Serve()
        {
            while (true)
            {
                var ctx = await Listener.GetContextAsync();
                if (Down)
                {
                    ctx.Response.StatusCode = 503;
                    ctx.Response.Close();
                    continue;
                }
                var path = Path.Combine(Folder, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/')));
                if (File.Exists(path))
                {
                    var bytes = await File.ReadAllBytesAsync(path);
                    ctx.Response.ContentLength64 = bytes.Length;
                    if (ctx.Request.HttpMethod != "HEAD") await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                else ctx.Response.StatusCode = Directory.Exists(path) ? 200 : 404;
                ctx.Response.Close();
            }
        }
    }

    /// <summary>A temp install: Root/CFLauncher is the launcher folder, Root the game root; the server serves Updates.</summary>
    public sealed class TestInstall : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("gl-test").FullName;
        public string Launcher => Path.Combine(Root, "CFLauncher");
        public string Updates => Path.Combine(Root, "server");
        public string BaseUrl => TestServer.BaseUrl;
        public TestRegistry Registry { get; } = new();

        public TestInstall()
        {
            Directory.CreateDirectory(Launcher);
            Directory.CreateDirectory(Updates);
            TestServer.Folder = Updates;
        }

        public void Write(string rel, string text) => WriteTo(Root, rel, text);
        public void Publish(string rel, string text) => WriteTo(Updates, rel, text);

        private static void WriteTo(string dir, string rel, string text)
        {
            var path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        public static string Md5(string text) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

        /// <summary>The app's registrations, pointed at this server, with the log, INI reader and registry replaced.</summary>
        public ServiceProvider Build(Action<IServiceCollection>? configure = null)
        {
            var services = new ServiceCollection();
            services.AddLauncherServices(Launcher);
            services.AddSingleton<ILogService, TestLog>();
            services.AddSingleton<IIniFileService, TestIniFile>();
            services.AddSingleton<IFreelancerRegistryService>(Registry);
            services.AddSingleton<GameLauncher.Services.BackgroundMusic.IMusicService, TestMusic>();
            services.AddSingleton<IDialogService, TestDialogs>();
            configure?.Invoke(services);
            return services.BuildServiceProvider();
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
