namespace HLauncher.Core.Windows;

/// <summary>A registry view the writer works on; its members come with issue J.</summary>
public interface IRegistry;

/// <summary>The registry of the current user (HKCU).</summary>
public sealed class CurrentUserRegistry : IRegistry;

/// <summary>Writes the per-user uninstall entries (launcher and games) and the protocol handler.</summary>
public sealed class RegistryWriter
{
    public RegistryWriter() : this(new CurrentUserRegistry()) { }

    public RegistryWriter(IRegistry registry) { }

    public void RegisterUninstall(string root, string version, long sizeBytes) => throw new NotImplementedException("issue J");

    /// <summary>Registers the link scheme that starts the launcher with "--uri &lt;link&gt;".</summary>
    public void RegisterProtocol(string launcherExe) => throw new NotImplementedException("issue J");

    public void RegisterGame(string gameId, string displayName, string installDir, string version, long sizeBytes, string? iconPath, string launcherExe)
        => throw new NotImplementedException("issue J");

    public void UnregisterGame(string gameId) => throw new NotImplementedException("issue J");
}
