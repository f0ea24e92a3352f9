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
    public static IntegrityReport Fast(InstalledGame game) => throw new NotImplementedException("issue F");

    /// <summary>Synchronous; throws OperationCanceledException, IOException or UnauthorizedAccessException.</summary>
    public static IntegrityReport Full(InstalledGame game, CancellationToken ct, IProgress<double>? progress)
        => throw new NotImplementedException("issue F");

    public static bool FullCheckDue(InstalledGame game, DateTimeOffset now) => throw new NotImplementedException("issue F");
}
