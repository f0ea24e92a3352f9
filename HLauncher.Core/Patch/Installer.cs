using HLauncher.Core;
using HLauncher.Manifest;

namespace HLauncher.Patch;

public sealed class PatchOptions(int streams, int blockSize, long? maxBytesPerSecond, int retries)
{
    public int Streams { get; } = streams;
    public int BlockSize { get; } = blockSize;
    /// <summary>Null means no cap.</summary>
    public long? MaxBytesPerSecond { get; } = maxBytesPerSecond;
    public int Retries { get; } = retries;
}

/// <summary>Installs, updates, repairs, adopts and uninstalls games.</summary>
public sealed class Installer
{
    public Installer(HttpClient http, LauncherPaths paths, InstallStore installs, IPlatform platform, PatchOptions options, ILauncherLog log) { }

    /// <summary>Finishes file swaps left pending, before anything reads install state.</summary>
    public void ResumePendingSwaps() => throw new NotImplementedException("issue F");

    /// <summary>A second call resumes what the first left; throws ArgumentException for a bad library folder.</summary>
    public Task<InstallOutcome> ApplyAsync(CatalogGame game, ReleaseInfo release, string libraryRoot, IProgress<InstallProgress> progress, CancellationToken ct)
        => throw new NotImplementedException("issue F");

    /// <summary>Records an existing folder as the game's install; throws AdoptionRefusedException.</summary>
    public IntegrityReport Adopt(CatalogGame game, ReleaseInfo release, string folder, CancellationToken ct)
        => throw new NotImplementedException("issue F");

    public void RecordFullCheck(InstalledGame game, DateTimeOffset at) => throw new NotImplementedException("issue F");

    /// <summary>Progress runs from 0 to 1.</summary>
    public UninstallResult Uninstall(CatalogGame game, bool removePlayerData, IProgress<double> progress)
        => throw new NotImplementedException("issue F");
}
