using System.Globalization;
using System.Text.Json.Nodes;

namespace HLauncher.Core;

/// <summary>An immutable snapshot of the account's friends, requests and blocks.</summary>
public sealed class FriendsList
{
    public static FriendsList Empty { get; } = new();

    public IReadOnlyList<FriendEntry> Friends { get; init; } = [];
    public IReadOnlyList<FriendEntry> Incoming { get; init; } = [];
    public IReadOnlyList<FriendEntry> Outgoing { get; init; } = [];
    public IReadOnlyList<FriendEntry> Blocked { get; init; } = [];

    /// <summary>Applies a "presence" event of the friends stream.</summary>
    /// <remarks>Data: accountId, online, game, title; an unknown account leaves the list as it is.</remarks>
    public FriendsList WithPresence(JsonObject presence)
    {
        var id = Str(presence, "accountId");
        if (Friends.All(f => f.AccountId != id)) return this;
        var online = presence["online"] is JsonValue v && v.TryGetValue<bool>(out var on) && on;
        return new()
        {
            Incoming = Incoming, Outgoing = Outgoing, Blocked = Blocked,
            Friends = [.. Friends.Select(f => f.AccountId != id ? f : new FriendEntry
            {
                AccountId = f.AccountId, Username = f.Username, Tier = f.Tier, Card = f.Card, Online = online,
                Game = online ? Str(presence, "game") : null, Title = online ? Str(presence, "title") : null,
            })],
        };
    }

    /// <summary>The friends that match the search text.</summary>
    /// <remarks>A part of the name, any case; online friends first, then by name.</remarks>
    public IEnumerable<FriendEntry> Matching(string query)
    {
        query = query.Trim();
        return Friends.Where(f => (f.Username ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.Online).ThenBy(f => f.Username, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Parses one chat message, from a "message" event or a send reply.</summary>
    /// <remarks>Data: id, from, to, body, sent; null without an id or a sender.</remarks>
    public static ChatMessage? Message(JsonObject data)
    {
        if (data["id"] is not JsonValue id || !id.TryGetValue<long>(out var n) || Str(data, "from") is not { } from) return null;
        return new()
        {
            Id = n, From = from, Body = Str(data, "body") ?? "",
            Sent = DateTimeOffset.TryParse(Str(data, "sent"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : default,
            Read = data["read"] is JsonValue r && r.TryGetValue<bool>(out var read) && read,
        };
    }

    public static string? Str(JsonObject data, string key) => data[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

public sealed class FriendEntry
{
    public string AccountId { get; init; } = "";
    public string? Username { get; init; }
    public bool Online { get; init; }
    /// <summary>The id of the game the friend is playing.</summary>
    public string? Game { get; init; }
    /// <summary>The server's title for that game.</summary>
    public string? Title { get; init; }
    public string? Tier { get; init; }
    public ProfileCard Card { get; init; } = new();
}

/// <summary>The looks an account shows: avatar and frame.</summary>
public sealed class ProfileCard
{
    public string? AvatarId { get; init; }
    public string? AvatarUrl { get; init; }
    public string? FrameId { get; init; }
    public string? FrameUrl { get; init; }
}
