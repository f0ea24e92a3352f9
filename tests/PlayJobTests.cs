using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

/// <summary>Playing and the launcher's own update through MainViewModel, as App joins it, against the stand-in.</summary>
public sealed class PlayJobTests(SampleReleases server) : IClassFixture<SampleReleases>, IDisposable
{
    /// <summary>Starts nothing: each start is recorded (path, arguments, working folder); no game runs.</summary>
    sealed class Recorder : IPlatform
    {
        public List<(string Path, string Args, string? Dir)> Started { get; } = [];
        public void OpenUri(string uri) { }
        public bool UserBusy() => false;
        public bool IsProcessRunningFrom(string directory) => false;
        public void StartProcess(string path, IReadOnlyList<string> args, string? workingDirectory = null)
            => Started.Add((path, string.Join(" ", args), workingDirectory));
    }

    readonly string root = Directory.CreateTempSubdirectory("hl-play-jobs-").FullName;
    readonly Recorder platform = new();
    Composition c = null!;

    public void Dispose() => Directory.Delete(root, true);

    Loc L => Loc.Load(c.Settings.Load().Language);

    async Task<MainViewModel> Loaded()
    {
        c = AppTestApp.Compose(root, server.Address, platform);
        var vm = AppTestApp.Main(c);
        await vm.LoadAsync();
        return vm;
    }

    /// <summary>cogito installed through its card, as a user would; answers where it went.</summary>
    async Task<string> Install(MainViewModel vm)
    {
        await AppTestApp.Press(vm, "cogito", "btn.install");
        return c.Installs.Get("cogito")!.InstallDir;
    }

    [Fact]
    public async Task PlayFromTheCardStartsTheGameFromItsFolder()
    {
        var vm = await Loaded();
        var dir = await Install(vm);
        await AppTestApp.Press(vm, "cogito", "btn.play");
        Assert.Equal((Path.Combine(dir, "cogito"), "", dir), Assert.Single(platform.Started));
        Assert.Equal("", vm.StatusLine);
    }

    [Fact]
    public async Task PlayLinkStartsTheInstalledGame()
    {
        var vm = await Loaded();
        var dir = await Install(vm);
        var cmd = LauncherUri.FromArgs(["--uri", "hlauncher://play/cogito"], vm.CatalogIds);
        await vm.RunCommandAsync(cmd!);
        Assert.Equal(Path.Combine(dir, "cogito"), Assert.Single(platform.Started).Path);
    }

    [Fact]
    public async Task ANewerLauncherOnTheChannelIsOfferedForRestart()
    {
        var build = Directory.CreateDirectory(Path.Combine(root, "build")).FullName;
        File.WriteAllText(Health.Exe(build), "launcher");
        // The games stay at 1.0.0; the version beats the test host's, which the updater takes for the running one.
        server.Publish("--version", "1.0.0", "--launcher", build, "--launcher-version", "99.0.0");
        var vm = await Loaded();
        // Setup's root launcher, which starts the prepared version.
        File.WriteAllText(c.Paths.RootExe, "");
        // The first check as App.Start runs it once the library has loaded.
        vm.BeginUpdateCheck();
        var ready = await c.SelfUpdater().PrepareAsync(SelfUpdater.ChannelRoot(c.ReleaseRoot, "stable"), default);
        if (ready is not null) vm.RestartReady = ready;
        _ = vm.EndUpdateCheckAsync();
        Assert.Equal(L["update.selfFound"], vm.CheckText);
        Assert.Equal(L.Format("update.ready", "V99.0.0"), vm.RestartText);
        Assert.True(File.Exists(Health.Exe(c.Paths.AppDir("99.0.0"))));
    }
}
