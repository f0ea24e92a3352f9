using System.Text.Json.Nodes;
using System.Threading.Channels;
using HLauncher.Core;
using HLauncher.Core.Auth;
using Xunit;

namespace HLauncher.Tests;

public sealed class SocialRoundTripTests(CentralServer server) : IClassFixture<CentralServer>
{
    async Task<(CentralAuth Auth, string Name, string Id)> SignedInAsync()
    {
        string name = "u" + Guid.NewGuid().ToString("N")[..10];
        var auth = new CentralAuth(new HttpClient(), server.Address, new Browser("", ""), new MemorySecrets(), () => DateTimeOffset.UtcNow,
            new LauncherPaths(Path.GetTempPath()), new NullLauncherLog());
        Assert.Equal(RegisterOutcome.Ok, await auth.RegisterAsync(name, name + "@x.org", "correct horse", CancellationToken.None));
        return (auth, name, (string)(await auth.MeAsync())!["accountId"]!);
    }

    /// <summary>Listens to the account's feed; Next waits for the next event of a name.</summary>
    sealed class Feed : IDisposable
    {
        readonly Channel<SseEvent> events = Channel.CreateUnbounded<SseEvent>();
        readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(30));

        public static async Task<Feed> OpenAsync(CentralAuth auth)
        {
            var feed = new Feed();
            var live = new TaskCompletionSource();
            _ = new FriendsStream(auth, null).RunAsync(on => { if (on) live.TrySetResult(); }, e => feed.events.Writer.TryWrite(e), feed.stop.Token);
            await live.Task.WaitAsync(feed.stop.Token);
            return feed;
        }

        public async Task<JsonObject> Next(string name)
        {
            while (true)
                if (await events.Reader.ReadAsync(stop.Token) is { } e && e.Name == name) return JsonNode.Parse(e.Data)!.AsObject();
        }

        public void Dispose() => stop.Cancel();
    }

    [Fact]
    public async Task RequestAcceptChatBothWaysThenBlock()
    {
        var (a, _, aId) = await SignedInAsync();
        var (b, bName, bId) = await SignedInAsync();
        using var aFeed = await Feed.OpenAsync(a);
        using var bFeed = await Feed.OpenAsync(b);
        FriendsClient aFriends = new(a), bFriends = new(b);
        SocialClient aSocial = new(a), bSocial = new(b);

        var (status, body) = await aFriends.RequestAsync(bName);
        Assert.Equal("friends.answer.sent", FriendsAnswer.Key(status, body));
        Assert.True(Notice.Of(await bFeed.Next("notice")) is { Type: "friend.request", TextKey: "notice.friend.request" } n && n.From == aId);
        var again = await aFriends.RequestAsync(bName);
        Assert.Equal("friends.answer.already", FriendsAnswer.Key(again.Status, again.Body));
        Assert.Equal(aId, (await bFriends.ListAsync())!.Incoming.Single().AccountId);

        Assert.Equal(200, (await bFriends.ActAsync(FriendAction.Accept, aId)).Status);
        await aFeed.Next("friends");
        await aSocial.BeatAsync();
        Assert.Equal(aId, FriendsList.Str(await bFeed.Next("presence"), "accountId"));
        Assert.True((await bFriends.ListAsync())!.Friends.Single() is { Online: true, AccountId: var friend } && friend == aId);

        var (sent, message) = await bSocial.SendAsync(aId, "hi");
        Assert.Equal(201, sent);
        Assert.Equal("hi", FriendsList.Message(await aFeed.Next("message"))!.Body);
        Assert.Equal(new ChatSummary(bId, 1, FriendsList.Message(message!)!.Id), (await aSocial.ChatsAsync())!.Single());
        var got = (await aSocial.MessagesAsync(bId))!.Single();
        await aSocial.ReadAsync(bId, got.Id);
        Assert.Equal(got.Id, (long)(await bFeed.Next("read"))["upTo"]!);
        Assert.Equal(0, (await aSocial.ChatsAsync())!.Single().Unread);
        Assert.Equal(201, (await aSocial.SendAsync(bId, "hello")).Status);
        Assert.Equal(aId, FriendsList.Message(await bFeed.Next("message"))!.From);
        Assert.Equal(new[] { true, false }, (await bSocial.MessagesAsync(aId))!.Select(m => m.Read));

        await aSocial.SetAppearOfflineAsync(true);
        Assert.False((bool)(await bFeed.Next("presence"))["online"]!);
        Assert.True(await aSocial.AppearOfflineAsync());

        Assert.Equal(200, (await bFriends.ActAsync(FriendAction.Block, aId)).Status);
        var (refused, why) = await aSocial.SendAsync(bId, "still there?");
        Assert.Equal("friends.answer.blocked", FriendsAnswer.Key(refused, why));
        Assert.Equal(aId, (await bFriends.ListAsync())!.Blocked.Single().AccountId);
    }
}
