using Avalonia;
using Avalonia.Headless;
using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using HLauncher.Core.Auth;
using HLauncher.Core.Steam;
using HLauncher.Core.Windows;
using LauncherApp = HLauncher.App.App;

[assembly: AvaloniaTestApplication(typeof(HLauncher.Tests.AppTestApp))]

namespace HLauncher.Tests;

/// <summary>The real App, headless; its per-user folder is a throwaway one.</summary>
public static class AppTestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateTempSubdirectory("hl-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        return AppBuilder.Configure<LauncherApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>MainViewModel as App.Start builds it, its texts in the stored language.</summary>
    public static MainViewModel Main(Composition c, Func<string, Task<bool>>? confirm = null, Func<Task<string?>>? pickFolder = null)
        => new(c, () => Loc.Load(c.Settings.Load().Language), confirm, pickFolder);

    /// <summary>Presses the action labelled by <paramref name="key"/> on a game's card.</summary>
    public static Task Press(MainViewModel vm, string game, string key)
        => vm.Cards.Single(x => x.GameId == game).Actions.Single(a => a.Label == vm.T[key]).Run();

    /// <summary>A composition over a temp root that reaches no network. Composition.Create is not used
    /// because it roots its paths at the app's folder and reaches the network and the registry.
    /// With <paramref name="central"/> (a CentralServer) it reaches that stand-in as the central service and, under
    /// releases/, as the release host, as Program.Main's two settings do.</summary>
    public static Composition Compose(string root, Uri? central = null, IPlatform? platform = null)
    {
        var paths = new LauncherPaths(root);
        platform ??= new WindowsPlatform();
        var http = new HttpClient();
        var log = new NullLauncherLog();
        var nowhere = central ?? new Uri("http://127.0.0.1:9/");
        var releases = new Uri(nowhere, "releases/");
        var installs = new InstallStore(paths, platform);
        var catalog = new CatalogClient(http, paths, releases, () => DateTimeOffset.UtcNow, null, log);
        return new Composition
        {
            Paths = paths, Platform = platform, Http = http, Log = log, ReleaseRoot = releases, Central = nowhere,
            IsAllowedRoot = r => r.StartsWith(releases.AbsoluteUri, StringComparison.Ordinal),
            Settings = new SettingsStore(paths, platform), Installs = installs, Catalog = catalog,
            Icons = new GameIcons(http, paths, catalog.Policy, log),
            Launcher = new GameLauncher(paths, installs, platform, log),
            Auth = new CentralAuth(http, nowhere, platform, new DpapiSecretStore(paths.Secrets), () => DateTimeOffset.UtcNow, paths, log),
            Background = new BackgroundRuns(paths, platform, log),
            Shortcuts = LauncherShortcuts.ForCurrentUser(), Registry = new RegistryWriter(),
            Steam = new SteamLibrary(null, log),
        };
    }
}
