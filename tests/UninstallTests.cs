/*
 * Builds a complete launcher install with one game, registry entries and shortcuts, then runs
 * SetupRunner.Uninstall. It checks that the launcher's registry keys and shortcut files are gone,
 * while the Games folder, the installs record and the game's own install survive.
 */
using HLauncher.Core;
using HLauncher.Core.Windows;
using HLauncher.Manifest;
using Xunit;

namespace HLauncher.Tests;

public sealed class UninstallTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hl-uninstall-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void UninstallRemovesTheLauncherAndKeepsTheGames()
    {
        var paths = new LauncherPaths(root);
        var platform = new WindowsPlatform();
        Directory.CreateDirectory(Path.Combine(paths.AppDir("1.0.0.0"), "lib"));
        File.WriteAllText(paths.RootExe, "host");
        new VersionRecord("1.0.0.0").Save(paths);
        var game = Directory.CreateDirectory(Path.Combine(paths.Games, "cogito")).FullName;
        new InstallStore(paths, platform).Save(new InstalledGame { Game = "cogito", InstallDir = game });
        // Shares the in-memory registry from the setup tests, so every key written here can be
        // checked as removed.
        var reg = new SetupTests.MemoryRegistry();
        var writer = new RegistryWriter(reg);
        writer.RegisterUninstall(root, "1.0.0.0", 0);
        writer.RegisterProtocol(paths.RootExe);
        writer.RegisterGame("cogito", "Cogito", game, "3", 0, null, paths.RootExe);
        var links = Path.Combine(root, "links");
        var shortcuts = new LauncherShortcuts(links);
        shortcuts.ForLauncher(paths.RootExe);
        shortcuts.ForGame(new CatalogGame { Id = "cogito" }, paths.RootExe, null);

        SetupRunner.Uninstall(paths, platform, writer, shortcuts);

        Assert.Empty(reg.Keys);
        Assert.Empty(Directory.GetFiles(links));
        // Only Games, installs and the now empty links folder are left at the root.
        Assert.Equal(["Games", "installs", "links"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
        Assert.True(Directory.Exists(game) && new InstallStore(paths, platform).Get("cogito") is not null);
    }
}
