/*
 * The shapes of the announcements document, which CatalogClient parses and caches only after its
 * signature verifies against the trusted catalogue key.
 */
namespace HLauncher.Core;

public sealed class AnnouncementsDocument
{
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can iterate it without a null check.
    /// </summary>
    public IReadOnlyList<Announcement> Items { get; init; } = [];
}

public sealed class Announcement
{
    public string Id { get; init; } = "";
    /// <summary>"maintenance", "pinned", "update", "event", "store" or news.</summary>
    public string Kind { get; init; } = "";
    public DateTimeOffset From { get; init; }
    public DateTimeOffset? Until { get; init; }
    /// <summary>Null means all games.</summary>
    public string? Game { get; init; }
    public LocalizedText Title { get; init; } = new();
    public LocalizedText Body { get; init; } = new();
}
