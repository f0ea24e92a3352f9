namespace HLauncher.Core.Windows;

/// <summary>A registry view the writer works on; key paths are relative to the current user's hive.</summary>
public interface IRegistry
{
    /// <summary>Creates the key when missing and sets the values: a string or an int (DWORD); "" names the key's default value.</summary>
    void Write(string key, IReadOnlyDictionary<string, object> values);

    /// <summary>Removes the key and everything below it; a missing key is no error.</summary>
    void DeleteTree(string key);
}

/// <summary>Writes the per-user uninstall entries (launcher and games) and the protocol handler.</summary>
public sealed class RegistryWriter
{
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Publisher = "VelveVik";
    // LauncherUri's scheme, "hlauncher".
    static readonly string Scheme = LauncherUri.Scheme[..LauncherUri.Scheme.IndexOf(':')];
    readonly IRegistry registry;

    public RegistryWriter() : this(new CurrentUserRegistry()) { }

    public RegistryWriter(IRegistry registry) => this.registry = registry;

    /// <summary>The launcher's own entry; its uninstall command starts the root launcher with "--uninstall".</summary>
    public void RegisterUninstall(string root, string version, long sizeBytes)
    {
        var exe = new LauncherPaths(root).RootExe;
        Entry("HLauncher", "LormeRex", version, root, $"\"{exe}\" --uninstall", sizeBytes, exe);
    }

    /// <summary>Registers the link scheme that starts the launcher with "--uri &lt;link&gt;".</summary>
    public void RegisterProtocol(string launcherExe)
    {
        registry.Write(@"Software\Classes\" + Scheme, new Dictionary<string, object> { [""] = "URL:" + Scheme, ["URL Protocol"] = "" });
        registry.Write($@"Software\Classes\{Scheme}\shell\open\command",
            new Dictionary<string, object> { [""] = $"\"{launcherExe}\" --uri \"%1\"" });
    }

    /// <summary>A game's entry; uninstalling it opens the launcher on that game, where it is uninstalled.</summary>
    public void RegisterGame(string gameId, string displayName, string installDir, string version, long sizeBytes, string? iconPath, string launcherExe)
        => Entry("HLauncher." + gameId, displayName, version, installDir,
            $"\"{launcherExe}\" --uri {LauncherUri.Scheme}open/{gameId}", sizeBytes, iconPath ?? launcherExe);

    public void UnregisterGame(string gameId) => registry.DeleteTree(Uninstall + "HLauncher." + gameId);

    /// <summary>Removes the launcher's own entry and the link scheme.</summary>
    public void UnregisterLauncher()
    {
        registry.DeleteTree(Uninstall + "HLauncher");
        registry.DeleteTree(@"Software\Classes\" + Scheme);
    }

    void Entry(string id, string name, string version, string location, string uninstall, long sizeBytes, string icon)
        => registry.Write(Uninstall + id, new Dictionary<string, object>
        {
            ["DisplayName"] = name, ["DisplayVersion"] = version, ["InstallLocation"] = location,
            ["UninstallString"] = uninstall, ["DisplayIcon"] = icon, ["Publisher"] = Publisher,
            ["EstimatedSize"] = (int)Math.Min(sizeBytes / 1024, int.MaxValue),
        });
}
