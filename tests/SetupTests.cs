/*
 * Checks setup-time work: RegistryWriter's uninstall, link-scheme and per-game entries, and
 * SetupRunner.Install unpacking a zip into a versioned app folder and rebinding the root launcher
 * to it. It also checks which hlauncher links SetupRunner forwards and how LegacyInstall moves an
 * old loose install aside. MemoryRegistry stands in for the registry as a dictionary of key paths
 * to value maps, and the uninstall tests reuse it. Package builds the zip in memory.
 */
using System.IO.Compression;
using System.Text;
using HLauncher.Core;
using HLauncher.Core.Windows;
using Xunit;

namespace HLauncher.Tests;

public sealed class SetupTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hl-setup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    internal sealed class MemoryRegistry : IRegistry
    {
        public readonly Dictionary<string, Dictionary<string, object>> Keys = [];

        /// <summary>
        /// Values merge into the key, which is created on first write.
        /// </summary>
        public void Write(string key, IReadOnlyDictionary<string, object> values)
        {
            var k = Keys.TryGetValue(key, out var found) ? found : Keys[key] = [];
            foreach (var (name, value) in values) k[name] = value;
        }

        /// <summary>
        /// Matching the key itself or the key plus a backslash removes subkeys but spares siblings
        /// such as HLauncher.cogito when HLauncher is deleted; ToList copies the matches before
        /// anything is removed.
        /// </summary>
        public void DeleteTree(string key) => Keys.Keys.Where(k => k == key || k.StartsWith(key + @"\")).ToList().ForEach(k => Keys.Remove(k));
    }

    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    [Fact]
    public void RegistryHoldsTheEntriesAndTheLinkScheme()
    {
        var reg = new MemoryRegistry();
        var writer = new RegistryWriter(reg);
        // Sizes are given in bytes and stored in kilobytes: 5 * 1024 * 1024 bytes becomes 5120,
        // and 2048 becomes 2.
        writer.RegisterUninstall(root, "1.2.0.0", 5 * 1024 * 1024);
        writer.RegisterProtocol(@"C:\HL\HLauncher.exe");
        writer.RegisterGame("cogito", "Cogito", @"D:\Games\cogito", "3", 2048, null, @"C:\HL\HLauncher.exe");

        var launcher = reg.Keys[Uninstall + "HLauncher"];
        Assert.Equal(("LormeRex", "1.2.0.0", root, 5120), ((string)launcher["DisplayName"], (string)launcher["DisplayVersion"], (string)launcher["InstallLocation"], (int)launcher["EstimatedSize"]));
        Assert.Equal("", reg.Keys[@"Software\Classes\hlauncher"]["URL Protocol"]);
        // The link command quotes both the executable and the %1 placeholder.
        Assert.Equal("\"C:\\HL\\HLauncher.exe\" --uri \"%1\"", reg.Keys[@"Software\Classes\hlauncher\shell\open\command"][""]);
        var game = reg.Keys[Uninstall + "HLauncher.cogito"];
        // A game's uninstall entry opens the game in the launcher through its link rather than
        // removing files.
        Assert.Equal(("Cogito", @"D:\Games\cogito", 2, "\"C:\\HL\\HLauncher.exe\" --uri hlauncher://open/cogito"),
            ((string)game["DisplayName"], (string)game["InstallLocation"], (int)game["EstimatedSize"], (string)game["UninstallString"]));

        writer.UnregisterGame("cogito");
        Assert.False(reg.Keys.ContainsKey(Uninstall + "HLauncher.cogito"));
    }

    static MemoryStream Package(params (string Name, byte[] Data)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen lets disposing the archive finish writing the zip while the stream stays
        // usable; the position is then rewound for reading.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in entries)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        stream.Position = 0;
        return stream;
    }

    // An apphost's bound name sits in a zero-filled slot.
    static readonly byte[] Host = [.. "ELF"u8, .. "LormeRex.App.dll"u8, .. new byte[1024]];
    static readonly string HostName = OperatingSystem.IsWindows() ? "LormeRex.App.exe" : "LormeRex.App";

    [Fact]
    public void InstallUnpacksTheVersionAndBindsTheRootLauncherToIt()
    {
        var paths = new LauncherPaths(root);
        var exe = SetupRunner.Install(Package((HostName, Host), ("lib/a.dll", [1, 2])), root, "1.0.0.0", 1);

        Assert.Equal(paths.RootExe, exe);
        Assert.Equal([1, 2], File.ReadAllBytes(Path.Combine(paths.AppDir("1.0.0.0"), "lib", "a.dll")));
        Assert.Contains(Path.Combine("app-1.0.0.0", "LormeRex.App.dll") + "\0", Encoding.UTF8.GetString(File.ReadAllBytes(exe)));
        Assert.Equal(new VersionRecord("1.0.0.0"), VersionRecord.Load(paths));
    }

    [Fact]
    public void InstallRefusesEntriesOutsideTheFolderAndUnboundHosts()
    {
        // An entry climbing out with ../ throws IOException and writes nothing outside the root.
        Assert.Throws<IOException>(() => SetupRunner.Install(Package(("../evil.txt", [1])), root, "1.0.0.0", 1));
        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        // A host that is only the three header bytes has no name slot to rebind, so it is refused.
        Assert.Throws<InvalidDataException>(() => SetupRunner.Install(Package((HostName, "ELF"u8.ToArray())), root, "1.0.0.0", 1));
    }

    /// <summary>
    /// The scheme matches case-insensitively; spaces, quotes and line breaks in a link stop it from
    /// being forwarded.
    /// </summary>
    [Theory]
    [InlineData("hlauncher://play/cogito", true)]
    [InlineData("HLAUNCHER://open/evolia/", true)]
    [InlineData("hlauncher://play/cog ito", false)]
    [InlineData("hlauncher://play/cogito\" --x", false)]
    [InlineData("hlauncher://play/cogito\n", false)]
    public void OnlyLauncherLinksAreForwarded(string uri, bool forwarded) => Assert.Equal(forwarded, SetupRunner.IsForwardableUri(uri));

    [Fact]
    public void LongLinksAreNotForwarded() => Assert.False(SetupRunner.IsForwardableUri("hlauncher://play/" + new string('a', 200)));

    [Fact]
    public void AnOlderInstallIsMovedAsideAndTheUserDataStays()
    {
        var paths = new LauncherPaths(root);
        Directory.CreateDirectory(paths.AppDir("1.0.0.0"));
        Directory.CreateDirectory(Path.Combine(root, "runtimes"));
        File.WriteAllText(Path.Combine(root, "Old.dll"), "old");
        File.WriteAllText(paths.Settings, "{}");
        new VersionRecord("1.0.0.0").Save(paths);

        LegacyInstall.MoveForSetup(new WindowsPlatform(), root, new NullLauncherLog(), new ExplorerWindows(new NullLauncherLog()));

        // The loose files and folders of the old install go into a single legacy-* folder.
        var aside = Assert.Single(Directory.GetDirectories(root, "legacy-*"));
        Assert.True(File.Exists(Path.Combine(aside, "Old.dll")) && Directory.Exists(Path.Combine(aside, "runtimes")));
        Assert.True(File.Exists(paths.Settings) && Directory.Exists(paths.AppDir("1.0.0.0")));
        Assert.Equal(new VersionRecord("1.0.0.0"), VersionRecord.Load(paths));
        // The settings, app folder and version record stay; apart from the aside folder, nothing
        // else remains at the root.
        Assert.Equal(4, Directory.GetFileSystemEntries(root).Length);
    }
}
