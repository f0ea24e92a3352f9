/*
 * Checks which folders LibraryRoots.Problem accepts as a game library, where null means accepted,
 * using the Windows platform and launcher paths rooted in the temp folder.
 */
using HLauncher.Core;
using Xunit;
using HLauncher.Core.Windows;

namespace HLauncher.Tests;

public sealed class LibraryRootsTests
{
    static readonly string Temp = Path.GetFullPath(Path.GetTempPath());
    static readonly LauncherPaths Paths = new(Path.Combine(Temp, "hl-root"));

    static string? Problem(string folder) => LibraryRoots.Problem(folder, new WindowsPlatform(), Paths);

    [Fact]
    public void UsualFoldersAndTheGamesFolderAreAccepted()
    {
        Assert.Null(Problem(Path.Combine(Temp, "MyGames")));
        Assert.Null(Problem(Paths.Games));
        Assert.Null(Problem(Path.Combine(Paths.Games, "more")));
    }

    [Fact]
    public void RelativePathsRootsAndTheLauncherFolderAreRefused()
    {
        // Relative paths, a drive root, the launcher's root and an app version folder inside it
        // are refused, although the launcher's own games folder is accepted.
        Assert.NotNull(Problem("games"));
        Assert.NotNull(Problem(Path.GetPathRoot(Temp)!));
        Assert.NotNull(Problem(Paths.Root));
        Assert.NotNull(Problem(Paths.AppDir("1.0.0")));
    }

    [Fact]
    public void SystemFoldersAreRefused()
    {
        var system = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : "/usr";
        Assert.NotNull(Problem(system));
        Assert.NotNull(Problem(Path.Combine(system, "games")));
    }
}
