/*
 * Holds what the launcher keeps about one installed game: the release's identity, the install
 * folder, and each file's expected size and hash, which integrity checks and later installs
 * compare against. Of copies a release manifest's fields and files into a new record, setting
 * LastFullCheck to the time given or leaving it null.
 */
namespace HLauncher.Manifest;

/// <summary>The record of one installed game.</summary>
public sealed record InstalledGame
{
    /// <summary>The game id.</summary>
    public string Game { get; init; } = "";
    public string InstallDir { get; init; } = "";
    public string Version { get; init; } = "";
    public long Build { get; init; }
    public string Channel { get; init; } = "";
    /// <summary>The executable's path relative to InstallDir, as the release names it.</summary>
    public string Executable { get; init; } = "";
    public IReadOnlyList<InstalledFile> Files { get; init; } = [];
    /// <summary>
    /// Null means no full check is recorded, and IntegrityChecker.FullCheckDue then reports a check
    /// as due at once.
    /// </summary>
    public DateTimeOffset? LastFullCheck { get; init; }

    internal static InstalledGame Of(ReleaseManifest m, string dir, DateTimeOffset? checkedAt) => new()
    {
        Game = m.Game, InstallDir = dir, Version = m.Version, Build = m.Build, Channel = m.Channel, Executable = m.Executable,
        Files = m.Files.Select(f => new InstalledFile { Path = f.Path, Size = f.Size, Hash = f.Hash }).ToList(), LastFullCheck = checkedAt,
    };
}

public sealed class InstalledFile
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Hash { get; init; } = "";
}
