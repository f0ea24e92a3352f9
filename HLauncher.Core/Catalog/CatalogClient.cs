namespace HLauncher.Core;

/// <summary>Downloads and verifies the signed catalogue and announcements, with an offline cache and the trust keys.</summary>
public sealed class CatalogClient
{
    public CatalogClient(HttpClient http, LauncherPaths paths, Uri root, Func<DateTimeOffset> clock, TrustStore? initialTrust, ILauncherLog log) { }

    /// <summary>Which hosts links and pictures may come from.</summary>
    public CatalogPolicy Policy => throw new NotImplementedException("issue E");
    public TrustStore Trust => throw new NotImplementedException("issue E");
    /// <summary>Non-null when the catalogue failed trust verification; installs and updates are then blocked.</summary>
    public string? TrustProblem => throw new NotImplementedException("issue E");

    /// <summary>Forgets the pinned trust state.</summary>
    public void ResetTrust() => throw new NotImplementedException("issue E");

    /// <summary>The fresh catalogue, or the cached one offline; null when there is none at all.</summary>
    public Task<CatalogSnapshot?> RefreshAsync(CancellationToken ct) => throw new NotImplementedException("issue E");
}

public static class CatalogUrls
{
    public static Uri Production => throw new NotImplementedException("issue E");
}

/// <summary>The catalogue's release signing keys.</summary>
public sealed class TrustStore
{
    /// <summary>The known release key ids; none means a connection is needed first.</summary>
    public IReadOnlyCollection<string> ReleaseKids => throw new NotImplementedException("issue E");
}

/// <summary>The catalogue's rules for links and pictures; its members come with issue E.</summary>
public sealed class CatalogPolicy;
