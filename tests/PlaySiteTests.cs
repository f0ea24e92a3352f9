/*
 * Checks how GameLauncher starts a site-installed game, why it refuses to, how it records a
 * healthy build, and how Steam games are handed to a steam link. Each test gets a fresh temp root
 * with a Games/cogito folder holding a small script that writes its arguments and working folder
 * to ran.txt when it runs. The fake platform records opened links instead of opening them and
 * reports a running game only when told to. It still starts processes for real, so the script
 * actually runs. Install writes the install record the launcher reads, with a file size that can
 * be made wrong on purpose.
 */
using HLauncher.Core;
using HLauncher.Core.Steam;
using HLauncher.Core.Windows;
using HLauncher.Manifest;
using Xunit;

namespace HLauncher.Tests;

public sealed class PlaySiteTests : IDisposable
{
    /// <summary>The desktop platform, with running games and opened links under the test's hand.</summary>
    sealed class Platform : IPlatform
    {
        /// <summary>
        /// Process starts go to the real Windows platform, so the script in the game folder truly
        /// executes.
        /// </summary>
        readonly WindowsPlatform real = new();
        public bool Running;
        public List<string> Opened { get; } = [];
        public void OpenUri(string uri) => Opened.Add(uri);
        public bool UserBusy() => false;
        /// <summary>
        /// The folder is ignored: setting Running makes every game look started.
        /// </summary>
        public bool IsProcessRunningFrom(string directory) => Running;
        public void StartProcess(string path, IReadOnlyList<string> args, string? workingDirectory = null)
            => real.StartProcess(path, args, workingDirectory);
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hl-play-" + Guid.NewGuid().ToString("N"));
    readonly string dir;
    readonly LauncherPaths paths;
    readonly Platform platform = new();
    readonly InstallStore installs;
    readonly GameLauncher launcher;
    static readonly CatalogGame Game = new() { Id = "cogito" };
    static readonly string Exe = OperatingSystem.IsWindows() ? "game.cmd" : "game.sh";

    public PlaySiteTests()
    {
        paths = new LauncherPaths(root);
        dir = Path.Combine(root, "Games", "cogito");
        Directory.CreateDirectory(dir);
        installs = new InstallStore(paths, platform);
        launcher = new GameLauncher(paths, installs, platform, new NullLauncherLog());
        // The game writes its arguments and its working folder next to itself.
        var script = OperatingSystem.IsWindows()
            ? "@echo %* %CD%> \"%~dp0ran.txt\"\r\n"
            : "#!/bin/sh\necho \"$@\" \"$(pwd)\" > \"$(dirname \"$0\")/ran.tmp\" && mv \"$(dirname \"$0\")/ran.tmp\" \"$(dirname \"$0\")/ran.txt\"\n";
        // On Unix the script writes ran.tmp and then renames it, so the polling in the first test
        // never reads a half-written ran.txt.
        File.WriteAllText(Path.Combine(dir, Exe), script);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(dir, Exe), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The size defaults to the script's real length, so the record matches the disk; passing size
    /// 1 makes them disagree, which the launcher reports as NeedsRepair.
    /// </summary>
    void Install(string executable, long? size = null) => installs.Save(new InstalledGame
    {
        Game = "cogito", InstallDir = dir, Version = "1.0.0", Build = 1, Channel = "stable", Executable = executable,
        Files = [new InstalledFile { Path = Exe, Size = size ?? new FileInfo(Path.Combine(dir, Exe)).Length }],
    });

    [Fact]
    public void StartsTheExecutableFromItsFolderWithTheArguments()
    {
        Install(Exe);
        Assert.Equal(Path.Combine(dir, Exe), GameLauncher.Executable(installs.Get("cogito")!));
        Assert.Equal(LaunchResult.Started, launcher.PlaySite(Game, ["--hl-pipe", "p1"]));
        var ran = Path.Combine(dir, "ran.txt");
        // The process runs on its own, so this polls up to 100 times at 50 ms, about five seconds,
        // for ran.txt to appear.
        for (var i = 0; i < 100 && !File.Exists(ran); i++) Thread.Sleep(50);
        // The arguments come first, then the working folder, which must be the install folder
        // itself.
        Assert.Equal("--hl-pipe p1 " + dir, File.ReadAllText(ran).Trim());
    }

    [Fact]
    public void AnswersWhyTheGameCannotStart()
    {
        Assert.Equal(LaunchResult.NotInstalled, launcher.PlaySite(Game, null));
        Install(Exe, size: 1);
        Assert.Equal(LaunchResult.NeedsRepair, launcher.PlaySite(Game, null));
        Install("");
        Assert.Null(GameLauncher.Executable(installs.Get("cogito")!));
        Assert.Equal(LaunchResult.NoExecutable, launcher.PlaySite(Game, null));
        Install("missing.sh");
        Assert.Equal(LaunchResult.NoExecutable, launcher.PlaySite(Game, null));
        // With Running set, AlreadyRunning is expected even though the executable is still
        // missing, and a swap file then takes precedence over both.
        platform.Running = true;
        Assert.Equal(LaunchResult.AlreadyRunning, launcher.PlaySite(Game, null));
        File.WriteAllText(installs.SwapFile("cogito"), "{}");
        Assert.Equal(LaunchResult.SwapPending, launcher.PlaySite(Game, null));
        // None of the refused calls may have started the script.
        Assert.False(File.Exists(Path.Combine(dir, "ran.txt")));
    }

    [Fact]
    public void HealthyRecordNamesTheBuild()
    {
        launcher.ConfirmHealthy("cogito");
        // With no install record, ConfirmHealthy writes nothing, not even the healthy folder.
        Assert.False(Directory.Exists(Path.Combine(root, "healthy")));
        Install(Exe);
        launcher.ConfirmHealthy("cogito");
        Assert.Contains("\"build\": 1", File.ReadAllText(Path.Combine(root, "healthy", "cogito.json")));
    }

    [Fact]
    public void SteamGamesOpenThroughSteamUnlessUpdating()
    {
        // An updating Steam install is refused as SteamBusy before any link is opened.
        Assert.Equal(LaunchResult.SteamBusy, launcher.PlaySteam(new SteamInstall { AppId = 480, Updating = true }));
        Assert.Empty(platform.Opened);
        Assert.Equal(LaunchResult.Started, launcher.PlaySteam(new SteamInstall { AppId = 480 }));
        Assert.Equal(["steam://run/480"], platform.Opened);
    }
}
