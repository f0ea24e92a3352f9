using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

/// <summary>The stand-in with the sample releases published at 1.0.0.</summary>
public sealed class SampleReleases : CentralServer
{
    /// <summary>
    /// xUnit builds this fixture once per test class, so the 1.0.0 releases are published before
    /// any test in it runs.
    /// </summary>
    public SampleReleases() => Publish("--version", "1.0.0");
}

/// <summary>The launcher's jobs through MainViewModel, as App joins it, against the stand-in.</summary>
public sealed class LauncherJobTests(SampleReleases server) : IClassFixture<SampleReleases>, IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("hl-jobs-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task LibraryShowsTheCataloguesCardsWithTheNewsUntilSeen()
    {
        var vm = AppTestApp.Main(AppTestApp.Compose(root, server.Address));
        await vm.LoadAsync();
        Assert.Equal(["cogito", "evolia", "steamy"], vm.Cards.Select(card => card.GameId));
        Assert.Equal("", vm.StatusLine);
        Assert.Contains(vm.NewsItems, n => n.Id == "update-1");
        Assert.True(vm.UnseenCount > 0);
        vm.MarkSeen();
        Assert.Equal(0, vm.UnseenCount);
    }
}
