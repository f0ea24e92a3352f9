using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

/// <summary>The stand-in with the sample releases published at 1.0.0.</summary>
public sealed class SampleReleases : CentralServer
{
    public SampleReleases() => Publish("--version", "1.0.0");
}

/// <summary>The launcher's jobs through MainViewModel, as App joins it, against the stand-in.</summary>
public sealed class LauncherJobTests(SampleReleases server) : IClassFixture<SampleReleases>, IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("hl-jobs-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    MainViewModel Main(out Composition c)
    {
        c = AppTestApp.Compose(root, server.Address);
        var composition = c;
        return new MainViewModel(c, () => Loc.Load(composition.Settings.Load().Language));
    }

    [Fact]
    public async Task LibraryShowsTheCataloguesCardsWithTheNewsUntilSeen()
    {
        var vm = Main(out _);
        await vm.LoadAsync();
        Assert.Equal(["cogito", "evolia", "steamy"], vm.Cards.Select(card => card.GameId));
        Assert.Equal("", vm.StatusLine);
        Assert.Contains(vm.NewsItems, n => n.Id == "update-1");
        Assert.True(vm.UnseenCount > 0);
        vm.MarkSeen();
        Assert.Equal(0, vm.UnseenCount);
    }
}
