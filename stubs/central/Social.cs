// Part of the central service's stand-in: friends, blocks, presence, chats, notices, the live feed and the looks,
// kept in social.json of the data folder (presence and feeds in memory). Every call needs the bearer; 401 without.
//   GET  friends                       200 {friends, incoming, outgoing, blocked}: lists of
//                                      {accountId, username, online, game, title, tier, card {avatarId, avatarUrl, frameId, frameUrl}}
//   POST friends/requests {username}   200 {state: "sent" | "accepted" (their request was waiting)}
//                                      | 404 notFound | 400 self | 403 blocked | 409 already
//   POST friends/{id}/{action}         accept, decline, cancel (a request, or a friendship), remove, block, unblock:
//                                      200 {} | 404 notFound; a request or a message writes a notice for the other;
//                                      accept, decline and cancel read the request's notice
//   GET  friends/stream                text/event-stream, a ": ping" comment every 20 s; events (data JSON):
//                                      friends {} (lists changed), presence {accountId, online, game, title},
//                                      message {id, from, to, body, sent}, read {accountId (the reader), upTo},
//                                      visibility {appearOffline}, notice {a notice}, notices {seen | read: [ids]}
//   GET  presence                      200 {appearOffline};  PUT presence {appearOffline} 200
//   POST presence/beat, presence/off   200; online = a beat in the last 90 s and not appearing offline
//   GET  chats                         200 [{accountId, unread, lastId}]
//   GET  chats/{id}/messages?after=N   200 [message + read (one's own, read by the other)], oldest first
//   POST chats/{id}/messages {body}    201 message | 403 blocked (not friends) | 400 failed (empty or too long)
//   POST chats/{id}/read {upTo}        200; the reader's chat.message notices of the messages read become read
//   GET  notices?after=ID              200 [{id, type, from, fromUsername, read, seen, at, data}]; types friend.request,
//                                      friend.accepted, chat.message (data {body})
//   POST notices/mark {ids, read}      200 (read false: seen)
//   GET  looks                         200 [{id, kind, small, unlock {kind: open | membership | friends | event | game, value}}]
//   GET  looks/{id}.png                the picture (from looks/ beside the stand-in)
//   GET  profile                       200 {card, wearable: [ids], toasts}
//   PUT  profile/{avatar|frame} {id}   200 {card} | 403 locked | 404 notFound; a null id takes the look off
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Central;

public sealed class SocialState
{
    /// <summary>Kind "request" (From asks To), "friend" or "block" (From blocks To).</summary>
    public List<Link> Links { get; set; } = [];
    public List<Message> Messages { get; set; } = [];
    /// <summary>"reader>other": the last message id the reader has read from the other.</summary>
    public Dictionary<string, long> ReadUpTo { get; set; } = [];
    public List<Note> Notices { get; set; } = [];
    /// <summary>Account id to [avatar, frame].</summary>
    public Dictionary<string, string?[]> Worn { get; set; } = [];
    public HashSet<string> Hidden { get; set; } = [];
    public long NextId { get; set; } = 1;
}

public sealed record Link(string From, string To, string Kind);
public sealed record Message(long Id, string From, string To, string Body, DateTimeOffset Sent);

public sealed class Note
{
    public long Id { get; set; }
    public string To { get; set; } = "";
    public string Type { get; set; } = "";
    public string? From { get; set; }
    public string? FromUsername { get; set; }
    public DateTimeOffset At { get; set; }
    public JsonObject Data { get; set; } = [];
    public bool Seen { get; set; }
    public bool Read { get; set; }
}

public sealed class Social
{
    const string Store = "social.json";
    static readonly TimeSpan BeatLife = TimeSpan.FromSeconds(90);
    // Open looks anyone may wear; the others by their unlock rule (event and game ones never, here).
    static readonly (string Id, string Kind, string Unlock, string? Value)[] Catalog =
    [
        ("fox", "avatar", "open", null), ("owl", "avatar", "open", null), ("crown", "avatar", "membership", "vip"),
        ("pair", "avatar", "friends", "Have a friend on your list."),
        ("silver", "frame", "open", null), ("gold", "frame", "membership", "vip"), ("winter", "frame", "event", "Winter Festival"),
        ("cogito", "frame", "game", "Cogito"),
    ];

    readonly Lock gate = new();
    readonly DataFolder data;
    readonly Accounts accounts;
    readonly SocialState state;
    readonly Dictionary<string, DateTimeOffset> beats = [];
    readonly HashSet<string> shownOnline = [];
    readonly Dictionary<string, List<Channel<string>>> feeds = [];
    readonly Timer sweep;

    Social(DataFolder data, Accounts accounts)
    {
        this.data = data;
        this.accounts = accounts;
        state = data.Load<SocialState>(Store);
        sweep = new Timer(_ => { lock (gate) Presence(); }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public static void Map(WebApplication app, DataFolder data, Accounts accounts)
    {
        var s = new Social(data, accounts);
        app.MapGet("/friends", (HttpRequest r) => s.As(r, me => Results.Json(s.Lists(r, me))));
        app.MapPost("/friends/requests", async (HttpRequest r) =>
        {
            string name = Accounts.Str(await Accounts.Body(r), "username").Trim();
            return s.As(r, me => s.Request(me, name));
        });
        app.MapPost("/friends/{id}/{action}", (HttpRequest r, string id, string action) => s.As(r, me => s.Act(me, id, action)));
        app.MapGet("/friends/stream", s.Stream);
        app.MapGet("/presence", (HttpRequest r) => s.As(r, me => Results.Json(new { appearOffline = s.state.Hidden.Contains(me.Id) })));
        app.MapPut("/presence", async (HttpRequest r) =>
        {
            bool hide = (await Accounts.Body(r))["appearOffline"] is JsonValue v && v.TryGetValue(out bool b) && b;
            return s.As(r, me =>
            {
                if (hide) s.state.Hidden.Add(me.Id); else s.state.Hidden.Remove(me.Id);
                s.Save();
                s.Push(me.Id, "visibility", new JsonObject { ["appearOffline"] = hide });
                s.Presence();
                return Ok;
            });
        });
        app.MapPost("/presence/beat", (HttpRequest r) => s.As(r, me => { s.beats[me.Id] = DateTimeOffset.UtcNow; s.Presence(); return Ok; }));
        app.MapPost("/presence/off", (HttpRequest r) => s.As(r, me => { s.beats.Remove(me.Id); s.Presence(); return Ok; }));
        app.MapGet("/chats", (HttpRequest r) => s.As(r, me => Results.Json(s.Chats(me))));
        app.MapGet("/chats/{id}/messages", (HttpRequest r, string id, long? after) => s.As(r, me => Results.Json(
            s.state.Messages.Where(m => m.Id > (after ?? 0) && Between(m, me.Id, id)).Select(m =>
            {
                // Own messages carry whether the other has read them, so a reopened chat keeps its ticks.
                var j = Json(m);
                j["read"] = m.From == me.Id && m.Id <= s.state.ReadUpTo.GetValueOrDefault(id + ">" + me.Id);
                return j;
            }).ToList())));
        app.MapPost("/chats/{id}/messages", async (HttpRequest r, string id) =>
        {
            string body = Accounts.Str(await Accounts.Body(r), "body").Trim();
            return s.As(r, me => s.Send(me, id, body));
        });
        app.MapPost("/chats/{id}/read", async (HttpRequest r, string id) =>
        {
            long upTo = (await Accounts.Body(r))["upTo"] is JsonValue v && v.TryGetValue(out long n) ? n : 0;
            return s.As(r, me =>
            {
                string key = me.Id + ">" + id;
                s.state.ReadUpTo[key] = Math.Max(upTo, s.state.ReadUpTo.GetValueOrDefault(key));
                s.Save();
                s.Push(id, "read", new JsonObject { ["accountId"] = me.Id, ["upTo"] = s.state.ReadUpTo[key] });
                // A message's notice is written just after it, so its id is the message's plus one.
                s.ReadNotices(me.Id, n => n.Type == "chat.message" && n.From == id && n.Id - 1 <= s.state.ReadUpTo[key]);
                return Ok;
            });
        });
        app.MapGet("/notices", (HttpRequest r, string? after) => s.As(r, me =>
        {
            long from = long.TryParse(after, out long n) ? n : 0;
            return Results.Json(s.state.Notices.Where(x => x.To == me.Id && x.Id > from).Select(Json).ToList());
        }));
        app.MapPost("/notices/mark", async (HttpRequest r) =>
        {
            var b = await Accounts.Body(r);
            bool read = b["read"] is JsonValue v && v.TryGetValue(out bool x) && x;
            var ids = (b["ids"] as JsonArray ?? []).Select(i => i is JsonValue iv && iv.TryGetValue(out string? t) ? t : null).OfType<string>().ToList();
            return s.As(r, me =>
            {
                s.Mark(me.Id, ids, read);
                return Ok;
            });
        });
        app.MapGet("/looks", (HttpRequest r) => s.As(r, me => Results.Json(Catalog.Select(l => new
        {
            id = l.Id, kind = l.Kind, small = Picture(r, l.Id), unlock = new { kind = l.Unlock, value = l.Value },
        }))));
        app.MapGet("/looks/{file}", (string file) =>
        {
            string path = Path.Combine(AppContext.BaseDirectory, "looks", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });
        app.MapGet("/profile", (HttpRequest r) => s.As(r, me => Results.Json(new
        {
            card = s.Card(r, me.Id), wearable = s.Wearable(me).ToList(), toasts = true,
        })));
        app.MapPut("/profile/{kind}", async (HttpRequest r, string kind) =>
        {
            string? id = (await Accounts.Body(r))["id"] is JsonValue v && v.TryGetValue(out string? t) ? t : null;
            return s.As(r, me => s.Wear(r, me, kind, id));
        });
    }

    /// <summary>Runs <paramref name="f"/> for the bearer's account under the lock; 401 without one.</summary>
    IResult As(HttpRequest r, Func<Account, IResult> f)
    {
        if (accounts.Bearer(r) is not { } me) return new Refusal(401, "signIn", "Sign in first.");
        lock (gate) return f(me);
    }

    JsonObject Lists(HttpRequest r, Account me)
    {
        JsonArray Of(IEnumerable<string> ids, bool presence) => [.. ids.Select(id => (JsonNode)Entry(r, id, presence))];
        return new()
        {
            ["friends"] = Of(Friends(me.Id), true),
            ["incoming"] = Of(state.Links.Where(l => l.Kind == "request" && l.To == me.Id).Select(l => l.From), false),
            ["outgoing"] = Of(state.Links.Where(l => l.Kind == "request" && l.From == me.Id).Select(l => l.To), false),
            ["blocked"] = Of(state.Links.Where(l => l.Kind == "block" && l.From == me.Id).Select(l => l.To), false),
        };
    }

    JsonObject Entry(HttpRequest r, string id, bool presence)
    {
        var a = accounts.Lookup(x => x.Id == id);
        return new()
        {
            ["accountId"] = id, ["username"] = a?.Username, ["online"] = presence && Online(id), ["game"] = null, ["title"] = null,
            ["tier"] = a == null ? null : Tier(a), ["card"] = Card(r, id),
        };
    }

    IResult Request(Account me, string name)
    {
        if (accounts.Lookup(a => a.Username.Equals(name, StringComparison.OrdinalIgnoreCase)) is not { } to)
            return new Refusal(404, "notFound", "No user with that name.");
        if (to.Id == me.Id) return new Refusal(400, "self", "That is you.");
        if (Has(me.Id, to.Id, "block") || Has(to.Id, me.Id, "block")) return new Refusal(403, "blocked", "A block is in the way.");
        if (Has(me.Id, to.Id, "friend") || Has(to.Id, me.Id, "friend") || Has(me.Id, to.Id, "request"))
            return new Refusal(409, "already", "Already friends, or asked.");
        if (Has(to.Id, me.Id, "request"))
        {
            Act(me, to.Id, "accept");
            return Results.Json(new { state = "accepted" });
        }
        state.Links.Add(new(me.Id, to.Id, "request"));
        Notify(to.Id, "friend.request", me);
        Changed(me.Id, to.Id);
        return Results.Json(new { state = "sent" });
    }

    IResult Act(Account me, string other, string action)
    {
        var theirs = new Link(other, me.Id, "request");
        bool done = action switch
        {
            "accept" => state.Links.Remove(theirs) && Add(new(other, me.Id, "friend")),
            "decline" => state.Links.Remove(theirs),
            "cancel" => state.Links.RemoveAll(l => l == new Link(me.Id, other, "request") || IsFriend(l, me.Id, other)) > 0,
            "remove" => state.Links.RemoveAll(l => IsFriend(l, me.Id, other)) > 0,
            "block" => Block(me.Id, other),
            "unblock" => state.Links.Remove(new(me.Id, other, "block")),
            _ => false,
        };
        if (!done) return new Refusal(404, "notFound", "Nothing to do.");
        if (action == "accept") Notify(other, "friend.accepted", me);
        if (action is "accept" or "decline") ReadNotices(me.Id, n => n.Type == "friend.request" && n.From == other);
        if (action == "cancel") ReadNotices(other, n => n.Type == "friend.request" && n.From == me.Id);
        Changed(me.Id, other);
        return Ok;
    }

    /// <summary>Ends any friendship or request between the two, and blocks.</summary>
    bool Block(string me, string other)
    {
        if (other == me || accounts.Lookup(a => a.Id == other) == null) return false;
        state.Links.RemoveAll(l => l.Kind != "block" && (l.From == other && l.To == me || l.From == me && l.To == other));
        return Has(me, other, "block") || Add(new(me, other, "block"));
    }

    bool Add(Link l)
    {
        state.Links.Add(l);
        return true;
    }

    IResult Send(Account me, string to, string body)
    {
        if (!Friends(me.Id).Contains(to)) return new Refusal(403, "blocked", "Only friends can chat.");
        if (body.Length is 0 or > 2000) return new Refusal(400, "failed", "A message has 1 to 2000 characters.");
        var m = new Message(state.NextId++, me.Id, to, body, DateTimeOffset.UtcNow);
        state.Messages.Add(m);
        Notify(to, "chat.message", me, new JsonObject { ["body"] = body });
        Push(to, "message", Json(m));
        Push(me.Id, "message", Json(m));
        return Results.Json(Json(m), statusCode: 201);
    }

    IResult Wear(HttpRequest r, Account me, string kind, string? id)
    {
        int slot = kind switch { "avatar" => 0, "frame" => 1, _ => -1 };
        if (slot < 0 || id != null && !Catalog.Any(l => l.Id == id && l.Kind == kind)) return new Refusal(404, "notFound", "No such look.");
        if (id != null && !Wearable(me).Contains(id)) return new Refusal(403, "locked", "That look is locked.");
        var worn = state.Worn.TryGetValue(me.Id, out var w) ? w : state.Worn[me.Id] = new string?[2];
        worn[slot] = id;
        Save();
        foreach (string f in Friends(me.Id)) Push(f, "friends", []);
        return Results.Json(new { card = Card(r, me.Id) });
    }

    List<object> Chats(Account me) =>
    [
        .. state.Messages.Where(m => m.From == me.Id || m.To == me.Id).GroupBy(m => m.From == me.Id ? m.To : m.From).Select(g => new
        {
            accountId = g.Key,
            unread = g.Count(m => m.From == g.Key && m.Id > state.ReadUpTo.GetValueOrDefault(me.Id + ">" + g.Key)),
            lastId = g.Max(m => m.Id),
        }),
    ];

    IEnumerable<string> Wearable(Account me)
    {
        string? tier = Tier(me);
        return Catalog.Where(l => l.Unlock switch
        {
            "open" => true,
            "membership" => tier == l.Value || tier == "vipplus",
            "friends" => Friends(me.Id).Any(),
            _ => false,
        }).Select(l => l.Id);
    }

    async Task Stream(HttpContext c)
    {
        if (accounts.Bearer(c.Request) is not { } me)
        {
            await new Refusal(401, "signIn", "Sign in first.").ExecuteAsync(c);
            return;
        }
        var feed = Channel.CreateUnbounded<string>();
        lock (gate) (feeds.TryGetValue(me.Id, out var l) ? l : feeds[me.Id] = []).Add(feed);
        try
        {
            c.Response.ContentType = "text/event-stream";
            c.Response.Headers.CacheControl = "no-cache";
            await c.Response.WriteAsync(": hello\n\n", c.RequestAborted);
            await c.Response.Body.FlushAsync(c.RequestAborted);
            while (true)
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted);
                wait.CancelAfter(TimeSpan.FromSeconds(20));
                string text;
                try { text = await feed.Reader.ReadAsync(wait.Token); }
                catch (OperationCanceledException) when (!c.RequestAborted.IsCancellationRequested) { text = ": ping\n\n"; }
                await c.Response.WriteAsync(text, c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }
        finally { lock (gate) feeds[me.Id].Remove(feed); }
    }

    void Push(string to, string name, JsonObject json)
    {
        if (feeds.TryGetValue(to, out var list))
            foreach (var feed in list) feed.Writer.TryWrite($"event: {name}\ndata: {json.ToJsonString()}\n\n");
    }

    void Notify(string to, string type, Account from, JsonObject? extra = null)
    {
        var n = new Note
        {
            Id = state.NextId++, To = to, Type = type, From = from.Id, FromUsername = from.Username, At = DateTimeOffset.UtcNow,
            Data = extra ?? [],
        };
        state.Notices.Add(n);
        Save();
        Push(to, "notice", Json(n));
    }

    /// <summary>Marks the owner's notices as seen (<paramref name="read"/> false) or read, and tells the owner.</summary>
    void Mark(string to, List<string> ids, bool read)
    {
        foreach (var n in state.Notices.Where(n => n.To == to && ids.Contains(n.Id.ToString())))
            (n.Seen, n.Read) = (true, n.Read || read);
        Save();
        Push(to, "notices", new JsonObject { [read ? "read" : "seen"] = new JsonArray([.. ids.Select(i => (JsonNode?)i)]) });
    }

    /// <summary>Marks as read the owner's unread notices that <paramref name="which"/> picks, if any.</summary>
    void ReadNotices(string to, Func<Note, bool> which)
    {
        var ids = state.Notices.Where(n => n.To == to && !n.Read && which(n)).Select(n => n.Id.ToString()).ToList();
        if (ids.Count > 0) Mark(to, ids, true);
    }

    /// <summary>Saves and tells both sides their lists changed.</summary>
    void Changed(string a, string b)
    {
        Save();
        Push(a, "friends", []);
        Push(b, "friends", []);
    }

    /// <summary>Tells friends of every change of online state since the last look.</summary>
    void Presence()
    {
        foreach (string id in beats.Keys.Union(shownOnline).ToList())
        {
            bool online = Online(id);
            if (online == shownOnline.Contains(id)) continue;
            if (online) shownOnline.Add(id); else shownOnline.Remove(id);
            foreach (string f in Friends(id))
                Push(f, "presence", new JsonObject { ["accountId"] = id, ["online"] = online, ["game"] = null, ["title"] = null });
        }
    }

    bool Online(string id) => beats.TryGetValue(id, out var at) && at > DateTimeOffset.UtcNow - BeatLife && !state.Hidden.Contains(id);

    IEnumerable<string> Friends(string id) =>
        state.Links.Where(l => l.Kind == "friend" && (l.From == id || l.To == id)).Select(l => l.From == id ? l.To : l.From);

    bool Has(string from, string to, string kind) => state.Links.Contains(new Link(from, to, kind));
    static bool IsFriend(Link l, string a, string b) => l.Kind == "friend" && (l == new Link(a, b, "friend") || l == new Link(b, a, "friend"));
    static bool Between(Message m, string a, string b) => m.From == a && m.To == b || m.From == b && m.To == a;

    JsonObject Card(HttpRequest r, string id)
    {
        var worn = state.Worn.GetValueOrDefault(id) ?? new string?[2];
        return new()
        {
            ["avatarId"] = worn[0], ["avatarUrl"] = worn[0] == null ? null : Picture(r, worn[0]!),
            ["frameId"] = worn[1], ["frameUrl"] = worn[1] == null ? null : Picture(r, worn[1]!),
        };
    }

    static string? Tier(Account a) => a.Subscription?["active"] is JsonValue v && v.TryGetValue(out bool on) && on
        ? a.Subscription["tier"] is JsonValue t && t.TryGetValue(out string? s) ? s : null : null;
    static string Picture(HttpRequest r, string id) => $"{r.Scheme}://{r.Host}/looks/{id}.png";
    static JsonObject Json(Message m) => new()
    {
        ["id"] = m.Id, ["from"] = m.From, ["to"] = m.To, ["body"] = m.Body, ["sent"] = m.Sent.ToString("O"),
    };
    static JsonObject Json(Note n) => new()
    {
        ["id"] = n.Id.ToString(), ["type"] = n.Type, ["from"] = n.From, ["fromUsername"] = n.FromUsername, ["read"] = n.Read,
        ["seen"] = n.Seen, ["at"] = n.At.ToString("O"), ["data"] = n.Data.DeepClone(),
    };
    static readonly IResult Ok = Results.Json(new { });
    void Save() => data.Save(Store, state);
}
