namespace HLauncher.Core;

/// <summary>Opens pages and steam:// links, only where the catalogue's policy allows.</summary>
public static class CatalogLinks
{
    public static void OpenPage(IPlatform platform, CatalogPolicy policy, string? url) => throw new NotImplementedException("issue E");

    public static void OpenSteam(IPlatform platform, CatalogPolicy policy, string steamUri) => throw new NotImplementedException("issue E");
}

/// <summary>Policy-checked, cached picture downloads: icons, heroes, avatars, frames.</summary>
public sealed class GameIcons
{
    public GameIcons(HttpClient http, LauncherPaths paths, CatalogPolicy policy, ILauncherLog log) { }

    public Task<byte[]?> GetAsync(string url, CancellationToken ct) => throw new NotImplementedException("issue E");
}

public static class ReleaseRoots
{
    /// <summary>Whether downloads may come from <paramref name="root"/>.</summary>
    public static bool IsAllowed(string root) => throw new NotImplementedException("issue E");
}

public static class LauncherHttp
{
    public static HttpClient Create() => throw new NotImplementedException("issue E");
}
