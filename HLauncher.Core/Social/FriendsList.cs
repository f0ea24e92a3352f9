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
    public FriendsList WithPresence(JsonObject presence) => throw new NotImplementedException("issue D");

    /// <summary>The friends that match the search text.</summary>
    public IEnumerable<FriendEntry> Matching(string query) => throw new NotImplementedException("issue D");

    /// <summary>Parses one chat message, from a "message" event or a send reply.</summary>
    public static ChatMessage? Message(JsonObject data) => throw new NotImplementedException("issue D");

    public static string? Str(JsonObject data, string key) => throw new NotImplementedException("issue D");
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
