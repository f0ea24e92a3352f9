using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using HLauncher.Core;

namespace HLauncher.App.ViewModels;

// The friends list on the launcher's screen. Everything the UI knows is gathered by this class,
// apart from the parsing of the network answer.
//
// While the panel is open the stream is connected, and the server itself sends what happened.
// Polling stays as a safety net for when the stream is down: without it the panel would freeze
// again between clicks. In a chat, the connection check then pulls the messages.
public sealed class FriendsViewModel : ViewModelBase
{
    private Composition _composition;

    private Func<Loc> _loc;

    private Func<string, string?>? _gameName;

    // These run off the UI thread: each of them is a request to the server.
    private readonly FriendsClient _client;

    private readonly SocialClient _social;

    // The real-time stream. Friends' statuses, incoming requests and messages do not wait for
    // polling: the server sends them at once.
    private readonly FriendsStream _stream;

    // Notices about friends.
    private readonly ProfileClient _profile;

    private readonly LookPictures _pictures;

    private readonly NoticeInbox _inbox;

    private bool _showNotices;

    private Notice? _toast;
    private DispatcherTimer? _toastTimer;

    // While the stream works, no extra loop over the lists is run.
    private CancellationTokenSource? _streamStop;
    private bool _live;
    private FriendsList _list;
    private IReadOnlyList<ChatSummary> _chats;
    private string _query;
    private string _notice;

    private string _draft;
    private string _chatNotice;

    private bool _loading;
    private bool _failed;
    private bool _loaded;
    private bool _appearOffline;

    private FriendRow? _chatWith;

    private string? _me;

    private int _ticks;

    public FriendsViewModel(Composition c, Func<Loc> loc, Func<string, string?>? gameName = null)
    {
        _composition = c;
        _loc = loc;
        _gameName = gameName;
        _client = new FriendsClient(_composition.Auth);
        _social = new SocialClient(_composition.Auth);
        _stream = new FriendsStream(_composition.Auth, null);
        _profile = new ProfileClient(_composition.Auth);
        _pictures = new LookPictures(_composition);
        _inbox = new NoticeInbox();
        _list = FriendsList.Empty;
        _chats = [];
        _query = "";
        _notice = "";
        _draft = "";
        _chatNotice = "";
        Incoming = [];
        Shown = [];
        Outgoing = [];
        Blocked = [];
        Lines = [];
        NoticeRows = [];
    }

    private Loc L => _loc();

    public ObservableCollection<FriendRow> Incoming { get; }

    public ObservableCollection<FriendRow> Shown { get; }

    public ObservableCollection<FriendRow> Outgoing { get; }

    public ObservableCollection<FriendRow> Blocked { get; }

    public ObservableCollection<ChatLine> Lines { get; }

    public ObservableCollection<NoticeRow> NoticeRows { get; }

    public string NoticesTitle => L["notice.title"];

    public string NoticesEmpty => L["notice.none"];

    public bool HasNoticeRows => NoticeRows.Count > 0;

    // On the side tab: what is not read yet.
    public int UnreadNotices => _inbox.Unread;

    // On the side tab.
    public bool HasUnreadNotices => _inbox.Unread > 0;

    // More than nine would run into two digits and shift the tab, so it is cut.
    public string UnreadNoticesText => _inbox.Unread <= 9 ? _inbox.Unread.ToString(CultureInfo.InvariantCulture) : "9+";

    public bool ShowNotices
    {
        get => _showNotices;
        set
        {
            if (!Set(ref _showNotices, value)) return;
            Raise(nameof(InLists));
            if (value) ReadPassive();
        }
    }

    public string ToastText => _toast is { } t ? NoticeText(t) : "";

    public bool HasToast => _toast is not null;

    public static readonly TimeSpan ToastFor = TimeSpan.FromSeconds(6);

    public static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(15);

    public string Title => L["friends.title"];

    public string SearchHint => L["friends.search"];

    public string SearchTip => L["friends.searchTip"];

    public string SendText => L["friends.send"];

    public string IncomingTitle => L["friends.incoming"];

    public string OutgoingTitle => L["friends.outgoing"];

    public string BlockedTitle => L["friends.blocked"];

    public string AcceptText => L["friends.accept"];

    public string DeclineText => L["friends.decline"];

    public string RemoveText => L["friends.remove"];

    public string BlockText => L["friends.block"];

    public string UnblockText => L["friends.unblock"];

    public string CancelText => L["friends.cancel"];

    public string MoreText => L["friends.more"];

    public string MessageText => L["chat.open"];

    public string FailedText => L["friends.failed"];

    public string RetryText => L["friends.retry"];

    public string AppearOfflineText => L["friends.appearOffline"];

    public string BackText => L["chat.back"];

    public string DraftHint => L["chat.hint"];

    public string ChatSendText => L["chat.send"];

    public string ChatEmptyText => L["chat.empty"];

    public string Query
    {
        get => _query;
        set
        {
            if (!Set(ref _query, value)) return;
            Fill();
            Raise(nameof(CanSend));
        }
    }

    public string Notice
    {
        get => _notice;
        private set
        {
            if (!Set(ref _notice, value)) return;
            Raise(nameof(HasNotice));
        }
    }

    public bool HasNotice => Notice.Length > 0;

    public bool Loading
    {
        get => _loading;
        private set
        {
            if (!Set(ref _loading, value)) return;
            Raise(nameof(ShowLoading));
        }
    }

    // Only until the first load, so later polls do not flicker.
    public bool ShowLoading => Loading && !_loaded;

    public string LoadingText => L["friends.loading"];

    public bool Failed
    {
        get => _failed;
        private set
        {
            if (!Set(ref _failed, value)) return;
            RaiseState();
        }
    }

    public bool CanSend => Query.Trim().Length > 0;

    public bool HasIncoming => Incoming.Count > 0;

    public bool HasOutgoing => Outgoing.Count > 0;

    public bool HasBlocked => Blocked.Count > 0;

    public bool HasShown => Shown.Count > 0;

    public int IncomingCount => Incoming.Count;

    // The badge has no room for more than one digit: the same sign as the bell's above.
    public string IncomingBadge =>
        Incoming.Count <= 9 ? Incoming.Count.ToString(CultureInfo.InvariantCulture) : "9+";

    public string EmptyText => _list.Friends.Count > 0
        ? L.Format("friends.noMatch", Query.Trim())
        : L["friends.empty"];

    public bool ShowEmpty => _loaded && !Failed && Shown.Count == 0;

    // The "Appear offline" switch.
    public bool AppearOffline
    {
        get => _appearOffline;
        set
        {
            if (!Set(ref _appearOffline, value)) return;
            _ = Task.Run(() => _social.SetAppearOfflineAsync(value));
        }
    }

    public FriendRow? ChatWith
    {
        get => _chatWith;
        private set
        {
            if (!Set(ref _chatWith, value)) return;
            Raise(nameof(InChat));
            Raise(nameof(InLists));
            Raise(nameof(ChatTitle));
            Raise(nameof(ChatStatus));
            Raise(nameof(ChatBadge));
            Raise(nameof(HasChatBadge));
        }
    }

    // The chat takes the lists' place, not a separate window: closing it brings the list back as
    // it was.
    public bool InChat => ChatWith is not null;

    // The list shows only when neither a chat nor the notices are open.
    public bool InLists => ChatWith is null && !ShowNotices;

    public string ChatTitle => ChatWith?.Name ?? "";

    public string ChatStatus => ChatWith?.Status ?? "";

    public string ChatBadge => ChatWith?.Badge ?? "";

    public bool HasChatBadge => ChatWith?.Badge is not null;

    public bool ChatIsEmpty => InChat && Lines.Count == 0;

    public string Draft
    {
        get => _draft;
        set
        {
            if (!Set(ref _draft, value)) return;
            Raise(nameof(CanSendChat));
        }
    }

    public bool CanSendChat => Draft.Trim().Length > 0;

    public string ChatNotice
    {
        get => _chatNotice;
        private set
        {
            if (!Set(ref _chatNotice, value)) return;
            Raise(nameof(HasChatNotice));
        }
    }

    public bool HasChatNotice => ChatNotice.Length > 0;

    public async Task LoadAsync()
    {
        // A second call while one is in flight returns at once; stream events, ticks and actions
        // all call this, and the guard keeps their requests from overlapping.
        if (Loading) return;
        Loading = true;
        var list = await Task.Run(() => _client.ListAsync());
        var chats = await Task.Run(() => _social.ChatsAsync());
        if (_me is null)
        {
            var me = await Task.Run(() => _composition.Auth.MeAsync());
            if (me is not null) _me = me["accountId"]?.GetValue<string>();
        }

        if (await Task.Run(() => _social.AppearOfflineAsync()) is { } off)
            Set(ref _appearOffline, off, nameof(AppearOffline));

        Loading = false;

        // A failed chats request keeps the previous chats, but a failed friends list marks the
        // whole panel as failed and leaves the old lists on screen.
        Failed = list is null;
        if (list is null) return;

        _list = list;
        _chats = chats ?? _chats;
        _loaded = true;

        var (_, toasts) = await Task.Run(() => _profile.ProfileAndNotifyAsync());
        // A null from the profile call leaves the current toast setting unchanged.
        if (toasts is { } on) _inbox.Toasts = on;
        // Only notices newer than the last id the inbox already holds are asked for, so each poll
        // fetches just the tail.
        var notices = await Task.Run(() => _profile.NoticesAsync(_inbox.LastId));
        if (notices is not null) _inbox.Take(notices);

        Fill();
        Toasts();
    }

    public async Task TickAsync()
    {
        if (!_composition.Auth.HasStoredSession)
        {
            StopStream();
            return;
        }

        StartStream();

        // Ticks come every 15 seconds: the heartbeat goes on odd ticks, about every 30 seconds,
        // and the polling reload on ticks 1, 5, 9 and so on, about once a minute.
        _ticks++;
        if (_ticks % 2 == 1) await Task.Run(() => _social.BeatAsync());

        // With the stream working, polling the lists repeats the same thing. It is needed only
        // when the stream is down, and then the connection loop itself pulls the chat's messages.
        if (_live) return;
        // Reached only while the stream is down, so the open chat gets new messages from polling
        // instead of from "message" events.
        if (InChat) await PullAsync();
        if (_ticks % 4 == 1) await LoadAsync();
    }

    public void StartStream()
    {
        if (_streamStop is not null || !_composition.Auth.HasStoredSession) return;
        // The token source is captured here so callbacks from an earlier stream can check it
        // against the current one; after StopStream or a restart, their events are dropped instead
        // of touching the panel.
        var stop = _streamStop = new CancellationTokenSource();
        _ = Task.Run(() => _stream.RunAsync(
                connected => Dispatcher.UIThread.Post(() =>
                {
                    // Both callbacks are posted to the UI thread, so OnLive and OnEvent always run
                    // there and may touch the bound collections directly.
                    if (ReferenceEquals(_streamStop, stop)) OnLive(connected);
                }),
                e => Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_streamStop, stop)) OnEvent(e);
                }),
                stop.Token),
            CancellationToken.None);
    }

    public void StopStream()
    {
        // The field is cleared before cancelling, so any callback already queued sees a different
        // source and does nothing.
        var stop = _streamStop;
        _streamStop = null;
        _live = false;
        stop?.Cancel();
    }

    // The connection went down or came back. Only on a change.
    private void OnLive(bool connected)
    {
        // The stream can report the same state repeatedly; only a change reloads the lists and the
        // open chat, otherwise every reconnect attempt would refetch everything.
        if (_live == connected) return;
        _live = connected;
        if (connected) _ = LoadAsync();

        if (connected) _ = PullAsync();
    }

    private void OnEvent(SseEvent e)
    {
        try
        {
            // Events whose data is not a JSON object are ignored; malformed JSON is caught below
            // so one bad event cannot stop the stream callbacks.
            var data = JsonNode.Parse(e.Data) as JsonObject;
            if (data is null) return;

            switch (e.Name)
            {
                case "message":
                    OnMessage(data);
                    break;
                case "read":
                    OnRead(data);
                    break;

                case "friends":
                    _ = LoadAsync();
                    break;

                case "presence":
                    _list = _list.WithPresence(data);
                    Fill();
                    break;
                case "visibility":
                    if (data["appearOffline"] is JsonValue av && av.TryGetValue<bool>(out var off)) Set(ref _appearOffline, off, nameof(AppearOffline));
                    break;
                case "notice":
                    if (HLauncher.Core.Notice.Of(data) is not { } n) break;
                    _inbox.Take([n]);
                    FillNotices();
                    Toasts();
                    break;

                case "notices":
                    // The same loop handles both lists: ids under "seen" are marked with false and
                    // ids under "read" with true.
                    foreach (var (key, read) in new[] { ("seen", false), ("read", true) })
                        if (data[key] is JsonArray ids)
                            _inbox.Mark(ids.Select(i => i?.GetValue<string>()).OfType<string>().ToList(), read);
                    FillNotices();
                    break;

                case "notify":
                    if (data["toast"] is JsonValue tn && tn.TryGetValue<bool>(out var toast)) _inbox.Toasts = toast;
                    break;
            }
        }
        catch (JsonException)
        {
        }
    }

    private void OnMessage(JsonObject data)
    {
        if (FriendsList.Message(data) is not { } message) return;
        // For our own message the other party is the "to" field; otherwise it is the sender. An
        // empty result means no chat can be matched.
        var other = message.From == _me ? FriendsList.Str(data, "to") ?? "" : message.From;
        if (ChatWith?.AccountId == other)
        {
            Add([message]);

            // Only incoming messages in the open chat are marked read; our own echoes need no read
            // receipt.
            if (message.From != _me)
                _ = MarkReadAsync();
            return;
        }

        // Our own messages sent from elsewhere to a closed chat do not count as unread.
        if (message.From == _me || other.Length == 0) return;

        // The count is set by hand: the server knows it anyway, and fetching the whole list of
        // chats again to take one number is not worth it.
        var list = _chats.ToList();
        var at = list.FindIndex(s => s.AccountId == other);
        if (at < 0)
            list.Add(new ChatSummary(other, 1, message.Id));
        else
            list[at] = list[at] with { Unread = list[at].Unread + 1, LastId = message.Id };

        _chats = list;
        Fill();
    }

    private void OnRead(JsonObject data)
    {
        var chat = ChatWith;
        if (chat is null ||
            FriendsList.Str(data, "accountId") != chat.AccountId ||
            data["upTo"] is not JsonValue up ||
            !up.TryGetValue<long>(out var upTo)) return;

        // Read receipts only mark our own lines with ids up to upTo; for example upTo 42 marks
        // lines 40 and 42 but leaves 43 unread. Rows are replaced rather than changed so the
        // collection raises its change event.
        for (var i = 0; i < Lines.Count; i++)
        {
            var line = Lines[i];
            if (line.Mine && !line.Read && line.Id <= upTo)
                Lines[i] = line with { Read = true };
        }
    }

    private void Toasts()
    {
        // The id of the open chat is passed in, so a message from the person already being talked
        // to does not pop up as a toast.
        var ready = _inbox.ToToast(ChatWith?.AccountId);
        if (ready.Count == 0) return;
        var ids = ready.Select(n => n.Id).ToList();
        // Toasted notices are marked as seen, not read, locally and on the server, so the same
        // ones are not toasted again on the next load.
        _inbox.Mark(ids, false);
        _ = Task.Run(() => _profile.MarkAsync(ids, false));
        // Only the last ready notice is shown; earlier ones still appear in the notice list.
        _toast = ready[^1];
        Raise(nameof(ToastText));
        Raise(nameof(HasToast));
        _toastTimer?.Stop();
        // A fresh timer for each toast restarts the six-second countdown, and the old one is
        // stopped so it cannot close the new toast early.
        _toastTimer = new DispatcherTimer { Interval = ToastFor };
        _toastTimer.Tick += (_, _) => CloseToast();
        _toastTimer.Start();
        FillNotices();
    }

    public void CloseToast()
    {
        _toastTimer?.Stop();
        _toast = null;
        Raise(nameof(HasToast));
    }

    public async Task OpenToastAsync()
    {
        if (_toast is not { } n) return;
        CloseToast();
        await OpenNoticeAsync(n.Id);
    }

    public async Task OpenNoticeAsync(string id)
    {
        if (_inbox.Newest.FirstOrDefault(x => x.Id == id) is not { } n) return;
        Read([n.Id]);

        if (n.Type == "chat.message" &&
            n.From is { } from &&
            Shown.Concat(_list.Friends.Select(f => new FriendRow(f.AccountId, f.Username ?? L["friends.noName"], "", false, 0, null)))
                 .FirstOrDefault(r => r.AccountId == from) is { } row)
        {
            // Otherwise the chat would open behind the notices panel.
            ShowNotices = false;
            await OpenChatAsync(row);
            return;
        }

        ShowNotices = true;
    }

    // Accept and decline from the same row, without going to the list of requests.
    public async Task AnswerNoticeAsync(string id, bool accept)
    {
        if (_inbox.Newest.FirstOrDefault(x => x.Id == id) is not { From: { } from } n) return;
        Read([n.Id]);
        await ActAsync(accept ? FriendAction.Accept : FriendAction.Decline,
                       new FriendRow(from, n.FromUsername ?? "", "", false, 0, null));
    }

    private void Read(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return;
        _inbox.Mark(ids, true);
        _ = Task.Run(() => _profile.MarkAsync(ids, true));

        FillNotices();
    }

    private void ReadPassive()
    {
        var afresh = new List<string>();
        // Opening the panel marks only passive notices as read; chat messages and friend requests
        // stay unread until they are opened or answered.
        afresh.AddRange(_inbox.Newest.Where(n => !n.Read && n.Type is not ("chat.message" or "friend.request")).Select(n => n.Id));
        Read(afresh);
    }

    public string NoticeText(Notice n)
    {
        var who = n.FromUsername ?? L["friends.noName"];

        if (n.Type == "chat.message") return $"{who}: {StringOf(n.Data["body"])}";

        if (n.Type == "system" && n.Data["text"] is JsonObject text && StringOf(text[L.Language]) is { Length: > 0 } s) return s;
        var formatted = L.Format(n.TextKey, who);
        // When the key has no translation, Format returns the key itself; a generic text is shown
        // instead of the raw key.
        return formatted == n.TextKey ? L["notice.other"] : formatted;
    }

    private static string? StringOf(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private void FillNotices()
    {
        NoticeRows.Clear();
        foreach (var n in _inbox.Newest)
            NoticeRows.Add(new NoticeRow(
                n.Id,
                NoticeText(n),
                n.At.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture),
                n.Read,
                n.From,
                n.Type == "friend.request" && _list.Incoming.Any(p => p.AccountId == n.From),
                n.Type == "chat.message"));
        foreach (var p in new[] { nameof(HasNoticeRows), nameof(UnreadNotices), nameof(HasUnreadNotices), nameof(UnreadNoticesText) })
            Raise(p);
    }

    public Task SignOffAsync() => _composition.Auth.HasStoredSession ? _social.OffAsync() : Task.CompletedTask;

    // The status code decides, not the server's words: the answer can be "added" or "request
    // sent", and each needs its own text.
    public async Task SendAsync()
    {
        if (!CanSend) return;
        var name = Query.Trim();
        var (status, body) = await Task.Run(() => _client.RequestAsync(name));
        // On success the localised text takes the name as a parameter; error texts are used as
        // they are.
        Notice = status == 200 ? L.Format(FriendsAnswer.Key(status, body), name) : L[FriendsAnswer.Key(status, body)];
        if (status == 200) Query = "";
        await LoadAsync();
    }

    // A chat with someone who is no longer there does not stay on screen.
    public async Task ActAsync(FriendAction action, FriendRow row)
    {
        var (status, body) = await Task.Run(() => _client.ActAsync(action, row.AccountId));
        Notice = status == 200 ? "" : L[FriendsAnswer.Key(status, body)];
        // Removing or blocking the person in the open chat closes it, since that conversation can
        // no longer continue.
        if (ChatWith?.AccountId == row.AccountId && action is FriendAction.Remove or FriendAction.Block) CloseChat();
        await LoadAsync();
    }

    public async Task OpenChatAsync(FriendRow row)
    {
        ChatWith = row;
        // Clearing happens before the await, so lines from the previous chat never show under the
        // new title while messages load.
        Lines.Clear();
        ChatNotice = "";
        Draft = "";
        var messages = await Task.Run(() => _social.MessagesAsync(row.AccountId));
        // A chat switched or closed meanwhile keeps what it shows.
        if (ChatWith?.AccountId != row.AccountId) return;
        if (messages is null)
        {
            ChatNotice = L["chat.failed"];
            return;
        }

        Add(messages);
        await MarkReadAsync();
    }

    public void CloseChat()
    {
        ChatWith = null;
        Lines.Clear();
        Raise(nameof(ChatIsEmpty));

        // The unread count left the list, so the next round is not waited for.
        _ = LoadAsync();
    }

    public async Task SendChatAsync()
    {
        if (ChatWith is not { } chat || !CanSendChat) return;

        var (status, body) = await Task.Run(() => _social.SendAsync(chat.AccountId, Draft.Trim()));
        if (ChatWith?.AccountId != chat.AccountId) return;
        if (status == 201 && body is { } obj && FriendsList.Message(obj) is { } m)
        {
            Draft = "";
            ChatNotice = "";
            Add([m]);
            return;
        }

        ChatNotice = L[FriendsAnswer.Key(status, body)];
    }

    #region Helpers

    private async Task PullAsync()
    {
        if (ChatWith is not { } chat) return;
        // With no lines yet, 0 asks for the whole history; otherwise only messages after the last
        // shown id are fetched.
        var after = Lines.Count > 0 ? Lines[^1].Id : 0;
        var newer = await Task.Run(() => _social.MessagesAsync(chat.AccountId, after));
        if (newer is { Count: > 0 } && ChatWith?.AccountId == chat.AccountId)
        {
            Add(newer);
            await MarkReadAsync();
        }
    }

    private Task MarkReadAsync()
    {
        if (ChatWith is not { } chat || Lines.Count == 0) return Task.CompletedTask;
        // Read up to the last line's id, which assumes Lines is kept in id order; it is taken here, on the UI thread.
        var upTo = Lines[^1].Id;
        return Task.Run(() => _social.ReadAsync(chat.AccountId, upTo));
    }

    private void Add(IEnumerable<ChatMessage> messages)
    {
        // Duplicates are skipped by id, because the same message can arrive from a stream event, a
        // send reply and a pull.
        foreach (var m in messages.Where(m => Lines.All(l => l.Id != m.Id)))
            Lines.Add(new ChatLine(m.Id, m.Body, m.From == _me, m.Sent.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), m.Read));
        Raise(nameof(ChatIsEmpty));
    }

    public void LanguageChanged()
    {
        // Raising with null refreshes every bound property, so all the localised texts update at
        // once.
        Raise(null);
        Fill();
    }

    // The game's name comes from the launcher's catalog; failing that, what the server sent.
    public string StatusOf(FriendEntry f)
    {
        if (!f.Online) return L["presence.offline"];
        if (f.Game is not { } game) return L["presence.online"];
        // Order: the launcher catalogue name, then the server's title, then the raw game id.
        var name = _gameName?.Invoke(game) ?? f.Title ?? game;
        return L.Format("presence.playing", name);
    }

    private void Fill()
    {
        Replace(Incoming, _list.Incoming);

        Shown.Clear();
        foreach (var f in _list.Matching(Query))
            Shown.Add(new FriendRow(f.AccountId, f.Username ?? L["friends.noName"], StatusOf(f), f.Online,
                _chats.FirstOrDefault(s => s.AccountId == f.AccountId)?.Unread ?? 0,
                MembershipTier.Label(f.Tier))
            {
                Picture = _pictures.Get(f.Card.AvatarUrl, Fill),
                FramePicture = _pictures.Get(f.Card.FrameUrl, Fill)
            });

        Replace(Outgoing, _list.Outgoing);
        Replace(Blocked, _list.Blocked);

        // The open chat's row is replaced with one from the fresh list so its status stays
        // current; its unread count is forced to 0 because the chat is on screen.
        if (ChatWith is { } open &&
            Shown.FirstOrDefault(r => r.AccountId == open.AccountId) is { } row)
            ChatWith = row with { Unread = 0 };
        // A chat with someone no longer a friend (removed or blocked, by either side) closes.
        else if (ChatWith is { } gone && _list.Friends.All(f => f.AccountId != gone.AccountId)) CloseChat();

        FillNotices();
        RaiseState();
    }

    private void Replace(ObservableCollection<FriendRow> target, IEnumerable<FriendEntry> rows)
    {
        target.Clear();
        foreach (var f in rows)
            target.Add(new FriendRow(f.AccountId, f.Username ?? L["friends.noName"], "", false, 0, null)
            {
                Picture = _pictures.Get(f.Card.AvatarUrl, Fill),
                FramePicture = _pictures.Get(f.Card.FrameUrl, Fill)
            });
    }

    private void RaiseState()
    {
        foreach (var p in new[]
                 {
                     nameof(HasIncoming), nameof(HasOutgoing), nameof(HasBlocked), nameof(HasShown),
                     nameof(IncomingCount), nameof(IncomingBadge), nameof(EmptyText), nameof(ShowEmpty)
                 })
            Raise(p);
    }

    #endregion
}
