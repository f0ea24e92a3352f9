using System.Text.Json;

namespace HLauncher.Core;

/// <summary>
/// Downloads and verifies the signed catalogue and announcements from the release root. What verifies is cached
/// under the user's root for a start without network; what does not sets TrustProblem and the cache stays in use.
/// </summary>
public sealed class CatalogClient
{
    readonly HttpClient http;
    readonly LauncherPaths paths;
    readonly Uri root;
    readonly ILauncherLog log;

    public CatalogClient(HttpClient http, LauncherPaths paths, Uri root, Func<DateTimeOffset> clock, TrustStore? initialTrust, ILauncherLog log)
    {
        (this.http, this.paths, this.root, this.log) = (http, paths, LauncherJson.Folder(root), log);
        Trust = TrustStore.Open(paths.Trust, initialTrust);
        Policy = new CatalogPolicy(this.root);
    }

    /// <summary>Which hosts links and pictures may come from.</summary>
    public CatalogPolicy Policy { get; }
    public TrustStore Trust { get; }
    /// <summary>Non-null when the catalogue failed trust verification; installs and updates are then blocked.</summary>
    public string? TrustProblem { get; private set; }

    /// <summary>Forgets the pinned trust state, so the next refresh pins again.</summary>
    public void ResetTrust()
    {
        Trust.Reset();
        TrustProblem = null;
    }

    /// <summary>The fresh catalogue, or the cached one offline; null when there is none at all.</summary>
    public async Task<CatalogSnapshot?> RefreshAsync(CancellationToken ct)
    {
        var fresh = false;
        if (await FetchAsync("catalog", ct) is { } c)
        {
            var doc = LauncherJson.Parse<Catalog>(c.Json);
            if (doc is not null && Trust.TrustCatalog(c.Json, c.Sig, doc.CatalogKey))
            {
                Trust.Vouch(doc.ReleaseKeys);
                Store("catalog", c);
                (fresh, TrustProblem) = (true, null);
            }
            else TrustProblem = "The catalogue's signature does not verify against the trusted catalogue key.";
        }
        if (TrustProblem is null && await FetchAsync("announcements", ct) is { } a)
        {
            if (Trust.VerifyCatalog(a.Json, a.Sig) && LauncherJson.Parse<AnnouncementsDocument>(a.Json) is not null) Store("announcements", a);
            else TrustProblem = "The announcements' signature does not verify against the trusted catalogue key.";
        }
        if (Cached<Catalog>("catalog") is not { } catalog) return null;
        foreach (var game in catalog.Games) game.Root = root;
        Policy.Hosts = catalog.Hosts;
        return new CatalogSnapshot { FromCache = !fresh, Catalog = catalog, Announcements = Cached<AnnouncementsDocument>("announcements") };
    }

    async Task<(byte[] Json, byte[] Sig)?> FetchAsync(string name, CancellationToken ct)
    {
        try { return (await http.GetByteArrayAsync(new Uri(root, name + ".json"), ct), await http.GetByteArrayAsync(new Uri(root, name + ".sig"), ct)); }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            log.Warn("catalog.fetch.failed " + name, e);
            return null;
        }
    }

    void Store(string name, (byte[] Json, byte[] Sig) doc)
    {
        Directory.CreateDirectory(paths.Cache);
        File.WriteAllBytes(Path.Combine(paths.Cache, name + ".sig"), doc.Sig);
        File.WriteAllBytes(Path.Combine(paths.Cache, name + ".json"), doc.Json);
    }

    T? Cached<T>(string name) where T : class
    {
        var file = Path.Combine(paths.Cache, name + ".json");
        return File.Exists(file) ? LauncherJson.Parse<T>(File.ReadAllBytes(file)) : null;
    }
}

public static class CatalogUrls
{
    /// <summary>The production release root (not a real host here; HLAUNCHER_RELEASE_ROOT points elsewhere).</summary>
    public static Uri Production { get; } = new("https://releases.launcher.example/");
}

/// <summary>The catalogue's rules for links and pictures.</summary>
public sealed class CatalogPolicy(Uri root)
{
    internal IReadOnlyList<string> Hosts { get; set; } = [];

    /// <summary>https on a host the catalogue lists (or a subdomain of one), or the release root's own origin.</summary>
    public bool Allows(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps && Hosts.Any(h => u.Host == h || u.Host.EndsWith("." + h, StringComparison.Ordinal))
            || u.GetLeftPart(UriPartial.Authority) == root.GetLeftPart(UriPartial.Authority));

    /// <summary>steam://store/… and steam://run/… only.</summary>
    public bool AllowsSteam(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "steam" && u.Host is "store" or "run";
}
