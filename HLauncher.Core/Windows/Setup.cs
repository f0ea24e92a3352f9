using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace HLauncher.Core.Windows;

public static class LegacyInstall
{
    /// <summary>
    /// Moves an older install aside before the new files are unpacked: everything at the root but the app-* version
    /// folders, the root launcher, the launcher's and the user's data (version record, games' health records too) and
    /// earlier legacy-* folders goes into a new dated folder "legacy-yyyyMMdd-HHmmss" there, after closing the Explorer
    /// windows open inside the root.
    /// </summary>
    public static void MoveForSetup(IPlatform platform, string root, ILauncherLog log, ExplorerWindows explorer)
    {
        if (!Directory.Exists(root)) return;
        var paths = new LauncherPaths(root);
        var kept = new[] { paths.RootExe, paths.Games, paths.Settings, paths.Installs, paths.Cache, paths.Trust, paths.Plans, paths.Logs, paths.Secrets, VersionRecord.FileOf(paths), "healthy" }
            .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var appPrefix = Path.GetFileName(paths.AppDir(""));
        var old = Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).OfType<string>()
            .Where(n => !kept.Contains(n) && !n.StartsWith(appPrefix, StringComparison.OrdinalIgnoreCase) && !n.StartsWith("legacy-", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (old.Count == 0) return;
        explorer.CloseUnder(root);
        var aside = Directory.CreateDirectory(Path.Combine(root, "legacy-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture))).FullName;
        foreach (var name in old)
        {
            var (from, to) = (Path.Combine(root, name), Path.Combine(aside, name));
            if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to);
        }
        log.Warn($"setup.legacy.moved {old.Count} {aside}");
    }
}

public static partial class SetupRunner
{
    const string App = "LormeRex.App";

    /// <summary>
    /// Unpacks the launcher package into the version's folder under <paramref name="root"/> (refusing entries that
    /// would land outside it), puts the root launcher in place and returns its path.
    /// </summary>
    public static string Install(Stream package, string root, string version, long build)
    {
        var paths = new LauncherPaths(root);
        var dir = paths.AppDir(version);
        // ExtractToDirectory throws IOException for an entry outside the folder.
        ZipFile.ExtractToDirectory(package, dir, overwriteFiles: true);
        PutRootLauncher(paths, dir);
        // The installed version is the one that starts, whatever self-updates came before.
        new VersionRecord(version).Save(paths);
        return paths.RootExe;
    }

    /// <summary>
    /// The uninstall entry's command: removes the launcher's entry, the link scheme, its shortcuts and each installed
    /// game's entry and shortcut, then its own files under the root (the app-* folders, the root launcher and the version
    /// record). Games' folders and the user's data stay.
    /// </summary>
    public static void Uninstall(LauncherPaths paths, IPlatform platform, RegistryWriter registry, LauncherShortcuts shortcuts)
    {
        registry.UnregisterLauncher();
        shortcuts.RemoveLauncher();
        // A game's shortcut is named after the cached catalogue's entry, else after its id.
        var games = InstallStore.Read<Catalog>(Path.Combine(paths.Cache, "catalog.json"))?.Games ?? [];
        foreach (var id in new InstallStore(paths, platform).All().Select(g => g.Game))
        {
            registry.UnregisterGame(id);
            shortcuts.RemoveGame(games.FirstOrDefault(g => g.Id == id) ?? new CatalogGame { Id = id }, paths.RootExe);
        }
        var own = Directory.GetDirectories(paths.Root, Path.GetFileName(paths.AppDir("*"))).Append(paths.RootExe).Append(VersionRecord.FileOf(paths));
        if (OperatingSystem.IsWindows())
        {
            // Windows keeps a running program's files: they are removed once this process has exited.
            var list = string.Join(",", own.Select(f => "'" + f.Replace("'", "''") + "'"));
            Process.Start(new ProcessStartInfo("powershell.exe", ["-NoProfile", "-Command",
                $"Wait-Process -Id {Environment.ProcessId}; Remove-Item -LiteralPath {list} -Recurse -Force"]) { CreateNoWindow = true, WorkingDirectory = paths.Root })?.Dispose();
            return;
        }
        foreach (var f in own)
            if (Directory.Exists(f)) Directory.Delete(f, true);
            else File.Delete(f);
    }

    // The root launcher is a copy of the version's apphost bound to "app-<version>/LormeRex.App.dll" instead of
    // "LormeRex.App.dll": the host resolves that path from its own folder, so the root starts that version.
    static void PutRootLauncher(LauncherPaths paths, string dir)
    {
        var host = File.ReadAllBytes(Path.Combine(dir, OperatingSystem.IsWindows() ? App + ".exe" : App));
        var bound = Encoding.UTF8.GetBytes(App + ".dll\0");
        var relative = Encoding.UTF8.GetBytes(Path.Combine(Path.GetFileName(dir), App + ".dll"));
        var at = host.AsSpan().IndexOf(bound);
        // The host keeps the name in a zero-filled slot of 1024 bytes; the longer name must fit into its zeros.
        if (at < 0 || relative.Length > 1000 || host.AsSpan(at + bound.Length, relative.Length).ContainsAnyExcept((byte)0))
            throw new InvalidDataException("the launcher executable is not bound to " + App + ".dll");
        relative.CopyTo(host, at);
        File.WriteAllBytes(paths.RootExe, host);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(paths.RootExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Whether "--uri &lt;value&gt;" may be passed on to the launcher: only a link of LauncherUri's form (its scheme,
    /// a verb it knows and a game id of letters, digits, '.', '_' or '-'), at most 200 characters.
    /// </summary>
    public static bool IsForwardableUri(string uri)
    {
        var game = uri.TrimEnd('/').Split('/')[^1];
        return uri.Length <= 200 && GameId().IsMatch(game) && LauncherUri.FromArgs(["--uri", uri], new HashSet<string> { game }) is not null;
    }

    [GeneratedRegex("^[A-Za-z0-9._-]+\\z")]
    private static partial Regex GameId();
}

/// <summary>The Setup program's texts, in the language of the user's settings.</summary>
public sealed class SetupText
{
    public static SetupText For(LauncherPaths paths, IPlatform platform)
        => new() { InstallFailed = Loc.Load(new SettingsStore(paths, platform).Load().Language)["setup.installFailed"] };

    public string InstallFailed { get; init; } = "";
}
