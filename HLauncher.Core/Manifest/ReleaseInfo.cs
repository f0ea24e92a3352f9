using System.Text.Json.Serialization;

namespace HLauncher.Manifest;

/// <summary>A published release of a game, verified, with the way to its files.</summary>
public sealed class ReleaseInfo
{
    public ReleaseManifest Manifest { get; init; } = new();
    /// <summary>Asks the source for the root on every request (tokens expire); null when the root is refused.</summary>
    internal Func<CancellationToken, Task<Uri?>> Root { get; init; } = _ => Task.FromResult<Uri?>(null);
}

/// <summary>games/&lt;id&gt;/&lt;channel&gt;/manifest.json, signed by a release key.</summary>
public sealed class ReleaseManifest
{
    public string Game { get; init; } = "";
    public string Channel { get; init; } = "";
    public string Version { get; init; } = "";
    public long Build { get; init; }
    /// <summary>The relative path of the game's executable.</summary>
    public string Executable { get; init; } = "";
    public IReadOnlyList<ManifestFile> Files { get; init; } = [];
    /// <summary>The optional "background" section ({"command", "args"}): the game's plan for night runs.</summary>
    public HLauncher.Core.BackgroundPlan? Background { get; init; }
}

public sealed class ManifestFile
{
    /// <summary>Relative to the install folder, with '/' separators.</summary>
    public string Path { get; init; } = "";
    public long Size { get; init; }
    /// <summary>Lowercase hex SHA-256; the blob's name under games/&lt;id&gt;/blobs/.</summary>
    [JsonPropertyName("sha256")] public string Hash { get; init; } = "";
}
