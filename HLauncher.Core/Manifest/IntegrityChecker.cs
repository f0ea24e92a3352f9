/*
 * Compares an installed game's files on disk with its record and reports which are missing and
 * which differ. Fast and Full both go through Check, which marks each recorded file as missing, or
 * as damaged when the per-file test fails. Fast tests only the length; Full also compares the
 * SHA-256, reporting progress and honoring cancellation for each file that exists. FullCheckDue
 * uses LastFullCheck to decide whether a full pass is owed.
 */
using System.Security.Cryptography;

namespace HLauncher.Manifest;

public sealed class IntegrityReport
{
    public IReadOnlyList<string> Damaged { get; init; } = [];
    public IReadOnlyList<string> Missing { get; init; } = [];
    public bool Clean => Damaged.Count == 0 && Missing.Count == 0;
}

/// <summary>Checks an install against its record: Fast by size, Full by hash.</summary>
public static class IntegrityChecker
{
    public static readonly TimeSpan FullCheckEvery = TimeSpan.FromDays(1);

    public static IntegrityReport Fast(InstalledGame game) => Check(game, (path, f) => new FileInfo(path).Length == f.Size);

    /// <summary>Synchronous; throws OperationCanceledException, IOException or UnauthorizedAccessException.</summary>
    public static IntegrityReport Full(InstalledGame game, CancellationToken ct, IProgress<double>? progress)
    {
        var done = 0;
        return Check(game, (path, f) =>
        {
            ct.ThrowIfCancellationRequested();
            // done counts only files that exist, since missing ones never reach this test; with 10
            // recorded files and 2 missing, progress stops at 0.8.
            progress?.Report(++done / (double)game.Files.Count);
            return new FileInfo(path).Length == f.Size && Sha256(path) == f.Hash;
        });
    }

    /// <summary>
    /// With no check recorded, a check is due; otherwise it is due once a day has passed since the
    /// last one.
    /// </summary>
    public static bool FullCheckDue(InstalledGame game, DateTimeOffset now) => game.LastFullCheck is not { } at || now - at >= FullCheckEvery;

    internal static string Sha256(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    static IntegrityReport Check(InstalledGame game, Func<string, InstalledFile, bool> good)
    {
        List<string> damaged = [], missing = [];
        foreach (var f in game.Files)
        {
            var path = Path.Combine(game.InstallDir, f.Path);
            if (!File.Exists(path)) missing.Add(f.Path);
            else if (!good(path, f)) damaged.Add(f.Path);
        }
        return new IntegrityReport { Damaged = damaged, Missing = missing };
    }
}
