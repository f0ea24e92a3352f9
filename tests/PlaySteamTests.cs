/*
 * Checks SteamLibrary, which finds an app's install by reading Steam's appmanifest files in the
 * main steamapps folder and in every library listed in libraryfolders.vdf. Each test gets a temp
 * root with a main steam folder and a second library called other. Manifest writes a minimal
 * appmanifest whose StateFlags decide whether the app counts as installed and as updating.
 * FindRoot is checked separately through a lookup callback that stands in for the registry.
 */
using HLauncher.Core;
using HLauncher.Core.Steam;
using Xunit;

namespace HLauncher.Tests;

public sealed class PlaySteamTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hl-steam-" + Guid.NewGuid().ToString("N"));
    readonly string other;

    public PlaySteamTests()
    {
        other = Path.Combine(root, "other");
        Directory.CreateDirectory(Path.Combine(root, "steam", "steamapps"));
        Directory.CreateDirectory(Path.Combine(other, "steamapps"));
    }

    public void Dispose() => Directory.Delete(root, true);

    string Steam => Path.Combine(root, "steam");

    /// <summary>
    /// The leading // line checks that the parser skips comment lines; installdir becomes the last
    /// part of InstallDir.
    /// </summary>
    static void Manifest(string library, uint appId, string flags) => File.WriteAllText(
        Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"),
        $"// test\n\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"Game {appId}\"\n}}\n");

    /// <summary>
    /// Only a StateFlags of 0 hides the app; every other value here is found, and only 4 is found
    /// without updating.
    /// </summary>
    [Theory]
    [InlineData("4", true, false)]
    [InlineData("6", true, true)]
    [InlineData("1026", true, true)]
    [InlineData("260", true, true)]
    [InlineData("0", false, false)]
    public void StateFlagsTellInstalledAndUpdating(string flags, bool found, bool updating)
    {
        Manifest(Steam, 480, flags);
        var install = new SteamLibrary(Steam, new NullLauncherLog()).Find(480);
        Assert.Equal(found, install is not null);
        if (install is null) return;
        Assert.Equal(updating, install.Updating);
        // InstallDir is built as the library folder, then steamapps/common, then installdir.
        Assert.Equal(Path.Combine(Steam, "steamapps", "common", "Game 480"), install.InstallDir);
    }

    [Fact]
    public void AbsentGameOrSteamGivesNull()
    {
        Assert.Null(new SteamLibrary(Steam, new NullLauncherLog()).Find(480));
        // A null Steam root is accepted and simply finds nothing.
        Assert.Null(new SteamLibrary(null, new NullLauncherLog()).Find(480));
    }

    [Fact]
    public void EveryLibraryFolderIsSearchedInBothForms()
    {
        var old = Path.Combine(root, "old");
        Directory.CreateDirectory(Path.Combine(old, "steamapps"));
        // One library is listed as an object with a path key and one as a bare string, so both
        // forms must be read; backslashes are doubled because the format escapes them, which
        // matters for Windows paths.
        File.WriteAllText(Path.Combine(Steam, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                "contentstatsid" "1"
                "1" { "path" "{{other.Replace("\\", "\\\\")}}" "apps" { "10" "0" } }
                "2" "{{old.Replace("\\", "\\\\")}}"
            }
            """);
        Manifest(other, 10, "4");
        Manifest(old, 20, "4");
        var steam = new SteamLibrary(Steam, new NullLauncherLog());
        Assert.StartsWith(other, steam.Find(10)!.InstallDir);
        Assert.StartsWith(old, steam.Find(20)!.InstallDir);
        // An app with no manifest in any library gives null.
        Assert.Null(steam.Find(30));
    }

    [Fact]
    public void BrokenFilesGiveNothing()
    {
        // Both files are cut short; the test expects a null result, not an exception.
        File.WriteAllText(Path.Combine(Steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"1\" ");
        File.WriteAllText(Path.Combine(Steam, "steamapps", "appmanifest_480.acf"), "\"AppState\" { \"StateFlags\" \"4\" ");
        Assert.Null(new SteamLibrary(Steam, new NullLauncherLog()).Find(480));
    }

    [Fact]
    public void RootComesFromTheRegistryWhenTheFolderExists()
    {
        string? asked = null;
        // FindRoot asks the lookup for a registry value by name and returns it only when that
        // folder exists; a missing folder or no value gives null.
        Assert.Equal(Steam, SteamLibrary.FindRoot(name => { asked = name; return Steam; }));
        Assert.Equal(@"HKCU\Software\Valve\Steam\SteamPath", asked);
        Assert.Null(SteamLibrary.FindRoot(_ => Path.Combine(root, "gone")));
        Assert.Null(SteamLibrary.FindRoot(_ => null));
    }
}
