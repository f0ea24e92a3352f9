/*
 * Exercises the catalog client against an in-memory CatalogServer. A catalog and its announcements
 * are published signed with an ECDSA P-256 key and fetched with RefreshAsync, and the signing key
 * is pinned on disk, so later clients built over the same Paths share that pin and the cache. The
 * tests cover a tampered catalog, a changed key, a handed-in key and being offline. They also
 * check that links, Steam URIs and pictures pass only for allowed hosts, and that CardBuilder
 * picks the buttons for each install and entitlement state.
 */
using System.Security.Cryptography;
using HLauncher.Core;
using HLauncher.Core.Steam;
using HLauncher.Manifest;
using Xunit;

namespace HLauncher.Tests;

public sealed class CatalogTests : TempRoot
{
    readonly ECDsa catalogKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ECDsa releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly CatalogServer server = new();

    /// <summary>
    /// Signs both documents with the given key; the catalog names that key as catalogKey and
    /// vouches for releaseKey, so accepting it also tells the client which key signs releases.
    /// </summary>
    void Publish(ECDsa key, string name = "One")
    {
        server.Publish("catalog", new
        {
            games = new[] { new { id = "cogito", name = new { en = name }, install = "open" } },
            hosts = new[] { "launcher.example" },
            catalogKey = CatalogServer.Public(key),
            releaseKeys = new[] { CatalogServer.Vouched(releaseKey) },
        }, key);
        server.Publish("announcements", new { items = new[] { new { id = "n1", kind = "pinned", title = new { en = "Hi" } } } }, key);
    }

    /// <summary>
    /// Each call makes a new client over the same Paths, so whatever one client pins or caches on
    /// disk is seen by the next.
    /// </summary>
    CatalogClient Client(TrustStore? initial = null)
        => new(server.Client(), Paths, new Uri(CatalogServer.Root), () => DateTimeOffset.UtcNow, initial, new NullLauncherLog());

    [Fact]
    public async Task AGoodCatalogIsPinnedAndVouchesForItsReleaseKeys()
    {
        Publish(catalogKey);
        var snapshot = await Client().RefreshAsync(default);
        Assert.False(snapshot!.FromCache);
        Assert.Equal("One", snapshot.Catalog.Games[0].Name["en"]);
        Assert.Equal("n1", snapshot.Announcements!.Items[0].Id);
        var again = Client();
        // This client never refreshed, so it can know the release key only from what the first
        // client stored.
        Assert.Equal([TrustStore.Kid(releaseKey.ExportSubjectPublicKeyInfo())], again.Trust.ReleaseKids);
        var json = CatalogServer.Utf8("{}");
        Assert.True(again.Trust.VerifyRelease(json, CatalogServer.Sign(json, releaseKey)));
        // The catalog key, though pinned for catalogs, does not verify releases.
        Assert.False(again.Trust.VerifyRelease(json, CatalogServer.Sign(json, catalogKey)));
    }

    [Fact]
    public async Task ATamperedCatalogIsATrustProblemAndTheCacheStaysInUse()
    {
        Publish(catalogKey);
        var client = Client();
        await client.RefreshAsync(default);
        Publish(catalogKey, "Two");
        // The catalog is rewritten after signing, so its bytes no longer match the signature
        // published with it.
        server.Files["catalog.json"] = CatalogServer.Utf8(System.Text.Encoding.UTF8.GetString(server.Files["catalog.json"]).Replace("Two", "Evil"));
        var snapshot = await client.RefreshAsync(default);
        Assert.NotNull(client.TrustProblem);
        Assert.True(snapshot!.FromCache);
        Assert.Equal("One", snapshot.Catalog.Games[0].Name["en"]);
    }

    [Fact]
    public async Task AnUnknownKeyIsATrustProblemUntilTrustIsReset()
    {
        Publish(catalogKey);
        await Client().RefreshAsync(default);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(other, "Other");
        var client = Client();
        Assert.Equal("One", (await client.RefreshAsync(default))!.Catalog.Games[0].Name["en"]);
        Assert.NotNull(client.TrustProblem);
        // Resetting drops the pinned catalog key and the vouched release keys, so the next refresh
        // accepts the new signer and pins it.
        client.ResetTrust();
        Assert.Null(client.TrustProblem);
        Assert.Empty(client.Trust.ReleaseKids);
        Assert.Equal("Other", (await client.RefreshAsync(default))!.Catalog.Games[0].Name["en"]);
        Assert.Null(client.TrustProblem);
    }

    [Fact]
    public async Task AHandedInKeyRefusesACatalogSignedByAnother()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(catalogKey);
        var client = Client(new TrustStore(CatalogServer.Public(other)));
        // The other key was handed in, so the published catalog is refused, and with nothing
        // cached the result is null.
        Assert.Null(await client.RefreshAsync(default));
        Assert.NotNull(client.TrustProblem);
    }

    [Fact]
    public async Task OfflineTheCacheIsServedAndWithNoCacheThereIsNothing()
    {
        server.Down = true;
        Assert.Null(await Client().RefreshAsync(default));
        server.Down = false;
        Publish(catalogKey);
        await Client().RefreshAsync(default);
        // With a cache on disk, going offline serves it and its announcements, raises no trust
        // problem and keeps the release keys pinned.
        server.Down = true;
        var client = Client();
        var snapshot = await client.RefreshAsync(default);
        Assert.True(snapshot!.FromCache);
        Assert.Equal("n1", snapshot.Announcements!.Items[0].Id);
        Assert.Null(client.TrustProblem);
        Assert.NotEmpty(client.Trust.ReleaseKids);
    }

    sealed class Opened : IPlatform
    {
        public readonly List<string> Uris = [];
        public void OpenUri(string uri) => Uris.Add(uri);
        public bool UserBusy() => false;
        public bool IsProcessRunningFrom(string directory) => false;
        public void StartProcess(string path, IReadOnlyList<string> args, string? workingDirectory = null) { }
    }

    [Fact]
    public async Task LinksAndPicturesComeOnlyFromAllowedHosts()
    {
        Publish(catalogKey);
        server.Files["pictures/a.png"] = [1, 2, 3];
        var client = Client();
        await client.RefreshAsync(default);
        var platform = new Opened();
        // Only the https links on launcher.example or a subdomain of it, and the page under the
        // catalog root, are opened; plain http, another host, a host that merely ends in the same
        // text, and null are dropped.
        foreach (var url in new[] { "https://launcher.example/a", "https://account.launcher.example/b", "http://launcher.example/c",
                     "https://evil.example/d", "https://notlauncher.example/e", CatalogServer.Root + "notes.html", null })
            CatalogLinks.OpenPage(platform, client.Policy, url);
        CatalogLinks.OpenSteam(platform, client.Policy, "steam://run/480");
        // Only the run form of a Steam link is opened; the install form is dropped.
        CatalogLinks.OpenSteam(platform, client.Policy, "steam://install/480");
        Assert.Equal(["https://launcher.example/a", "https://account.launcher.example/b", CatalogServer.Root + "notes.html", "steam://run/480"], platform.Uris);
        var icons = new GameIcons(server.Client(), Paths, client.Policy, new NullLauncherLog());
        Assert.Equal([1, 2, 3], await icons.GetAsync(CatalogServer.Root + "pictures/a.png", default));
        // After the server goes down, the picture fetched earlier comes from disk; one never
        // fetched gives null, as does a picture on a host outside the policy.
        server.Down = true;
        Assert.Equal([1, 2, 3], await icons.GetAsync(CatalogServer.Root + "pictures/a.png", default));
        Assert.Null(await icons.GetAsync(CatalogServer.Root + "pictures/b.png", default));
        Assert.Null(await icons.GetAsync("https://evil.example/a.png", default));
        Assert.True(ReleaseRoots.IsAllowed(CatalogUrls.Production + "games/"));
        Assert.False(ReleaseRoots.IsAllowed("http://releases.launcher.example/"));
    }

    [Fact]
    public void CardsShowTheButtonsOfEachState()
    {
        var site = new CatalogGame { Id = "g", Site = new SiteChannel { RequiresEntitlement = true }, Links = new GameLinks { Shop = "https://launcher.example/shop" } };
        var steam = new CatalogGame { Id = "s", Steam = new SteamChannel { AppId = 480 } };
        var installed = new InstalledGame { Game = "g", Version = "1.0" };
        CardButton[] B(GameCard card) => [.. card.Buttons];
        // For a game that requires entitlement, the last flag being false swaps Install for
        // Subscribe and Shop, and the flag before it being true puts Update first.
        Assert.Equal([CardButton.Install], B(CardBuilder.Build(site, null, null, false, true)));
        Assert.Equal([CardButton.Subscribe, CardButton.Shop], B(CardBuilder.Build(site, null, null, false, false)));
        var card = CardBuilder.Build(site, installed, null, false, true);
        Assert.Equal([CardButton.Play, CardButton.Repair], B(card));
        Assert.Equal("1.0", card.Copies[0].Version);
        Assert.Equal([CardButton.Update, CardButton.Play, CardButton.Repair], B(CardBuilder.Build(site, installed, null, true, true)));
        // Steam cards follow the SteamInstall argument: present gives SteamOpen, updating gives
        // SteamPlaying, absent gives SteamSubscribe then SteamOpen with no copies, and a Soon
        // channel gives only SteamSoon.
        Assert.Equal([CardButton.SteamOpen], B(CardBuilder.Build(steam, null, new SteamInstall { AppId = 480 }, false, false)));
        Assert.Equal([CardButton.SteamPlaying], B(CardBuilder.Build(steam, null, new SteamInstall { AppId = 480, Updating = true }, false, false)));
        var notInstalled = CardBuilder.Build(steam, null, null, false, false);
        Assert.Equal([CardButton.SteamSubscribe, CardButton.SteamOpen], B(notInstalled));
        Assert.Empty(notInstalled.Copies);
        Assert.Equal([CardButton.SteamSoon], B(CardBuilder.Build(new CatalogGame { Steam = new SteamChannel { Soon = true } }, null, null, false, false)));
    }
}
