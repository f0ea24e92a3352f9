/*
 * Presses game card buttons on a MainViewModel composed as the app does, against a release server
 * shared by the class. It checks install records, files on disk, button labels and the status
 * line. Each test gets its own temp root; Installed loads the cards and installs cogito, the
 * starting point of most tests.
 */
using System.Net.Http.Json;
using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using HLauncher.Core.Auth;
using HLauncher.Manifest;
using Xunit;

namespace HLauncher.Tests;

/// <summary>A game card's jobs (install, update, repair, uninstall, adopt) through MainViewModel, as App joins it,
/// against the stand-in; the confirm answers yes and the folder picker gives <c>pick</c>.</summary>
public sealed class CardJobTests(SampleReleases server) : IClassFixture<SampleReleases>, IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("hl-cards-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// at names a subfolder of root, so one test can hold two independent apps.
    /// </summary>
    MainViewModel Main(out Composition c, string at = "a", Uri? central = null, string? pick = null)
    {
        c = AppTestApp.Compose(Path.Combine(root, at), central ?? server.Address);
        return AppTestApp.Main(c, confirm: _ => Task.FromResult(true), pickFolder: () => Task.FromResult(pick));
    }

    static IEnumerable<string> Labels(MainViewModel vm, string game)
        => vm.Cards.Single(x => x.GameId == game).Actions.Select(a => a.Label);

    async Task<(MainViewModel, Composition)> Installed(Uri? central = null)
    {
        var vm = Main(out var c, central: central);
        await vm.LoadAsync();
        await AppTestApp.Press(vm, "cogito", "btn.install");
        return (vm, c);
    }

    [Fact]
    public async Task InstallFromTheCardPutsTheGameOnDiskAndAMembersGameOnlyWithAMembership()
    {
        var (vm, c) = await Installed();
        Assert.True(File.Exists(GameLauncher.Executable(c.Installs.Get("cogito")!)));

        string name = "u" + Guid.NewGuid().ToString("N")[..10];
        Assert.Equal(RegisterOutcome.Ok, await c.Auth.RegisterAsync(name, name + "@x.org", "correct horse", default));
        await vm.LoadAsync();
        // A signed-in account without a membership is offered only buy and shop for evolia.
        Assert.Equal([vm.T["btn.buy"], vm.T["btn.shop"]], Labels(vm, "evolia"));

        using var http = new HttpClient();
        (await http.PostAsJsonAsync(new Uri(server.Address, "test/grant"), new { login = name, tier = "member" })).EnsureSuccessStatusCode();
        await vm.LoadAsync();
        await AppTestApp.Press(vm, "evolia", "btn.install");
        Assert.Equal("", vm.StatusLine);
        Assert.True(File.Exists(GameLauncher.Executable(c.Installs.Get("evolia")!)));
    }

    [Fact]
    public async Task UpdateFromTheCardInstallsTheNewerBuild()
    {
        // A private server, so publishing a newer release here cannot change what other tests on
        // the shared fixture see.
        using var own = new SampleReleases();
        var (vm, c) = await Installed(own.Address);
        // Publishing after the install makes 1.0.1 available, turning the card's action into
        // update.
        own.Publish();
        await vm.LoadAsync();
        await AppTestApp.Press(vm, "cogito", "btn.update");
        var site = c.Installs.Get("cogito")!;
        Assert.Equal("1.0.1", site.Version);
        Assert.True(IntegrityChecker.Fast(site).Clean);
    }

    [Fact]
    public async Task RepairFromTheCardRestoresADamagedFile()
    {
        var (vm, c) = await Installed();
        var site = c.Installs.Get("cogito")!;
        // Damages a file other than the executable; pressing play detects the mismatch and asks
        // for repair instead of launching.
        string file = Path.Combine(site.InstallDir, site.Files.First(f => f.Path != site.Executable).Path);
        byte[] good = File.ReadAllBytes(file);
        File.WriteAllText(file, "damaged");
        await AppTestApp.Press(vm, "cogito", "btn.play");
        Assert.Equal(vm.T["status.repairNeeded"], vm.StatusLine);
        await AppTestApp.Press(vm, "cogito", "btn.repair");
        Assert.Equal(good, File.ReadAllBytes(file));
        Assert.Equal("", vm.StatusLine);
    }

    [Fact]
    public async Task UninstallFromTheCardRemovesTheGameAndItsConfirmedPlayerData()
    {
        var (vm, c) = await Installed();
        string dir = c.Installs.Get("cogito")!.InstallDir;
        // A save file inside the install folder is player data; the confirm answers yes, so the
        // whole folder goes.
        Directory.CreateDirectory(Path.Combine(dir, "saves"));
        File.WriteAllText(Path.Combine(dir, "saves", "slot1"), "save");
        await AppTestApp.Press(vm, "cogito", "btn.uninstall");
        Assert.Null(c.Installs.Get("cogito"));
        Assert.False(Directory.Exists(dir));
        Assert.Contains(vm.T["btn.install"], Labels(vm, "cogito"));
    }

    [Fact]
    public async Task AdoptFromTheCardRecordsAnExistingCopy()
    {
        var (_, first) = await Installed();
        string copy = first.Installs.Get("cogito")!.InstallDir;
        // A second app under "b" is pointed at the first app's install folder through the picker.
        var vm = Main(out var c, "b", pick: copy);
        await vm.LoadAsync();
        await AppTestApp.Press(vm, "cogito", "btn.adopt");
        Assert.Equal(vm.T["adopt.done"], vm.StatusLine);
        var site = c.Installs.Get("cogito")!;
        Assert.Equal(copy, site.InstallDir);
        Assert.True(IntegrityChecker.Fast(site).Clean);
    }
}
