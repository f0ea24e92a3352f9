using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace HLauncher.Core;

/// <summary>One notification of the account, e.g. of type "chat.message", "friend.request" or "system".</summary>
public sealed class Notice
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>The sender's account id.</summary>
    public string? From { get; init; }
    public string? FromUsername { get; init; }
    public bool Read { get; init; }
    /// <summary>Shown once, e.g. as a toast; a seen notice is not toasted again.</summary>
    public bool Seen { get; init; }
    public DateTimeOffset At { get; init; }
    public JsonObject Data { get; init; } = new();

    /// <summary>The Loc key of the text, formatted with {0} = the sender's name.</summary>
    [JsonIgnore]
    public string TextKey => "notice." + Type;

    /// <summary>Parses a "notice" event of the friends stream.</summary>
    /// <remarks>Null without an id or a type.</remarks>
    public static Notice? Of(JsonObject data)
    {
        try
        {
            var n = data.Deserialize<Notice>(LauncherJson.Options);
            return n is { Id.Length: > 0, Type.Length: > 0 } ? n : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>This notice with the seen and read marks added.</summary>
    internal Notice With(bool seen, bool read) => new()
    {
        Id = Id, Type = Type, From = From, FromUsername = FromUsername, At = At, Data = Data,
        Seen = Seen || seen || read, Read = Read || read,
    };
}

/// <summary>The local notification log: unread, seen and read marks, and which notices to toast.</summary>
public sealed class NoticeInbox
{
    List<Notice> newest = [];
    // The order of arrival, to put later ones first among equal times.
    readonly Dictionary<string, long> arrival = [];
    // Ids already offered as toasts, or passed over, so none comes twice.
    readonly HashSet<string> toasted = [];

    public int Unread => newest.Count(n => !n.Read);
    /// <summary>Whether the account wants toasts.</summary>
    public bool Toasts { get; set; }
    /// <summary>The newest notice id already held.</summary>
    public string? LastId => newest.FirstOrDefault()?.Id;
    /// <summary>Newest first.</summary>
    public IReadOnlyList<Notice> Newest => newest;

    /// <summary>Adds notices; one already held is replaced, keeping marks set here.</summary>
    public void Take(IEnumerable<Notice> notices)
    {
        var byId = newest.ToDictionary(n => n.Id);
        foreach (var n in notices)
        {
            byId[n.Id] = byId.TryGetValue(n.Id, out var old) ? n.With(old.Seen, old.Read) : n;
            arrival.TryAdd(n.Id, arrival.Count);
        }
        newest = [.. byId.Values.OrderByDescending(n => n.At).ThenByDescending(n => arrival[n.Id])];
    }

    /// <summary>Marks notices as seen (<paramref name="read"/> false) or read (true).</summary>
    public void Mark(IEnumerable<string> ids, bool read)
    {
        var set = ids.ToHashSet();
        newest = [.. newest.Select(n => set.Contains(n.Id) ? n.With(true, read) : n)];
    }

    /// <summary>
    /// The notices to toast now, oldest first: neither seen nor read, and not offered before. Those from the open
    /// chat's account, and all while Toasts is off, are passed over for good.
    /// </summary>
    public IReadOnlyList<Notice> ToToast(string? openChatAccountId)
    {
        var fresh = newest.Where(n => !n.Seen && !n.Read && toasted.Add(n.Id)).Reverse().ToList();
        return Toasts ? [.. fresh.Where(n => openChatAccountId is null || n.From != openChatAccountId)] : [];
    }
}
