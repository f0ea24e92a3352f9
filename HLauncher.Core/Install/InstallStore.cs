using HLauncher.Manifest;

namespace HLauncher.Core;

/// <summary>The records of the installed games.</summary>
public sealed class InstallStore
{
    public InstallStore(LauncherPaths paths, IPlatform platform) { }

    public IReadOnlyList<InstalledGame> All() => throw new NotImplementedException("issue F");

    public InstalledGame? Get(string gameId) => throw new NotImplementedException("issue F");
}
