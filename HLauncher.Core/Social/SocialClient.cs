using System.Text.Json.Nodes;
using HLauncher.Core.Auth;

namespace HLauncher.Core;

public sealed class ChatMessage
{
    public long Id { get; init; }
    /// <summary>The sender's account id.</summary>
    public string From { get; init; } = "";
    public string Body { get; init; } = "";
    public DateTimeOffset Sent { get; init; }
}

public sealed record ChatSummary(string AccountId, int Unread, long LastId);

/// <summary>Chats, presence and the heartbeat of the signed-in account.</summary>
public sealed class SocialClient
{
    public SocialClient(CentralAuth auth) { }

    /// <summary>Null when the request failed.</summary>
    public Task<IReadOnlyList<ChatSummary>?> ChatsAsync() => throw new NotImplementedException("issue D");

    public Task<bool?> AppearOfflineAsync() => throw new NotImplementedException("issue D");

    public Task SetAppearOfflineAsync(bool on) => throw new NotImplementedException("issue D");

    public Task BeatAsync() => throw new NotImplementedException("issue D");

    /// <summary>Marks the user offline at exit.</summary>
    public Task OffAsync() => throw new NotImplementedException("issue D");

    /// <summary>Messages with an account after the id <paramref name="after"/> (0: the whole history); null when failed.</summary>
    public Task<IReadOnlyList<ChatMessage>?> MessagesAsync(string accountId, long after = 0) => throw new NotImplementedException("issue D");

    /// <summary>201 means sent, with the message JSON in Body.</summary>
    public Task<(int Status, JsonObject? Body)> SendAsync(string accountId, string text) => throw new NotImplementedException("issue D");

    /// <summary>Read receipt up to a message id.</summary>
    public Task ReadAsync(string accountId, long upTo) => throw new NotImplementedException("issue D");
}
