/*
 * Checks that SettingsStore saves settings to the launcher's settings file, loads them back
 * unchanged and raises Changed, and that a file it cannot parse loads as default settings.
 */
using HLauncher.Core;
using Xunit;
using HLauncher.Core.Windows;

namespace HLauncher.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hl-settings-" + Guid.NewGuid().ToString("N"));
    readonly LauncherPaths paths;
    readonly SettingsStore store;

    public SettingsStoreTests()
    {
        paths = new LauncherPaths(root);
        store = new SettingsStore(paths, new WindowsPlatform());
    }

    public void Dispose()
    {
        // The store may never have created the root, so it is deleted only if present.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void SavedSettingsComeBackAndRaiseChanged()
    {
        var raised = 0;
        store.Changed += (_, _) => raised++;
        var saved = new LauncherSettings
        {
            Language = "de", KeepInTray = false, LibraryRoot = "/games", BytesPerSecond = 1048576, LastPlayed = "cogito",
            SeenNews = ["a", "b"],
        };
        store.Save(saved);
        var loaded = store.Load();
        // Changed is raised once for the save, not for the load.
        Assert.Equal(1, raised);
        // Records compare a list by reference, so SeenNews is set aside here and its items are
        // compared on the next line.
        Assert.Equal(saved with { SeenNews = null }, loaded with { SeenNews = null });
        Assert.Equal(["a", "b"], loaded.SeenNews!);
    }

    [Fact]
    public void BrokenFileGivesDefaults()
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(paths.Settings, "{ \"language\": \"en\", ");
        Assert.Equal(new LauncherSettings(), store.Load());
    }
}
