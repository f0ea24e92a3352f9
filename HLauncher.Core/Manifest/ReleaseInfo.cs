namespace HLauncher.Manifest;

/// <summary>A published release of a game.</summary>
public sealed class ReleaseInfo
{
    public ReleaseManifest Manifest { get; init; } = new();
}

public sealed class ReleaseManifest
{
    public string Game { get; init; } = "";
    public string Version { get; init; } = "";
    public long Build { get; init; }
    public IReadOnlyList<ManifestFile> Files { get; init; } = [];
}

public sealed class ManifestFile
{
    /// <summary>Relative to the install folder, with '/' separators.</summary>
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Hash { get; init; } = "";
}
