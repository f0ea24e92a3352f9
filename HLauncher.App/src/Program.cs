/*
 * Starts the launcher. Main handles, in turn, an uninstall request, a hand-off to another launcher
 * version and a second instance; each makes Main return early. Otherwise it builds the shared
 * services once through Composition.Create, which shares one HttpClient, one InstallStore and the
 * catalog's trust and policy among them. It then passes them and the parsed arguments to App
 * through static fields before Avalonia starts. Composition also hands out a fresh Installer,
 * UpdatePlanner or SelfUpdater on each call.
 */
using Avalonia;
using System;
using System.IO;
using HLauncher.Core;
using HLauncher.Core.Auth;
using HLauncher.Core.Steam;
using HLauncher.Core.Windows;
using HLauncher.Patch;
using static HLauncher.Core.ReleaseRoots;

namespace HLauncher.App;

public sealed class Composition
{
    public required LauncherPaths Paths { get; init; }
    public required IPlatform Platform { get; init; }
    public required HttpClient Http { get; init; }
    public required SettingsStore Settings { get; init; }
    public required InstallStore Installs { get; init; }
    public required CatalogClient Catalog { get; init; }
    public required GameLauncher Launcher { get; init; }
    public required CentralAuth Auth { get; init; }
    public Uri Central { get; init; } = CentralUrls.Production;
    public required SteamLibrary Steam { get; init; }
    public required LauncherShortcuts Shortcuts { get; init; }
    public required RegistryWriter Registry { get; init; }
    public required GameIcons Icons { get; init; }
    public required BackgroundRuns Background { get; init; }
    public required ILauncherLog Log { get; init; }
    public required Uri ReleaseRoot { get; init; }
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
    public Func<string, bool> IsAllowedRoot { get; init; } = IsAllowed;

    /// <summary>
    /// Optional arguments fall back to production addresses, a new launcher HttpClient and
    /// IsAllowed; supplied ones are used as given, which is how the environment overrides in Main
    /// take effect.
    /// </summary>
    public static Composition Create(IPlatform platform, ISecretStore secrets, Func<string, string?> readRegistry, ILauncherLog log, LauncherShortcuts shortcuts, RegistryWriter registry, Uri? releaseRoot = null, Uri? central = null, HttpClient? http = null, Func<string, bool>? isAllowedRoot = null, TrustStore? initialTrust = null)
    {
        var paths = LauncherPaths.ForApp(AppContext.BaseDirectory, platform);
        var client = http ?? LauncherHttp.Create();
        // The user agent is added to whichever client is used, including one passed in.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("HLauncher/" + Version);
        var installs = new InstallStore(paths, platform);
        var root = releaseRoot ?? CatalogUrls.Production;
        // The catalog and auth get the real UTC clock directly, so replacing Clock affects only
        // planners and self-updaters.
        var catalog = new CatalogClient(client, paths, root, () => DateTimeOffset.UtcNow, initialTrust, log: log);
        return new Composition
        {
            Paths = paths, Platform = platform, Http = client, Log = log, ReleaseRoot = root,
            Settings = new SettingsStore(paths, platform), Installs = installs, Catalog = catalog,
            Icons = new GameIcons(client, paths, catalog.Policy, log),
            Launcher = new GameLauncher(paths, installs, platform, log),
            Auth = new CentralAuth(client, central ?? CentralUrls.Production, platform, secrets, () => DateTimeOffset.UtcNow, paths, log),
            Central = central ?? CentralUrls.Production, Background = new BackgroundRuns(paths, platform, log),
            Shortcuts = shortcuts, Registry = registry,
            Steam = new SteamLibrary(SteamLibrary.FindRoot(readRegistry), log),
            IsAllowedRoot = isAllowedRoot ?? IsAllowed
        };
    }

    public static string Version => typeof(Composition).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Each call reads the saved bytes-per-second limit at that moment, so a changed setting
    /// applies to the next install; four streams, 8 MiB blocks and two retries are fixed.
    /// </summary>
    public Installer Installer() => new(Http, Paths, Installs, Platform,
        new PatchOptions(streams: 4, blockSize: 8 * 1024 * 1024, maxBytesPerSecond: Settings.Load().BytesPerSecond, retries: 2), Log);

    /// <summary>
    /// Planner and self-updater share the catalog's trust store and the replaceable Clock.
    /// </summary>
    public UpdatePlanner Planner() => new(Http, Catalog.Trust, Clock);
    public SelfUpdater SelfUpdater() => new(Http, Paths, Catalog.Trust, Clock, Log, IsAllowedRoot);
}

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The uninstall entry's command is carried out by whichever launcher receives it, before any hand-off.
        if (args is ["--uninstall"])
        {
            // Uninstall uses the current user's paths, not the app-folder paths built below, and
            // no UI starts.
            SetupRunner.Uninstall(LauncherPaths.ForCurrentUser(), new WindowsPlatform(), new RegistryWriter(), LauncherShortcuts.ForCurrentUser());
            return;
        }
        // Run as the root launcher, the version that is due (a self-update's trial, or the last healthy one) starts instead.
        if (Health.HandOff(args)) return;
        // A second launch hands its arguments to the first and leaves.
        using var instance = SingleInstance.TryClaim(args);
        // The using declaration holds the claim for the rest of Main, which spans the whole UI
        // run.
        if (instance is null) return;
        var platform = new WindowsPlatform();
        // Addresses of stand-ins come from the environment; unset means production.
        var releaseRoot = Address("HLAUNCHER_RELEASE_ROOT");
        // These paths only serve the log choice; Create computes its own from the same inputs.
        var paths = LauncherPaths.ForApp(AppContext.BaseDirectory, platform);
        // With a release-root override, a root is accepted when it starts with the override's
        // absolute URI or passes IsAllowed; without an override, IsAllowed alone decides.
        App._composition = Composition.Create(platform, new DpapiSecretStore(paths.Secrets), CurrentUserRegistry.Read, Log(paths, platform),
            LauncherShortcuts.ForCurrentUser(), new RegistryWriter(), releaseRoot, Address("HLAUNCHER_CENTRAL"),
            isAllowedRoot: releaseRoot is null ? null : root => root.StartsWith(releaseRoot.AbsoluteUri, StringComparison.Ordinal) || IsAllowed(root));
        App._instance = instance;
        // The self-update restart passes "--health <nonce>" after the arguments it was started with (a link's).
        var health = Array.IndexOf(args, "--health");
        // For args ["-x", "--health", "abc"], the nonce is "abc" and App._args is ["-x"]. A
        // trailing "--health" gives a null nonce but is still trimmed off.
        App._healthNonce = health >= 0 && health + 1 < args.Length ? args[health + 1] : null;
        App._args = health >= 0 ? args[..health] : args;
        // Avalonia receives the untrimmed args, while App reads the trimmed copy.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>
    /// An empty variable counts as unset. Any other value must be an absolute URI, or new Uri
    /// throws and start-up fails.
    /// </summary>
    static Uri? Address(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? new Uri(value) : null;

    /// <summary>The file log while Settings' Logging is on, read once at start.</summary>
    static ILauncherLog Log(LauncherPaths paths, IPlatform platform) =>
        new SettingsStore(paths, platform).Load().Logging
            ? new AppLog(Path.Combine(paths.Logs, "launcher.log"))
            : new NullLauncherLog();
}
