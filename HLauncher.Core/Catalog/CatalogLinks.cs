using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace HLauncher.Core;

/// <summary>Opens pages and steam:// links, only where the catalogue's policy allows.</summary>
public static class CatalogLinks
{
    public static void OpenPage(IPlatform platform, CatalogPolicy policy, string? url)
    {
        if (policy.Allows(url)) platform.OpenUri(url!);
    }

    public static void OpenSteam(IPlatform platform, CatalogPolicy policy, string steamUri)
    {
        if (policy.AllowsSteam(steamUri)) platform.OpenUri(steamUri);
    }
}

/// <summary>Policy-checked, cached picture downloads: icons, heroes, avatars, frames. Null on any failure.</summary>
public sealed class GameIcons(HttpClient http, LauncherPaths paths, CatalogPolicy policy, ILauncherLog log)
{
    public async Task<byte[]?> GetAsync(string url, CancellationToken ct)
    {
        if (!policy.Allows(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
        var file = Path.Combine(paths.Cache, "pictures", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))));
        try
        {
            if (File.Exists(file)) return await File.ReadAllBytesAsync(file, ct);
            var bytes = await http.GetByteArrayAsync(url, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, bytes, ct);
            return bytes;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException
            || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            log.Warn("picture.failed", e);
            return null;
        }
    }
}

public static class ReleaseRoots
{
    /// <summary>Whether downloads may come from <paramref name="root"/>: https on the production release host.
    /// The launcher's start allows the root of its own setting beside this.</summary>
    public static bool IsAllowed(string root) => Uri.TryCreate(root, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && u.Host == CatalogUrls.Production.Host;
}

public static class LauncherHttp
{
    public static HttpClient Create() => new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    });
}
