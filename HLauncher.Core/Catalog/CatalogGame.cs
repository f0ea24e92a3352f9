namespace HLauncher.Core;

public sealed class CatalogSnapshot
{
    /// <summary>True when the offline cache was served.</summary>
    public bool FromCache { get; init; }
    public Catalog Catalog { get; init; } = new();
    public AnnouncementsDocument? Announcements { get; init; }
}

public sealed class Catalog
{
    public IReadOnlyList<CatalogGame> Games { get; init; } = [];
}

public sealed class CatalogGame
{
    public string Id { get; init; } = "";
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
    /// <summary>The player's data folder; null when the game keeps none the launcher may remove.</summary>
    public string? PlayerDataDir { get; init; }
}

public sealed class SteamChannel
{
    public uint AppId { get; init; }
}

public sealed class SiteChannel
{
    public bool RequiresEntitlement { get; init; }
}

public sealed class GameLinks
{
    public string? Shop { get; init; }
}
