/*
 * Checks the social model: FriendsList presence updates, name matching and message parsing, and
 * FriendsAnswer mapping a server reply to a text key. It also checks NoticeInbox merging, read
 * state and toast selection, and FriendsStream reconnecting after failures. Everything runs in
 * memory; the stream test feeds canned server-sent event bodies through the connect callback.
 */
using System.Text;
using System.Text.Json.Nodes;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

public sealed class SocialTests
{
    static FriendEntry Friend(string id, string name, bool online = false) => new() { AccountId = id, Username = name, Online = online };

    /// <summary>
    /// minute orders notices in time; From defaults to b.
    /// </summary>
    static Notice Note(string id, int minute, string? from = "b", string type = "friend.request", bool seen = false) =>
        new() { Id = id, Type = type, From = from, Seen = seen, At = new DateTimeOffset(2026, 1, 1, 12, minute, 0, TimeSpan.Zero) };

    [Fact]
    public void PresenceChangesOnlyThatFriendAndDropsTheGameWhenOffline()
    {
        var list = new FriendsList { Friends = [Friend("a", "Ann"), Friend("b", "Bob")] };

        var playing = list.WithPresence(JsonNode.Parse("""{"accountId":"a","online":true,"game":"cogito","title":"Cogito"}""")!.AsObject());
        Assert.True(playing.Friends[0] is { Online: true, Game: "cogito", Title: "Cogito" });
        Assert.False(playing.Friends[1].Online);

        var off = playing.WithPresence(JsonNode.Parse("""{"accountId":"a","online":false,"game":"cogito"}""")!.AsObject());
        Assert.True(off.Friends[0] is { Online: false, Game: null });
        // Presence for an account not in the list returns the same list instance.
        Assert.Same(off, off.WithPresence(JsonNode.Parse("""{"accountId":"x","online":true}""")!.AsObject()));
    }

    [Fact]
    public void MatchingFindsPartOfTheNameOnlineFirst()
    {
        var list = new FriendsList { Friends = [Friend("a", "Tamara"), Friend("b", "amadeus", true), Friend("c", "Zed"), Friend("d", "Amy")] };

        // Matching trims and ignores case; amadeus comes first as the only online friend, then Amy
        // and Tamara, and Zed is left out.
        Assert.Equal(["amadeus", "Amy", "Tamara"], list.Matching(" AM ").Select(f => f.Username));
        // An empty query matches everyone.
        Assert.Equal(4, list.Matching("").Count());
    }

    [Fact]
    public void MessageNeedsAnIdAndASender()
    {
        var m = FriendsList.Message(JsonNode.Parse("""{"id":7,"from":"a","to":"b","body":"hi","sent":"2026-01-01T12:00:00Z"}""")!.AsObject());
        Assert.True(m is { Id: 7, From: "a", Body: "hi" });
        // A message without an id is dropped as null.
        Assert.Null(FriendsList.Message(JsonNode.Parse("""{"from":"a","body":"hi"}""")!.AsObject()));
    }

    /// <summary>
    /// An error field in the body takes precedence over the status; status 0, meaning no reply at
    /// all, maps to failed.
    /// </summary>
    [Theory]
    [InlineData(200, null, "friends.answer.sent")]
    [InlineData(404, null, "friends.answer.notFound")]
    [InlineData(400, """{"error":"self"}""", "friends.answer.self")]
    [InlineData(403, """{"error":"notFriends"}""", "friends.answer.blocked")]
    [InlineData(0, null, "friends.answer.failed")]
    public void AnswerKeyFollowsTheErrorThenTheStatus(int status, string? body, string key) =>
        Assert.Equal(key, FriendsAnswer.Key(status, body is null ? null : JsonNode.Parse(body)!.AsObject()));

    [Fact]
    public void InboxKeepsNewestFirstAndCountsUnread()
    {
        var inbox = new NoticeInbox();
        inbox.Take([Note("1", 1), Note("3", 3)]);
        // Notice 3 arrives twice but is kept once, and the list is ordered by At, newest first.
        inbox.Take([Note("2", 2), Note("3", 3)]);

        Assert.Equal(["3", "2", "1"], inbox.Newest.Select(n => n.Id));
        Assert.Equal("3", inbox.LastId);
        // Marking with false leaves all three unread; marking with true makes notice 1 read.
        inbox.Mark(["1", "2"], false);
        Assert.Equal(3, inbox.Unread);
        inbox.Mark(["1"], true);
        Assert.Equal(2, inbox.Unread);
        inbox.Take([Note("1", 1)]);
        // Taking notice 1 again keeps its local read and seen state instead of the incoming unseen
        // copy.
        Assert.True(inbox.Newest[^1] is { Read: true, Seen: true });
    }

    [Fact]
    public void ToastsSkipTheOpenChatSeenOnesAndRepeats()
    {
        var inbox = new NoticeInbox { Toasts = true };
        inbox.Take([Note("1", 1, from: "c", type: "chat.message"), Note("2", 2), Note("3", 3, seen: true)]);

        // Notice 1 is a chat from the open chat c and notice 3 was already seen, so only 2 is
        // toasted, and only once.
        Assert.Equal(["2"], inbox.ToToast("c").Select(n => n.Id));
        Assert.Empty(inbox.ToToast(null));

        inbox.Toasts = false;
        inbox.Take([Note("4", 4)]);
        // Notices taken while toasts are off are never toasted later, even after toasts are turned
        // back on.
        Assert.Empty(inbox.ToToast(null));
        inbox.Toasts = true;
        Assert.Empty(inbox.ToToast(null));
        inbox.Take([Note("5", 5), Note("6", 6)]);
        Assert.Equal(["5", "6"], inbox.ToToast(null).Select(n => n.Id));
    }

    [Fact]
    public async Task StreamReconnectsAfterADropAndARefusal()
    {
        var tries = 0;
        using var stop = new CancellationTokenSource();
        var states = new List<bool>();
        var names = new List<string>();
        // Attempt 1 yields one event and then ends, attempt 2 is refused with null, attempt 3
        // throws, and attempt 4 yields a notice event; FirstDelay keeps the waits between tries
        // short.
        var stream = new FriendsStream(_ => ++tries switch
        {
            1 => Task.FromResult<Stream?>(Body("event: friends\ndata: {}\n\n")),
            2 => Task.FromResult<Stream?>(null),
            3 => throw new HttpRequestException("down"),
            _ => Task.FromResult<Stream?>(Body("event: notice\ndata: {}\n\n")),
        }) { FirstDelay = TimeSpan.FromMilliseconds(1) };

        await stream.RunAsync(states.Add, e => { names.Add(e.Name); if (names.Count == 2) stop.Cancel(); }, stop.Token);

        Assert.Equal(["friends", "notice"], names);
        // The state callback reports true on each connection and false after the drop, the refusal
        // and the exception.
        Assert.Equal([true, false, false, false, true], states);
    }

    static MemoryStream Body(string text) => new(Encoding.UTF8.GetBytes(text));
}
