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
    /// <summary>One's own message the other has read (as the history tells it).</summary>
    public bool Read { get; init; }
}

public sealed record ChatSummary(string AccountId, int Unread, long LastId);

/// <summary>Chats, presence and the heartbeat of the signed-in account.</summary>
public sealed class SocialClient(CentralAuth auth)
{
    /// <summary>Null when the request failed.</summary>
    public async Task<IReadOnlyList<ChatSummary>?> ChatsAsync() => await auth.GetAsync<List<ChatSummary>>("chats");

    public async Task<bool?> AppearOfflineAsync()
        => (await auth.GetAsync<JsonObject>("presence"))?["appearOffline"] is JsonValue v && v.TryGetValue<bool>(out var on) ? on : null;

    public Task SetAppearOfflineAsync(bool on) => auth.CallAsync(HttpMethod.Put, "presence", new JsonObject { ["appearOffline"] = on });

    public Task BeatAsync() => auth.CallAsync(HttpMethod.Post, "presence/beat");

    /// <summary>Marks the user offline at exit.</summary>
    public Task OffAsync() => auth.CallAsync(HttpMethod.Post, "presence/off");

    /// <summary>Messages with an account after the id <paramref name="after"/> (0: the whole history); null when failed.</summary>
    public async Task<IReadOnlyList<ChatMessage>?> MessagesAsync(string accountId, long after = 0)
        => (await auth.GetAsync<JsonArray>($"chats/{SocialCalls.Id(accountId)}/messages?after={after}"))
            ?.OfType<JsonObject>().Select(FriendsList.Message).OfType<ChatMessage>().ToList();

    /// <summary>201 means sent, with the message JSON in Body.</summary>
    public async Task<(int Status, JsonObject? Body)> SendAsync(string accountId, string text)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Post, $"chats/{SocialCalls.Id(accountId)}/messages", new JsonObject { ["body"] = text });
        return (status, body as JsonObject);
    }

    /// <summary>Read receipt up to a message id.</summary>
    public Task ReadAsync(string accountId, long upTo)
        => auth.CallAsync(HttpMethod.Post, $"chats/{SocialCalls.Id(accountId)}/read", new JsonObject { ["upTo"] = upTo });
}
