using System.Text.Json.Serialization;

namespace HLauncher.Core;

public sealed class CatalogSnapshot
{
    /// <summary>True when the offline cache was served.</summary>
    public bool FromCache { get; init; }
    public Catalog Catalog { get; init; } = new();
    public AnnouncementsDocument? Announcements { get; init; }
}

/// <summary>catalog.json: the games, the hosts links and pictures may come from, and the keys it vouches for.</summary>
public sealed class Catalog
{
    public IReadOnlyList<CatalogGame> Games { get; init; } = [];
    /// <summary>Hosts (and their subdomains) whose https pages and pictures may be opened.</summary>
    public IReadOnlyList<string> Hosts { get; init; } = [];
    /// <summary>The catalogue key (base64 SubjectPublicKeyInfo), pinned on first use.</summary>
    public string? CatalogKey { get; init; }
    public IReadOnlyList<ReleaseKey> ReleaseKeys { get; init; } = [];
}

public sealed class CatalogGame
{
    public string Id { get; init; } = "";
    /// <summary>The release root the catalogue came from: the public source's root.</summary>
    [JsonIgnore] internal Uri? Root { get; set; }
    public LocalizedText Name { get; init; } = new();
    public LocalizedText? Blurb { get; init; }
    public string? Icon { get; init; }
    public string? Hero { get; init; }
    public string? NotesUrl { get; init; }
    public SteamChannel? Steam { get; init; }
    public SiteChannel? Site { get; init; }
    /// <summary>"open" means entitled without an account.</summary>
    public string Install { get; init; } = "";
    /// <summary>"launch-code" hands a one-time code to the game over a pipe.</summary>
    public string? Handoff { get; init; }
    public GameLinks Links { get; init; } = new();
    /// <summary>The player's data folder, relative to the install folder; null when the game keeps none the launcher may remove.</summary>
    public string? PlayerDataDir { get; init; }
}

public sealed class SteamChannel
{
    public uint AppId { get; init; }
    /// <summary>Announced on Steam but not out yet.</summary>
    public bool Soon { get; init; }
}

public sealed class SiteChannel
{
    public bool RequiresEntitlement { get; init; }
}

public sealed class GameLinks
{
    public string? Shop { get; init; }
}
