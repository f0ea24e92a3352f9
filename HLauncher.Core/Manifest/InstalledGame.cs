namespace HLauncher.Manifest;

/// <summary>The record of one installed game.</summary>
public sealed class InstalledGame
{
    /// <summary>The game id.</summary>
    public string Game { get; init; } = "";
    public string InstallDir { get; init; } = "";
    public string Version { get; init; } = "";
    public long Build { get; init; }
    public string Channel { get; init; } = "";
    public IReadOnlyList<InstalledFile> Files { get; init; } = [];
    public DateTimeOffset? LastFullCheck { get; init; }
}

public sealed class InstalledFile
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Hash { get; init; } = "";
}
