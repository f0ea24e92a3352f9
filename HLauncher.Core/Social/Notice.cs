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
    public DateTimeOffset At { get; init; }
    public JsonObject Data { get; init; } = new();

    /// <summary>The Loc key of the text, formatted with {0} = the sender's name.</summary>
    [JsonIgnore]
    public string TextKey => "notice." + Type;

    /// <summary>Parses a "notice" event of the friends stream.</summary>
    public static Notice? Of(JsonObject data) => throw new NotImplementedException("issue D");
}

/// <summary>The local notification log: unread, seen and read marks, and which notices to toast.</summary>
public sealed class NoticeInbox
{
    public int Unread => throw new NotImplementedException("issue D");
    /// <summary>Whether the account wants toasts.</summary>
    public bool Toasts { get; set; }
    /// <summary>The newest notice id already held.</summary>
    public string? LastId => throw new NotImplementedException("issue D");
    public IReadOnlyList<Notice> Newest => throw new NotImplementedException("issue D");

    public void Take(IEnumerable<Notice> notices) => throw new NotImplementedException("issue D");

    /// <summary>Marks notices as seen (<paramref name="read"/> false) or read (true).</summary>
    public void Mark(IEnumerable<string> ids, bool read) => throw new NotImplementedException("issue D");

    /// <summary>The notices to toast now, skipping those from the open chat's account.</summary>
    public IReadOnlyList<Notice> ToToast(string? openChatAccountId) => throw new NotImplementedException("issue D");
}
