/*
 * Drives the launcher's main window: it refreshes the catalog snapshot, builds one card per
 * catalog game with its actions, and runs play, install, update, repair, adoption and uninstall,
 * reporting each result through StatusLine. LoadAsync is the hub: most actions end by calling it,
 * and it rebuilds Cards while reusing the card objects of games in the working set so their
 * progress survives. Callers start the watch loops (background runs, integrity passes, update
 * checks, running games) with a token, and each repeats until that token is cancelled. Loaded
 * completes after the first LoadAsync, and RunCommandAsync and RefreshAccountAsync wait for or
 * check it. News state (hero, small cards, unseen counts) is recomputed from the snapshot's
 * announcements and the selected card, with seen ids stored in settings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using Avalonia.Media.Imaging;
using HLauncher.Core;
using HLauncher.Core.Steam;
using HLauncher.Core.Windows;
using HLauncher.Manifest;

namespace HLauncher.App.ViewModels;

public sealed partial class MainViewModel(
    Composition c,
    Func<Loc> loc,
    Func<string, Task<bool>>? confirm = null,
    Func<Task<string?>>? pickFolder = null) : ViewModelBase
{
    /// <summary>
    /// Pause before each CheckBackgroundAsync round; the loop waits first, so the first check comes
    /// one full minute after the watch starts.
    /// </summary>
    public static readonly TimeSpan BackgroundCheckEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Longest wait in FinishBackgroundAsync for a background run to stop; on timeout only a
    /// warning is logged, and the caller goes on, for example to launch the game.
    /// </summary>
    public static readonly TimeSpan BackgroundFinishLimit = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Pause after each integrity pass; WatchIntegrityAsync runs its first pass at once and then
    /// waits this long.
    /// </summary>
    public static readonly TimeSpan IntegrityPassEvery = TimeSpan.FromHours(24);

    /// <summary>
    /// Replaced as a whole by LoadAsync, in catalog order; cards of games being installed, updated
    /// or repaired are the same objects carried over.
    /// </summary>
    public ObservableCollection<GameCardViewModel> Cards { get; } = [];
    Composition composition = c;
    /// <summary>
    /// Called on every L access, so text always comes from the current language.
    /// </summary>
    Func<Loc> loc = loc;
    /// <summary>
    /// When confirm is null, Uninstall does nothing, because it cannot ask.
    /// </summary>
    Func<string, Task<bool>>? confirm = confirm;
    /// <summary>
    /// When pickFolder is null, BuildCard offers no adopt action.
    /// </summary>
    Func<Task<string?>>? pickFolder = pickFolder;
    /// <summary>
    /// Pause before each WatchUpdatesAsync round, so the first automatic check comes ten minutes
    /// after start.
    /// </summary>
    public static readonly TimeSpan UpdateCheckEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// RefreshAccountAsync ignores calls made within 20 seconds of the previous one.
    /// </summary>
    static readonly TimeSpan AccountReadGap = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Relaunch polls for the old game process every 500 ms, up to GameCloseSteps times: 60 × 500
    /// ms, so at most about 30 seconds.
    /// </summary>
    static readonly TimeSpan GameCloseStep = TimeSpan.FromMilliseconds(500);
    const int GameCloseSteps = 60;
    public static readonly TimeSpan RunningCheckEvery = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The local function shadows ct with the same token. Each round waits first, then runs the
    /// check on the thread pool. Failures other than cancellation are logged and the loop goes on.
    /// Cancelling ct ends the task as completed, not faulted.
    /// </summary>
    public Task WatchBackgroundAsync(CancellationToken ct)
    {
        return WatchBackgroundCore(ct);

        async Task WatchBackgroundCore(CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(BackgroundCheckEvery, ct);
                    // Task.Run keeps the settings, process and HTTP work of the check off the
                    // caller's context.
                    try { await Task.Run(() => CheckBackgroundAsync(ct), ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { composition.Log.Warn("background.watch.failed", ex); }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Goes through every install once per round. A game whose background run is already owned is
    /// judged only by its setting and whether the user is busy (running passed as false), and its
    /// run is stopped if ShouldRun says no. Any other game must pass ShouldRun with its real
    /// process state, have a stored plan and an open window, and not have spent that window before
    /// a run starts.
    /// </summary>
    async Task CheckBackgroundAsync(CancellationToken ct)
    {
        var settings = composition.Settings.Load();
        var busy = composition.Platform.UserBusy();
        // The night window is fetched lazily, at most once per round and only when some game gets
        // that far; a null result is not retried, so the remaining games all skip this round.
        var checkedClock = false;
        DateTimeOffset? clock = null;
        foreach (var game in composition.Installs.All())
        {
            var enabled = settings.BackgroundOn(game.Game);
            if (composition.Background.Owns(game.Game))
            {
                if (!BackgroundRuns.ShouldRun(enabled, firstStarted: true, running: false, busy))
                     composition.Background.Stop(game.Game);
                continue;
            }
            if (!BackgroundRuns.ShouldRun(enabled, firstStarted: true, composition.Platform.IsProcessRunningFrom(game.InstallDir), busy))
                continue;
            // No stored plan for the game means no background run.
            var plan = BackgroundRuns.Read(BackgroundRuns.PlanPath(composition.Paths, game.Game), game);
            if (plan is null) continue;
            if (!checkedClock)
            {
                clock = await BackgroundRuns.NightOpenAsync(composition.Http, composition.Auth.Central, ct);
                checkedClock = true;
            }
            if (clock is not { } window) continue;
            // A game that has already used this window is not started again in it.
            if (composition.Background.Spent(game.Game, window)) continue;
            composition.Background.Start(game.Game, plan, window);
        }
    }

    /// <summary>
    /// Finishes runs one game after another, each waiting up to BackgroundFinishLimit, so three
    /// owned runs that hang could hold the caller for about six minutes.
    /// </summary>
    public async Task FinishAllBackgroundAsync()
    {
        foreach (var game in composition.Installs.All())
            await FinishBackgroundAsync(game.Game);
    }

    /// <summary>
    /// Returns null for games without background support, so BuildCard adds no toggle for them. The
    /// action flips the stored setting for this game. IsOn and Detail read settings and the last
    /// run each time they are asked.
    /// </summary>
    CardAction? BackgroundSwitch(string gameId)
    {
        if (!composition.Background.Supported(gameId)) return null;
        return new CardAction(L["game.background"], () =>
        {
            var settings = composition.Settings.Load();
            // Installed games that support background runs go to WithBackground together with the
            // flipped value.
            var supported = composition.Installs.All().Select(g => g.Game).Where(composition.Background.Supported);
            composition.Settings.Save(settings.WithBackground(gameId, !settings.BackgroundOn(gameId), supported));
            return Task.CompletedTask;
        }, IsOn: () => composition.Settings.Load().BackgroundOn(gameId), Detail: () => BackgroundSummary(gameId));
    }

    /// <summary>
    /// Picks one line from the last run. No run gives "none". A non-zero exit code the user did not
    /// ask for gives "failed". A run without GameMinutes gives "ran". Otherwise it gives "advanced"
    /// with hours and minutes: for example, 135 minutes becomes 2 and 15 through minutes / 60 and
    /// minutes % 60.
    /// </summary>
    public string BackgroundSummary(string gameId)
    {
        var last = composition.Background.Last(gameId);
        if (last is null) return L["game.backgroundNone"];
        // Local time in a fixed day.month hour:minute pattern, formatted with the invariant
        // culture so it never follows the system culture.
        var when = last.Started.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
        if (last.ExitCode != 0 && !last.Asked) return L.Format("game.backgroundFailed", when);
        if (last.GameMinutes is not { } minutes) return L.Format("game.backgroundRan", when);
        return L.Format("game.backgroundAdvanced", when, minutes / 60, minutes % 60);
    }

    /// <summary>
    /// Does nothing unless this launcher owns a run for the game. The wait cannot be cancelled and
    /// is bounded only by BackgroundFinishLimit.
    /// </summary>
    async Task FinishBackgroundAsync(string gameId)
    {
        if (!composition.Background.Owns(gameId)) return;
        StatusLine = L["status.backgroundFinishing"];
        if (!await composition.Background.StopAndWaitAsync(gameId, BackgroundFinishLimit, CancellationToken.None))
            composition.Log.Warn("background.finish.timeout " + gameId, null);
    }

    /// <summary>
    /// How long EndUpdateCheckAsync leaves the result text up before clearing Checking.
    /// </summary>
    public static readonly TimeSpan CheckResultShownFor = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The single account page that every subscribe action opens.
    /// </summary>
    public const string SubscriptionUrl = "https://account.launcher.example/account";
    /// <summary>
    /// Cap on stored seen news ids; MarkSeen keeps only the last 200 of its ordered list.
    /// </summary>
    public const int MaxSeenNews = 200;
    /// <summary>
    /// Status lines longer than this go to LongStatus and the problem strip: a 61-character line
    /// leaves ShortStatus empty, and a 60-character line stays in ShortStatus.
    /// </summary>
    public const int ShortStatusMax = 60;
    /// <summary>
    /// Announcements of this kind sort first in ActiveNews and show no day.
    /// </summary>
    public const string PinnedKind = "pinned";

    /// <summary>
    /// Set by each LoadAsync from the current maintenance announcements; null when none applies.
    /// </summary>
    public string? Banner { get; private set => Set(ref field, value); }

    public string StatusLine
    {
        get;
        // Set returns true only when the value changed, and only then are the dependent status
        // properties raised.
        set { if (Set(ref field, value)) { Raise(nameof(ShortStatus)); Raise(nameof(LongStatus)); Raise(nameof(ShowProblemStrip)); } }
    } = "";

    /// <summary>
    /// Counts as offline before any snapshot exists, as well as when the snapshot came from cache.
    /// </summary>
    public bool Offline => snapshot?.FromCache ?? true;

    /// <summary>
    /// Completes when the first LoadAsync ends, even if it threw, because the result is set in its
    /// finally block.
    /// </summary>
    public Task Loaded => loaded.Task;

    /// <summary>
    /// True only before the first load ends and while no card exists; NoGames is its counterpart
    /// after loading.
    /// </summary>
    public bool IsLoading => !loaded.Task.IsCompleted && Cards.Count == 0;

    public bool NoGames => loaded.Task.IsCompleted && Cards.Count == 0;

    /// <summary>
    /// Hidden when NoGames is true, so an empty catalog never shows both the empty view and the
    /// strip.
    /// </summary>
    public bool ShowProblemStrip => LongStatus is not null && !NoGames;

    void RaiseLoaded() { Raise(nameof(IsLoading)); Raise(nameof(NoGames)); Raise(nameof(ShowProblemStrip)); }
    /// <summary>
    /// Null until the first LoadAsync, then replaced by each reload; news, offline state and
    /// command lookup all read it.
    /// </summary>
    CatalogSnapshot? snapshot;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Loaded does not run inline inside
    /// LoadAsync's finally block.
    /// </summary>
    readonly TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Game ids marked by a launch that reports repair, a failed adoption check or a damaged
    /// integrity pass. A finished install or a clean adoption removes them. BuildCard reads the set
    /// for the card's status and dot.
    /// </summary>
    readonly HashSet<string> needsRepair = new(StringComparer.Ordinal);
    /// <summary>
    /// Last planning result per game: true means an update is available. PlayAsync,
    /// EndUpdateCheckAsync and WatchUpdatesAsync read it.
    /// </summary>
    readonly Dictionary<string, bool> updates = new(StringComparer.Ordinal);
    /// <summary>
    /// Games with an install, update or repair in progress. LoadAsync keeps their existing card
    /// objects instead of building new ones, so progress and busy buttons are not reset mid-run.
    /// </summary>
    readonly HashSet<string> working = new(StringComparer.Ordinal);
    /// <summary>
    /// Selected game id. It outlives card rebuilds and is filled from LastPlayed only while still
    /// null.
    /// </summary>
    string? selected;
    /// <summary>
    /// MinValue lets the first RefreshAccountAsync pass the 20-second gap check.
    /// </summary>
    DateTimeOffset accountReadAt = DateTimeOffset.MinValue;
    /// <summary>
    /// The problem text LoadAsync last wrote to StatusLine, kept so a later clean load clears the
    /// status only if that text is still showing.
    /// </summary>
    string? loadProblem;

    /// <summary>
    /// Starts completed and is replaced on each load by the task that loads that load's icons and
    /// heroes.
    /// </summary>
    public Task IconsLoaded { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Null when no snapshot exists or the id is not in the catalog.
    /// </summary>
    public string? GameName(string id)
        => snapshot?.Catalog.Games.FirstOrDefault(g => g.Id == id) is { } game ? L.Pick(game.Name) : null;

    /// <summary>
    /// Builds a new ordinal set on each call; empty before the first snapshot.
    /// </summary>
    public IReadOnlySet<string> CatalogIds
        => (snapshot?.Catalog.Games.Select(g => g.Id) ?? []).ToHashSet(StringComparer.Ordinal);

    Loc L => loc();

    public string SettingsText => L["btn.settings"];
    public string SignOutText => L["account.signOut"];
    public string AccountButtonText => L["btn.account"];
    public string VerifyText => L["account.verifyBanner"];
    public string VerifyResendText => L["account.verifyResend"];

    public bool SignedIn => composition.Auth.HasStoredSession;
    public bool SignedOut => !SignedIn;
    /// <summary>
    /// True only for a signed-in account whose pending steps include "verifyEmail".
    /// </summary>
    public bool NeedsVerify => SignedIn && composition.Auth.Pending.Contains("verifyEmail");

    /// <summary>
    /// Raises each text property computed from L. Card texts are not touched here; they keep the
    /// language they had when BuildCard ran.
    /// </summary>
    public void LanguageChanged()
    {
        Raise(nameof(SettingsText));
        Raise(nameof(SignOutText));
        Raise(nameof(AccountButtonText));
        Raise(nameof(VerifyText));
        Raise(nameof(VerifyResendText));
        Raise(nameof(SubscriptionText));
        Raise(nameof(RestartText));
        Raise(nameof(RestartButtonText));
        Raise(nameof(NewsTabName));
        // Raising T makes bindings that go through T look up their strings again.
        Raise(nameof(T));
    }

    void RaiseAccount() { Raise(nameof(SignedIn)); Raise(nameof(SignedOut)); Raise(nameof(NeedsVerify)); }

    /// <summary>
    /// Skips when signed out, before the first load ends, or within AccountReadGap of the last
    /// read: calls at 0 s and 15 s run once, and one at 25 s runs again. It drops the cached
    /// access, reads the account again off the UI thread, then reloads so entitlement-based cards
    /// follow the new state.
    /// </summary>
    public async Task RefreshAccountAsync()
    {
        if (!SignedIn || !loaded.Task.IsCompleted || composition.Clock() - accountReadAt < AccountReadGap) return;
        // Stamped before the awaits, so calls that come in while this refresh runs also meet the
        // gap.
        accountReadAt = composition.Clock();
        composition.Auth.ForgetAccess();
        await Task.Run(() => composition.Auth.CurrentAsync(CancellationToken.None));
        Raise(nameof(NeedsVerify));
        await LoadAsync();
    }

    public async Task SignOutAsync()
    {
        await composition.Auth.SignOutAsync(CancellationToken.None);
        RaiseAccount();
        await LoadAsync();
    }

    public async Task ResendVerificationAsync()
    {
        var sent = await composition.Auth.SendVerificationAsync(CancellationToken.None);
        StatusLine = sent ? L["account.verifySent"] : L["signin.limited"];
    }

    /// <summary>
    /// Order matters. Pending file swaps are resumed, the account is read, then the catalog is
    /// refreshed, so that planning and entitlement checks in BuildCard see current installs and
    /// sessions. Every card is built before Cards is touched.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            composition.Installer().ResumePendingSwaps();
            if (composition.Auth.HasStoredSession)
                await Task.Run(() => composition.Auth.CurrentAsync(CancellationToken.None));
            RaiseAccount();
            snapshot = await Task.Run(() => composition.Catalog.RefreshAsync(CancellationToken.None));
            // Only one problem is shown, in this priority: trust problem, no trust keys, no
            // catalog, then cached catalog.
            var problem = composition.Catalog.TrustProblem is not null ? L["status.trustProblem"]
                : NeedsConnection() ? L["status.needsConnection"]
                : snapshot is null ? L["status.noCatalog"]
                : snapshot.FromCache ? L["status.offline"]
                : null;
            if (problem is not null)
            {
                StatusLine = problem;
                loadProblem = problem;
            }
            else if (loadProblem is not null)
            {
                // Clears the status only if it still shows the old problem, so a message written
                // since then by an action is kept.
                if (StatusLine == loadProblem) StatusLine = "";
                loadProblem = null;
            }
            Banner = ActiveBanner(snapshot?.Announcements, composition.Clock());
            var cards = new List<GameCardViewModel>();
            foreach (var game in snapshot?.Catalog.Games ?? [])
            {
                // Games mid-operation keep their current card object; every other game gets a
                // freshly built card.
                var kept = working.Contains(game.Id) ? Cards.FirstOrDefault(x => x.GameId == game.Id) : null;
                cards.Add(kept ?? await BuildCard(game));
            }
            // On Windows, every installed catalog game is registered again on each load, so the
            // registry entries follow the current version and size.
            if (OperatingSystem.IsWindows())
            {
                foreach (var game in (snapshot?.Catalog.Games ?? []).Where(g => composition.Installs.Get(g.Id) is not null))
                    GameEntry(game);
            }
            // Cleared only after all BuildCard awaits have finished, so Cards is never left half
            // filled across an await.
            Cards.Clear();
            foreach (var card in cards) Cards.Add(card);
            var games = snapshot?.Catalog.Games ?? [];
            // Cards and games are zipped by position; both come from the same catalog list in the
            // same order. Each loader catches its own errors, and nothing here awaits the result.
            IconsLoaded = Task.WhenAll(cards.Zip(games, (card, game) => Task.WhenAll(LoadIcon(card, game.Icon), LoadHero(card, game.Hero))));
            selected ??= composition.Settings.Load().LastPlayed;
            // Falls back to the first card when the remembered game has no card, and to null when
            // the catalog is empty.
            SelectedCard = cards.FirstOrDefault(x => x.GameId == selected) ?? cards.FirstOrDefault();
            // Called here as well because the SelectedCard setter returns early when the same card
            // object is reassigned, for example a card that was carried over.
            RefreshNews();
        }
        finally
        {
            // TrySetResult does nothing after the first load, so later loads only raise the
            // loading properties.
            loaded.TrySetResult();
            RaiseLoaded();
        }
    }

    public GameCardViewModel? SelectedCard
    {
        get;
        set
        {
            // A null value clears the card but keeps the remembered id, so a later load can select
            // that game again.
            if (!Set(ref field, value)) return;
            if (value is not null) selected = value.GameId;
            RaiseLoaded();
            RefreshNews();
        }
    }

    async Task LoadHero(GameCardViewModel card, string? url)
    {
        // No URL or no bytes leaves the hero unset; download or decode errors are logged and do
        // not stop the other images.
        if (url is null) return;
        try
        {
            var bytes = await composition.Icons.GetAsync(url, CancellationToken.None);
            if (bytes is null) return;
            using var stream = new MemoryStream(bytes, false);
            card.Hero = new Bitmap(stream);
        }
        catch (Exception ex) { composition.Log.Warn("card.hero.failed " + card.GameId, ex); }
    }

    async Task LoadIcon(GameCardViewModel card, string? url)
    {
        // Same steps as LoadHero, for the small icon.
        if (url is null) return;
        try
        {
            var bytes = await composition.Icons.GetAsync(url, CancellationToken.None);
            if (bytes is null) return;
            using var stream = new MemoryStream(bytes, false);
            card.Icon = new Bitmap(stream);
        }
        catch (Exception ex) { composition.Log.Warn("card.icon.failed " + card.GameId, ex); }
    }

    public async Task RunCommandAsync(LauncherCommand cmd)
    {
        // Waits for the first load so the command can find its game in the catalog; unknown games
        // are ignored.
        await Loaded;
        var game = snapshot?.Catalog.Games.FirstOrDefault(g => g.Id == cmd.Game);
        if (game is null) return;
        // Relaunch applies only to installed games. It waits up to about 30 seconds for the old
        // process to end; if the process is still there, the game is only selected. Otherwise it
        // reloads, so update state is fresh, and plays the reloaded catalog entry.
        if (cmd.Verb == LauncherVerb.Relaunch && composition.Installs.Get(game.Id) is { } site)
        {
            for (var step = 0; step < GameCloseSteps && composition.Platform.IsProcessRunningFrom(site.InstallDir); step++)
                await Task.Delay(GameCloseStep);
            if (composition.Platform.IsProcessRunningFrom(site.InstallDir))
            {
                Select(game);
                return;
            }
            await LoadAsync();
            game = snapshot?.Catalog.Games.FirstOrDefault(g => g.Id == cmd.Game) ?? game;
            await PlayAsync(game);
            return;
        }
        // Play runs only for installed games; any other verb, or a game that is not installed,
        // just selects it.
        if (cmd.Verb == LauncherVerb.Play && composition.Installs.Get(game.Id) is not null)
        {
            await PlayAsync(game);
            return;
        }
        Select(game);
    }

    /// <summary>
    /// An empty ReleaseKids set blocks installing, adopting and the update before play, each
    /// showing the needs-connection status.
    /// </summary>
    bool NeedsConnection() => composition.Catalog.Trust.ReleaseKids.Count == 0;

    void Select(CatalogGame game)
    {
        selected = game.Id;
        // Selected is set on every card directly, because SelectedCard alone does not change the
        // flag on the others.
        foreach (var card in Cards) card.Selected = card.GameId == game.Id;
        // If the game has no card, the current selection stays.
        SelectedCard = Cards.FirstOrDefault(x => x.GameId == game.Id) ?? SelectedCard;
        StatusLine = L.Format("status.selected", L.Pick(game.Name));
    }

    /// <summary>
    /// Builds one card from install, Steam and account state. hasUpdate comes from planning only
    /// for an installed game while online, trusted and allowed to plan. entitled is true for open
    /// games, or when a signed-in account gets a stable download root. CardBuilder decides the
    /// buttons, which are turned into actions with extra notes, uninstall, adopt and background
    /// entries.
    /// </summary>
    async Task<GameCardViewModel> BuildCard(CatalogGame game)
    {
        var site = composition.Installs.Get(game.Id);
        var steam = game.Steam is { } steamChannel ? composition.Steam.Find(steamChannel.AppId) : null;
        var hasUpdate = false;
        // Games that need entitlement are planned only with a stored session; others always.
        var mayPlan = game.Site is not { RequiresEntitlement: true } || composition.Auth.HasStoredSession;
        if (site is not null && !Offline && composition.Catalog.TrustProblem is null && mayPlan)
        {
            try
            {
                var source = await SourceFor(game);
                if (source is not null)
                {
                    var plan = await Task.Run(() => composition.Planner().PlanAsync(game, site.Channel, site, source, CancellationToken.None));
                    hasUpdate = plan.Action == UpdateAction.Update;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or NoRightException)
            { composition.Log.Warn("card.plan.failed " + game.Id, ex); }
        }
        var entitled = game.Install == "open"
            || (composition.Auth.HasStoredSession
                && await Task.Run(() => composition.Auth.DownloadRootAsync(game.Id, "stable", CancellationToken.None)) is not null);
        updates[game.Id] = hasUpdate;
        var card = CardBuilder.Build(game, site, steam, hasUpdate, entitled);
        // A game whose background run this launcher owns is not shown as running, even with a
        // process in its folder.
        var running = site is not null && !composition.Background.Owns(game.Id) && composition.Platform.IsProcessRunningFrom(site.InstallDir);
        var vm = new GameCardViewModel
        {
            GameId = game.Id,
            Title = L.Pick(game.Name),
            Selected = selected == game.Id,
            PercentPattern = L["progress.percent"],
            Blurb = game.Blurb is { } blurb ? L.Pick(blurb) : "",
            Running = running,
            NotesUrl = game.NotesUrl,
            BadgeText = L["badge.new"],
        };
        // Status priority: already running, then needs repair, then installed version or not
        // installed.
        vm.Status = running ? L["status.alreadyRunning"]
            : needsRepair.Contains(game.Id) ? L["card.repairNeeded"]
            : StatusOf(card);
        // Dot: "update" for a pending update or repair, "installed" when any copy exists,
        // otherwise "none".
        vm.Dot = needsRepair.Contains(game.Id) || hasUpdate ? "update" : card.Copies.Count > 0 ? "installed" : "none";
        // Each button becomes an action with its localized label; only SteamSoon is shown
        // disabled.
        var actions = card.Buttons
            .Select(b => new CardAction(L[ButtonKey(b)], () => Act(game, b, steam, vm), Enabled: b != CardButton.SteamSoon))
            .ToList();
        if (game.NotesUrl is { } notes)
            actions.Add(new CardAction(L["btn.notes"], () =>
            {
                CatalogLinks.OpenPage(composition.Platform, composition.Catalog.Policy, notes);
                return Task.CompletedTask;
            }));
        if (site is not null)
            actions.Add(new CardAction(L["btn.uninstall"], () => Uninstall(game), Danger: true));
        if (site is null && pickFolder is not null && card.Buttons.Contains(CardButton.Install))
            actions.Add(new CardAction(L["btn.adopt"], () => AdoptExisting(game)));
        // OrderBy is stable, so actions marked Soon move to the end and the rest keep their order.
        actions = actions.OrderBy(a => a.Soon).ToList();
        // The toggle goes before the first danger or soon action, but never at index 0. For [Play,
        // Notes, Uninstall] the index is 2, giving [Play, Notes, Toggle, Uninstall]; an index of 0
        // or none found appends it.
        if (site is not null && BackgroundSwitch(game.Id) is { } toggle)
        {
            var at = actions.FindIndex(a => a.Danger || a.Soon);
            actions.Insert(at >= 1 ? at : actions.Count, toggle);
        }
        // While the game runs, the leading Play action becomes a disabled working action that does
        // nothing.
        if (running && card.Buttons is { Count: > 0 } buttons && buttons[0] == CardButton.Play)
            actions[0] = new CardAction(L["play.running"], () => Task.CompletedTask, Enabled: false, Working: true);
        vm.Actions = actions;
        return vm;
    }

    /// <summary>
    /// Swaps the action whose label matches the button for a disabled working copy. Install and
    /// Update get their own busy text, and any other button gets "repairing". The old list is put
    /// back afterwards, but only if nothing else replaced Actions in the meantime.
    /// </summary>
    async Task WhileWorking(GameCardViewModel vm, CardButton b, Func<Task> work)
    {
        var before = vm.Actions;
        var label = L[ButtonKey(b)];
        var busy = L[b switch
        {
            CardButton.Install => "btn.installing",
            CardButton.Update => "btn.updating",
            _ => "btn.repairing",
        }];
        // Matching is by localized label, so every action with that label becomes busy.
        var busyActions = before
            .Select(a => a.Label == label ? a with { Label = busy, Enabled = false, Working = true } : a)
            .ToList();
        vm.Actions = busyActions;
        try { await work(); }
        finally
        {
            // A reload or another action may have set a newer list; restoring would bring back
            // stale buttons.
            if (ReferenceEquals(vm.Actions, busyActions)) vm.Actions = before;
        }
    }

    async Task Act(CatalogGame game, CardButton b, SteamInstall? steam, GameCardViewModel vm)
    {
        // The card's Selected flag is cleared before any action runs.
        vm.Selected = false;
        switch (b)
        {
            case CardButton.Play:
                await PlayAsync(game);
                break;
            case CardButton.Install:
            case CardButton.Update:
                await WhileWorking(vm, b, () => InstallOrUpdate(game, vm));
                break;
            case CardButton.Repair:
                await WhileWorking(vm, b, () => Repair(game, vm));
                break;
            case CardButton.Subscribe:
                OpenSubscription();
                break;
            case CardButton.Shop:
                CatalogLinks.OpenPage(composition.Platform, composition.Catalog.Policy, game.Links.Shop);
                break;
            case CardButton.SteamSubscribe:
                if (game.Steam is { } store)
                    CatalogLinks.OpenSteam(composition.Platform, composition.Catalog.Policy, SteamLibrary.StoreUri(store.AppId));
                break;
            case CardButton.SteamOpen:
            case CardButton.SteamPlaying:
                // A local Steam install is launched directly and its result shown; without one,
                // the Steam run link opens the game through Steam.
                if (steam is not null)
                    StatusLine = Text(composition.Launcher.PlaySteam(steam));
                else if (game.Steam is { } run)
                    CatalogLinks.OpenSteam(composition.Platform, composition.Catalog.Policy, SteamLibrary.RunUri(run.AppId));
                break;
            case CardButton.SteamSoon:
                break;
        }
    }

    /// <summary>
    /// A pending update is applied first, when trust keys exist. If planning still reports an
    /// update afterwards, the game is not started, and the status from that attempt stays.
    /// Launch-code games on Windows with a session get a one-time code served over a pipe whose
    /// name is passed as arguments.
    /// </summary>
    async Task PlayAsync(CatalogGame game)
    {
        if (updates.GetValueOrDefault(game.Id) && !NeedsConnection())
        {
            await InstallOrUpdate(game, Cards.FirstOrDefault(x => x.GameId == game.Id));
            if (updates.GetValueOrDefault(game.Id)) return;
        }
        IReadOnlyList<string>? args = null;
        if (game.Handoff == "launch-code" && composition.Auth.HasStoredSession && OperatingSystem.IsWindows())
        {
            var code = await composition.Auth.LaunchCodeAsync(game.Id, CancellationToken.None);
            if (code is not null)
            {
                try
                {
                    // The pipe name is the first element returned by Serve and is passed after
                    // --hl-pipe. If the pipe cannot be opened, the error is logged and the game
                    // starts without the arguments.
                    var pipe = LaunchPipe.Serve(code, composition.Log, null).Item1;
                    args = ["--hl-pipe", pipe];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { composition.Log.Warn("launchPipe.open.failed " + game.Id, ex); }
            }
            else
            {
                composition.Log.Warn($"launchCode.none {game.Id} {composition.Auth.LastProblem}", null);
            }
        }
        await Play(game, args);
    }

    /// <summary>
    /// Any background run of the game is finished before launch. A NeedsRepair result marks the
    /// card for repair. On Started, a later health check is scheduled, the game is remembered as
    /// last played, and the cards are reloaded.
    /// </summary>
    async Task Play(CatalogGame game, IReadOnlyList<string>? args = null)
    {
        await FinishBackgroundAsync(game.Id);
        composition.Background.Played(game.Id);
        var result = composition.Launcher.PlaySite(game, args);
        if (result == LaunchResult.NeedsRepair) needsRepair.Add(game.Id);
        StatusLine = Text(result);
        if (result == LaunchResult.Started)
        {
            // Not awaited, so its 30-second wait does not hold up Play.
            _ = ConfirmLater(game.Id);
            RememberLastPlayed(game.Id);
            // The card is rebuilt as running, so the running watch sees it and brings Play back when it ends.
            await LoadAsync();
        }
    }

    /// <summary>
    /// After 30 seconds, the launch is confirmed healthy only if a process still runs from the
    /// install folder; an early exit leaves it unconfirmed.
    /// </summary>
    async Task ConfirmLater(string gameId)
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        var site = composition.Installs.Get(gameId);
        if (site is not null && composition.Platform.IsProcessRunningFrom(site.InstallDir))
            composition.Launcher.ConfirmHealthy(gameId);
    }

    async Task InstallOrUpdate(CatalogGame game, GameCardViewModel? vm)
    {
        // Marked as working for the whole run, so reloads during the install keep this card and
        // its progress.
        working.Add(game.Id);
        try { await InstallOrUpdateCore(game, vm); }
        finally { working.Remove(game.Id); }
    }

    async Task InstallOrUpdateCore(CatalogGame game, GameCardViewModel? vm)
    {
        // Trust and trust-key checks come first; both stop before any network planning.
        if (composition.Catalog.TrustProblem is not null)
        {
            StatusLine = L["status.trustProblem"];
            return;
        }
        if (NeedsConnection())
        {
            StatusLine = L["status.needsConnection"];
            return;
        }
        var installed = composition.Installs.Get(game.Id);
        // A null source means the user must sign in; SourceFor has already set the status.
        var source = await SourceFor(game);
        if (source is null) return;
        StatusLine = L["progress.connecting"];
        UpdatePlan plan;
        try
        {
            // A new install plans for the "stable" channel; an existing install keeps its channel.
            plan = await composition.Planner().PlanAsync(game, installed?.Channel ?? "stable", installed, source, CancellationToken.None);
        }
        catch (NoRightException)
        {
            StatusLine = L["status.noRight"];
            return;
        }
        catch (InvalidOperationException ex)
        {
            // As on the card: logged, so the update watch and the click that asked go on.
            composition.Log.Warn("plan.failed " + game.Id, ex);
            StatusLine = L["status.refused"];
            return;
        }
        if (plan.Action == UpdateAction.Unreachable)
        {
            StatusLine = L["status.unreachable"];
            return;
        }
        if (plan.Action == UpdateAction.NotPublished)
        {
            StatusLine = L.Format("status.notPublished", L.Pick(game.Name));
            return;
        }
        if (plan.Action == UpdateAction.Refused)
        {
            StatusLine = L["status.refused"];
            return;
        }
        // A plan without a release has nothing to apply, and the status is cleared.
        if (plan.Release is not { } release)
        {
            StatusLine = "";
            return;
        }
        // The library root from settings is used, or the default games folder when none is set.
        var library = composition.Settings.Load().LibraryRoot ?? composition.Paths.Games;
        // 0.001 marks the card busy at once, since a progress of 0 means idle to CanRestartQuietly
        // and the card.
        if (vm is not null) vm.Progress = 0.001;
        var progress = new Progress<InstallProgress>(p =>
        {
            if (vm is null) return;
            vm.Step = p.Phase == InstallPhase.Checking ? L["progress.checking"] : L["progress.downloading"];
            // Clamped to 0.001–0.999 so the bar never reads idle or finished during the run: 250
            // of 1000 bytes gives 0.25, 0 of 1000 gives 0.001, and an unknown total of 0 gives
            // 0.999.
            vm.Progress = p.BytesTotal == 0 ? 0.999 : Math.Clamp((double)p.BytesDone / p.BytesTotal, 0.001, 0.999);
        });
        InstallOutcome outcome;
        try
        {
            // A failed download is retried once, logged as a resume; the second outcome is final.
            outcome = await Task.Run(() => composition.Installer().ApplyAsync(game, release, library, progress, CancellationToken.None));
            if (outcome == InstallOutcome.DownloadFailed)
            {
                composition.Log.Warn("install.resume " + game.Id, null);
                outcome = await Task.Run(() => composition.Installer().ApplyAsync(game, release, library, progress, CancellationToken.None));
            }
        }
        catch (ArgumentException ex)
        {
            if (vm is not null) vm.Progress = 0;
            StatusLine = L.Format("settings.libraryRefused", ex.Message);
            return;
        }
        finally
        {
            if (vm is not null) vm.Step = "";
        }
        if (vm is not null) vm.Progress = 0;
        StatusLine = Text(outcome, release);
        // Only a finished install clears the repair mark. A Windows shortcut is made only for a
        // first install; the registry entry is refreshed each time.
        if (outcome == InstallOutcome.Done)
        {
            needsRepair.Remove(game.Id);
            if (installed is null && OperatingSystem.IsWindows()) GameShortcut(game);
            if (OperatingSystem.IsWindows()) GameEntry(game);
        }
        // Removed before the reload so LoadAsync builds a fresh card for this game instead of
        // carrying over the busy one.
        working.Remove(game.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Shortcut errors of these kinds are logged and do not fail the install.
    /// </summary>
    void GameShortcut(CatalogGame game)
    {
        try { composition.Shortcuts.ForGame(game, composition.Paths.RootExe, GameIcon(game)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException)
        { composition.Log.Warn("shortcut.failed " + game.Id, ex); }
    }

    /// <summary>
    /// Registers the current install with its localized name, folder, version, total file size,
    /// executable as icon and the launcher executable; games that are not installed are skipped.
    /// </summary>
    void GameEntry(CatalogGame game)
    {
        var site = composition.Installs.Get(game.Id);
        if (site is null) return;
        try
        {
            composition.Registry.RegisterGame(game.Id, L.Pick(game.Name), site.InstallDir, site.Version,
                site.Files.Sum(f => f.Size), GameIcon(game), composition.Paths.RootExe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        { composition.Log.Warn("registry.game.failed " + game.Id, ex); }
    }

    /// <summary>
    /// The installed game's executable serves as the icon path; null when not installed.
    /// </summary>
    string? GameIcon(CatalogGame game)
        => composition.Installs.Get(game.Id) is { } site ? GameLauncher.Executable(site) : null;

    async Task Repair(CatalogGame game, GameCardViewModel vm)
    {
        // Same working-set wrapping as InstallOrUpdate, so reloads keep the repairing card.
        working.Add(game.Id);
        try { await RepairCore(game, vm); }
        finally { working.Remove(game.Id); }
    }

    /// <summary>
    /// Adopts a copy already on disk. It plans the stable release with no install and asks for a
    /// folder only once a release exists. It then lets the installer take over the folder and
    /// checks the result with both the returned report and a fast check of the recorded install.
    /// </summary>
    async Task AdoptExisting(CatalogGame game)
    {
        if (composition.Catalog.TrustProblem is not null)
        {
            StatusLine = L["status.trustProblem"];
            return;
        }
        if (NeedsConnection())
        {
            StatusLine = L["status.needsConnection"];
            return;
        }
        var source = await SourceFor(game);
        if (source is null) return;
        UpdatePlan plan;
        try
        {
            plan = await composition.Planner().PlanAsync(game, "stable", null, source, CancellationToken.None);
        }
        catch (NoRightException)
        {
            StatusLine = L["status.noRight"];
            return;
        }
        catch (InvalidOperationException ex)
        {
            composition.Log.Warn("plan.failed " + game.Id, ex);
            StatusLine = L["status.refused"];
            return;
        }
        if (plan.Action == UpdateAction.Unreachable)
        {
            StatusLine = L["status.unreachable"];
            return;
        }
        if (plan.Action == UpdateAction.NotPublished)
        {
            StatusLine = L.Format("status.notPublished", L.Pick(game.Name));
            return;
        }
        if (plan.Release is not { } release)
        {
            StatusLine = L["status.refused"];
            return;
        }
        // A closed picker returns without any status change.
        if (pickFolder is null || await pickFolder() is not { } folder) return;
        IntegrityReport report;
        try
        {
            report = await Task.Run(() => composition.Installer().Adopt(game, release, folder, CancellationToken.None));
        }
        catch (AdoptionRefusedException ex)
        {
            composition.Log.Warn($"adopt.refused {game.Id} {ex.Reason}", ex);
            // The status key is built from the refusal reason, so every reason needs its own
            // localized text.
            StatusLine = L["adopt.refused." + ex.Reason];
            return;
        }
        // Clean only if the report is clean, the install is now recorded, and a fast integrity
        // check of that record is also clean.
        var clean = report.Clean && composition.Installs.Get(game.Id) is { } adopted && IntegrityChecker.Fast(adopted).Clean;
        if (clean) needsRepair.Remove(game.Id);
        else needsRepair.Add(game.Id);
        StatusLine = clean ? L["adopt.done"] : L["adopt.needsRepair"];
        if (OperatingSystem.IsWindows())
        {
            GameShortcut(game);
            GameEntry(game);
        }
        await LoadAsync();
        // LoadAsync can replace StatusLine with a load problem, so the adoption result is set
        // again.
        StatusLine = clean ? L["adopt.done"] : L["adopt.needsRepair"];
    }

    /// <summary>
    /// Goes through every install, skipping those whose full check is not due or that are running.
    /// A full check runs on a lowest-priority thread, and I/O failures are logged and skipped.
    /// Damage marks the game for repair and updates its card status at once.
    /// </summary>
    public async Task RunIntegrityPassAsync(CancellationToken ct)
    {
        foreach (var game in composition.Installs.All())
        {
            ct.ThrowIfCancellationRequested();
            if (!IntegrityChecker.FullCheckDue(game, composition.Clock()) || composition.Platform.IsProcessRunningFrom(game.InstallDir))
                continue;
            IntegrityReport report;
            try
            {
                report = await LowPriority(() => IntegrityChecker.Full(game, ct, null), ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                composition.Log.Warn("integrity.pass.failed " + game.Game, ex);
                continue;
            }
            if (report.Clean)
            {
                // The install is read again so a check is recorded only when version and build did
                // not change while it ran.
                if (composition.Installs.Get(game.Game) is { } current && current.Version == game.Version && current.Build == game.Build)
                    composition.Installer().RecordFullCheck(current, composition.Clock());
            }
            else
            {
                // The logged number is damaged plus missing files.
                composition.Log.Warn($"integrity.pass.damaged {game.Game} {report.Damaged.Count + report.Missing.Count}", null);
                needsRepair.Add(game.Game);
                var card = Cards.FirstOrDefault(x => x.GameId == game.Game);
                if (card is not null) card.Status = L["card.repairNeeded"];
            }
        }
    }

    /// <summary>
    /// Version text from the self-update step; null means no restart is offered.
    /// </summary>
    public string? RestartReady
    {
        get;
        set { if (Set(ref field, value)) { Raise(nameof(HasRestart)); Raise(nameof(RestartText)); } }
    }

    public bool HasRestart => RestartReady is not null;

    /// <summary>
    /// A quiet restart needs a ready update, every card at progress 0 (no install, update or
    /// uninstall under way) and no catalog game running.
    /// </summary>
    public bool CanRestartQuietly()
        => HasRestart
        && Cards.All(card => card.Progress == 0)
        && !(snapshot?.Catalog.Games ?? [])
            .Any(g => composition.Installs.Get(g.Id) is { } site && composition.Platform.IsProcessRunningFrom(site.InstallDir));

    public bool Checking
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>
    /// True only while the check text still says "checking", not while a result is being shown.
    /// </summary>
    public bool CheckBusy => Checking && CheckText == L["update.checking"];

    public string CheckText
    {
        get;
        private set { if (Set(ref field, value)) Raise(nameof(CheckBusy)); }
    } = "";

    public void BeginUpdateCheck()
    {
        CheckText = L["update.checking"];
        Checking = true;
    }

    /// <summary>
    /// Self update wins over game updates. Otherwise it counts games flagged for update: two
    /// flagged games give the "found" text with 2. The text stays CheckResultShownFor before
    /// Checking ends; CheckText itself is not cleared.
    /// </summary>
    public async Task EndUpdateCheckAsync()
    {
        var games = updates.Count(u => u.Value);
        CheckText = HasRestart ? L["update.selfFound"]
            : games > 0 ? L.Format("update.gamesFound", games) : L["update.upToDate"];
        await Task.Delay(CheckResultShownFor);
        Checking = false;
    }

    /// <summary>
    /// The version is shown with a "V" prefix.
    /// </summary>
    public string RestartText => RestartReady is null ? "" : L.Format("update.ready", "V" + RestartReady);
    public string RestartButtonText => L["update.restart"];
    public string SubscriptionText => L["btn.subscription"];

    void RememberLastPlayed(string gameId)
    {
        var settings = composition.Settings.Load();
        // No save when the game is already the last played; save failures are logged.
        if (settings.LastPlayed == gameId) return;
        try { composition.Settings.Save(settings with { LastPlayed = gameId }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { composition.Log.Warn("settings.lastPlayed.failed", ex); }
    }

    /// <summary>Every card's subscribe action opens one place: the account site decides what that member may have.</summary>
    public void OpenSubscription() => CatalogLinks.OpenPage(composition.Platform, composition.Catalog.Policy, SubscriptionUrl);

    /// <summary>
    /// Runs a pass at once, then every IntegrityPassEvery. Cancelling the token ends the loop
    /// quietly, including mid-pass through ThrowIfCancellationRequested.
    /// </summary>
    public async Task WatchIntegrityAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await RunIntegrityPassAsync(ct);
                await Task.Delay(IntegrityPassEvery, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Runs work on its own background thread at lowest priority and reports through a completion
    /// source. OperationCanceledException becomes a cancelled task and any other error a faulted
    /// one. ct is not watched here, so work must observe it itself. A background thread does not
    /// keep the process alive.
    /// </summary>
    static Task<T> LowPriority<T>(Func<T> work, CancellationToken ct)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.TrySetResult(work()); }
            catch (OperationCanceledException) { done.TrySetCanceled(ct); }
            catch (Exception ex) { done.TrySetException(ex); }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "hlauncher-integrity" };
        thread.Start();
        return done.Task;
    }

    async Task Uninstall(CatalogGame game)
    {
        // Nothing happens without a confirm callback or when the user declines.
        if (confirm is null || !await confirm(L.Format("uninstall.confirm", L.Pick(game.Name)))) return;
        var installed = composition.Installs.Get(game.Id);
        if (installed is not null && composition.Platform.IsProcessRunningFrom(installed.InstallDir))
        {
            StatusLine = L.Format("uninstall.running", L.Pick(game.Name));
            return;
        }
        // Player data is asked about only when the game declares a data folder.
        var removePlayerData = game.PlayerDataDir is not null && confirm is not null
            && await confirm(L.Format("uninstall.data", L.Pick(game.Name)));
        var card = Cards.FirstOrDefault(x => x.GameId == game.Id);
        if (card is not null) card.Progress = 0.001;
        // Capped at 0.999 so the card stays busy until the result is handled.
        var progress = new Progress<double>(p => { if (card is not null) card.Progress = Math.Min(p, 0.999); });
        var result = await Task.Run(() => composition.Installer().Uninstall(game, removePlayerData, progress));
        if (card is not null) card.Progress = 0;
        // Done and any other unlisted outcome show leftover paths when present, at most five: with
        // seven leftovers, only the first five are joined by commas.
        StatusLine = result.Outcome switch
        {
            UninstallOutcome.GameRunning => L["status.gameRunning"],
            UninstallOutcome.Busy or UninstallOutcome.Exclusive => L["status.busy"],
            UninstallOutcome.Refused => L["status.refused"],
            _ => result.LeftBehind.Count > 0 ? L.Format("uninstall.leftBehind", string.Join(", ", result.LeftBehind.Take(5))) : "",
        };
        // Shortcut and registry entry are removed only after a finished uninstall on Windows.
        if (result.Outcome == UninstallOutcome.Done && OperatingSystem.IsWindows())
        {
            composition.Shortcuts.RemoveGame(game, composition.Paths.RootExe);
            composition.Registry.UnregisterGame(game.Id);
        }
        await LoadAsync();
    }

    /// <summary>The right for whoever tries the file, asked when it is needed: a resume after fifteen minutes must not run on a token that has run out.</summary>
    async Task<IReleaseSource?> SourceFor(CatalogGame game)
    {
        // Public games use a public source limited by IsAllowedRoot. Entitled games need a current
        // account, or the status asks for sign-in and null is returned. Their source asks for the
        // download root on each use and throws NoRightException when none is given, which the
        // planning callers report as no right.
        if (game.Site is not { RequiresEntitlement: true })
            return new PublicReleaseSource(composition.IsAllowedRoot);
        if (await composition.Auth.CurrentAsync() is null)
        {
            StatusLine = L["status.signInNeeded"];
            return null;
        }
        return new EntitledReleaseSource(async (g, channel, ct) =>
            await composition.Auth.DownloadRootAsync(g.Id, channel, ct) ?? throw new NoRightException(),
            composition.IsAllowedRoot);
    }

    string StatusOf(GameCard card)
    {
        // The first copy's version is shown; an empty version gives an empty status.
        if (card.Copies.Count == 0) return L["card.notInstalled"];
        var version = card.Copies[0].Version;
        return string.IsNullOrEmpty(version) ? "" : L.Format("card.version", version);
    }

    /// <summary>
    /// Started shows nothing; any result not listed shows the start-failed text.
    /// </summary>
    string Text(LaunchResult r) => r switch
    {
        LaunchResult.Started => "",
        LaunchResult.NotInstalled => L["status.notInstalled"],
        LaunchResult.NeedsRepair => L["status.repairNeeded"],
        LaunchResult.SteamBusy => L["status.steamUpdating"],
        LaunchResult.NoExecutable => L["status.noExecutable"],
        LaunchResult.AlreadyRunning => L["status.alreadyRunning"],
        LaunchResult.SwapPending => L["status.swapPending"],
        _ => L["status.startFailed"],
    };

    /// <summary>
    /// NotEnoughDisk shows the full size of the release's files, formatted by Bytes; unlisted
    /// outcomes show refused.
    /// </summary>
    string Text(InstallOutcome o, ReleaseInfo release) => o switch
    {
        InstallOutcome.Done => "",
        InstallOutcome.GameRunning => L["status.gameRunning"],
        InstallOutcome.NotEnoughDisk => L.Format("status.noDisk", Bytes(release.Manifest.Files.Sum(f => f.Size))),
        InstallOutcome.NeedsRepair => L["status.repairNeeded"],
        InstallOutcome.DownloadFailed or InstallOutcome.DownloadPartial => L["status.downloadFailed"],
        InstallOutcome.SwapPending => L["status.swapPending"],
        InstallOutcome.RolledBack => L["status.rolledBack"],
        InstallOutcome.OlderBuild => L["status.olderBuild"],
        InstallOutcome.Busy => L["status.busy"],
        InstallOutcome.FolderNotPrivate => L["status.folderNotPrivate"],
        _ => L["status.refused"],
    };

    /// <summary>
    /// Subscribe uses the "buy" text. An unlisted button falls back to its enum name as the key.
    /// </summary>
    static string ButtonKey(CardButton b) => b switch
    {
        CardButton.Play => "btn.play",
        CardButton.Install => "btn.install",
        CardButton.Update => "btn.update",
        CardButton.Repair => "btn.repair",
        CardButton.Subscribe => "btn.buy",
        CardButton.SteamOpen => "btn.steamOpen",
        CardButton.SteamSubscribe => "btn.steamBuy",
        CardButton.SteamPlaying => "btn.steamUpdating",
        CardButton.Shop => "btn.shop",
        CardButton.SteamSoon => "btn.steamSoon",
        _ => b.ToString(),
    };

    /// <summary>
    /// Ongoing maintenance only, and only for games we actually offer: another game's problem is not a banner, and a limited one ends whether or not anyone gets to the launcher.
    /// </summary>
    string? ActiveBanner(AnnouncementsDocument? news, DateTimeOffset now)
    {
        // Picks the newest maintenance item in its window (From inclusive, Until exclusive) that
        // is global or for a catalog game, shown as "Title: Body".
        var games = CatalogIds;
        return news?.Items
            .Where(i => i.Kind == "maintenance"
                && i.From <= now
                && (i.Until is null || now < i.Until)
                && (i.Game is null || games.Contains(i.Game)))
            .OrderByDescending(i => i.From)
            .Select(i => L.Pick(i.Title) + ": " + L.Pick(i.Body))
            .FirstOrDefault();
    }

    /// <summary>
    /// Under 1 GiB it shows whole MB, otherwise GB with one decimal: 524288000 bytes gives "500
    /// MB", and 1073741824 bytes gives "1.0 GB".
    /// </summary>
    static string Bytes(long b)
        => b < 1024 * 1024 * 1024
            ? (b / (1024.0 * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB"
            : (b / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";

    /// <summary>
    /// Exposes L so views can bind to localized strings.
    /// </summary>
    public Loc T => L;

    /// <summary>Long process reasons stay in the dedicated strip; a very long line must not widen the topbar.</summary>
    public string ShortStatus => StatusLine.Length > ShortStatusMax ? "" : StatusLine;
    public string? LongStatus => StatusLine.Length > ShortStatusMax ? StatusLine : null;
    public ObservableCollection<NewsCard> NewsCards { get; } = [];
    public ObservableCollection<NewsItem> NewsItems { get; } = [];

    /// <summary>
    /// Number of small news cards after the hero; changing it rebuilds the news.
    /// </summary>
    int newsSlots = 2;

    public int NewsSlots
    {
        get => newsSlots;
        set { if (Set(ref newsSlots, value)) RefreshNews(); }
    }

    bool showNews;

    public bool ShowNews
    {
        get => showNews;
        // Opening the news view marks the current items as seen.
        set { if (!Set(ref showNews, value)) return; Raise(nameof(ShowOverview)); if (value) MarkSeen(); }
    }

    public bool ShowOverview => !ShowNews;

    string heroTag = "";
    string heroTitle = "";
    string heroBody = "";

    public string HeroTag { get => heroTag; private set => Set(ref heroTag, value); }
    public string HeroTitle { get => heroTitle; private set => Set(ref heroTitle, value); }
    public string HeroBody { get => heroBody; private set => Set(ref heroBody, value); }

    /// <summary>
    /// Null when no news applies, so the hero shows the selected game's title and blurb instead.
    /// </summary>
    string? heroId;
    public bool HeroIsNews => heroId is not null;
    public string? HeroId => heroId;

    int unseen;
    public int UnseenCount { get => unseen; private set { if (Set(ref unseen, value)) { Raise(nameof(HasUnseen)); Raise(nameof(NewsTabName)); } } }
    public bool HasUnseen => UnseenCount > 0;
    /// <summary>
    /// The tab name shows the unread count only while it is above zero.
    /// </summary>
    public string NewsTabName => HasUnseen ? L.Format("tab.newsUnread", L["tab.news"], UnseenCount) : L["tab.news"];

    /// <summary>
    /// Non-maintenance items that have started and not ended, either global or for this game; a
    /// null gameId gives only global items. Pinned items come first, then newest first.
    /// </summary>
    internal IReadOnlyList<Announcement> ActiveNews(string? gameId)
    {
        var now = composition.Clock();
        return (snapshot?.Announcements?.Items ?? [])
            .Where(i => i.Kind != "maintenance" && i.From <= now
                && (i.Until is null || now < i.Until)
                && (i.Game is null || i.Game == gameId))
            .OrderByDescending(i => i.Kind == PinnedKind).ThenByDescending(i => i.From).ToList();
    }

    /// <summary>
    /// Known kinds get their own tag; any other kind uses the general news tag.
    /// </summary>
    public string TagOf(string kind)
        => L[kind is "update" or "event" or "store" or PinnedKind ? "news.tag." + kind : "news.tag.news"];

    string DayOf(Announcement i) => i.Kind == PinnedKind ? "" : AccountViewModel.Day(i.From, L.Language);

    /// <summary>
    /// Stored seen ids; empty when settings hold none.
    /// </summary>
    HashSet<string> Seen()
    {
        var set = new HashSet<string>();
        foreach (var id in composition.Settings.Load().SeenNews ?? []) set.Add(id);
        return set;
    }

    /// <summary>
    /// The first active item becomes the hero. The next NewsSlots items become small cards. With
    /// space left and an absolute notes URL, a notes card showing its host is added. All active
    /// items fill NewsItems. With four items and two slots, item 1 is the hero, items 2–3 are
    /// cards, and item 4 appears only in the list.
    /// </summary>
    public void RefreshNews()
    {
        var sel = SelectedCard;
        var active = ActiveNews(sel?.GameId);
        var head = active.FirstOrDefault();
        heroId = head?.Id;
        HeroTag = head is null ? "" : TagOf(head.Kind);
        HeroTitle = head is not null ? L.Pick(head.Title) : sel?.Title ?? "";
        HeroBody = head is not null ? L.Pick(head.Body) : sel?.Blurb ?? "";
        Raise(nameof(HeroIsNews)); Raise(nameof(HeroId));
        var cards = active.Skip(1).Take(NewsSlots).Select(i => new NewsCard(i.Id, TagOf(i.Kind), L.Pick(i.Title), DayOf(i))).ToList();
        if (cards.Count < NewsSlots && sel?.NotesUrl is { } notesUrl
            && Uri.TryCreate(notesUrl, UriKind.Absolute, out var notesUri))
            cards.Add(new NewsCard(null, L["news.tag.notes"], L["news.openNotes"], notesUri.Host, notesUrl));
        NewsCards.Clear();
        foreach (var c in cards) NewsCards.Add(c);
        NewsItems.Clear();
        foreach (var i in active) NewsItems.Add(new NewsItem(i.Id, TagOf(i.Kind), L.Pick(i.Title), DayOf(i), L.Pick(i.Body)));
        Raise(nameof(HasNewsItems));
        RefreshUnseen();
        // If the news view is open, the new items count as seen at once.
        if (ShowNews) MarkSeen();
    }

    public bool HasNewsItems => NewsItems.Count > 0;

    public bool HasNotes => SelectedCard?.NotesUrl is not null;

    /// <summary>
    /// Each card's unseen flag is computed from that card's own game, while the tab count uses the
    /// selected game.
    /// </summary>
    void RefreshUnseen()
    {
        var seen = Seen();
        foreach (var card in Cards)
            card.HasUnseenNews = ActiveNews(card.GameId).Any(i => !seen.Contains(i.Id));
        UnseenCount = ActiveNews(SelectedCard?.GameId).Count(i => !seen.Contains(i.Id));
        Raise(nameof(HasNotes));
    }

    /// <summary>
    /// Keeps stored ids still present in the announcements, appends the current ones and removes
    /// duplicates, then keeps the last MaxSeenNews. For example, 190 known plus 15 new give 205,
    /// and the oldest 5 are dropped. It saves only when the list changed.
    /// </summary>
    public void MarkSeen()
    {
        if (snapshot?.Announcements?.Items is not { } items) return;
        var current = ActiveNews(SelectedCard?.GameId).Select(i => i.Id).ToList();
        var settings = composition.Settings.Load();
        var known = items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        var seen = (settings.SeenNews ?? []).Where(known.Contains).Concat(current).Distinct(StringComparer.Ordinal).ToList();
        if (seen.Count > MaxSeenNews) seen = seen.Slice(seen.Count - MaxSeenNews, MaxSeenNews);
        if (!(settings.SeenNews ?? []).SequenceEqual(seen))
        {
            try { composition.Settings.Save(settings with { SeenNews = seen }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { composition.Log.Warn("news.seen.save.failed", ex); }
        }
        RefreshUnseen();
    }

    public void OpenNotes(string url) => CatalogLinks.OpenPage(composition.Platform, composition.Catalog.Policy, url);

    public bool SidesCollapsed
    {
        // Read from settings on each get; nothing is cached here.
        get => composition.Settings.Load().SidesCollapsed;
        set
        {
            var settings = composition.Settings.Load();
            if (settings.SidesCollapsed == value) return;
            try { composition.Settings.Save(settings with { SidesCollapsed = value }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { composition.Log.Warn("sides.save.failed", ex); }
            // Raised even when the save failed, so the view reads the stored value back.
            Raise(nameof(SidesCollapsed));
        }
    }

    /// <summary>
    /// Every UpdateCheckEvery, it reloads, then updates each installed, non-running game flagged
    /// for update, one at a time. It then prepares a self update. The finally block always starts
    /// the unawaited result display.
    /// </summary>
    public Task WatchUpdatesAsync(Func<Task<string?>> prepareSelf, CancellationToken ct)
    {
        return WatchUpdatesCore(prepareSelf, ct);

        async Task WatchUpdatesCore(Func<Task<string?>> prepareSelf, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(UpdateCheckEvery, ct);
                    BeginUpdateCheck();
                    try {
                        await LoadAsync();
                        // The flags read here are the ones the LoadAsync just above recomputed.
                        foreach (var game in (snapshot?.Catalog.Games ?? [])
                                .Where(g => updates.GetValueOrDefault(g.Id)))
                        {
                            if (composition.Installs.Get(game.Id) is { } site
                                && !composition.Platform.IsProcessRunningFrom(site.InstallDir))
                            {
                                var card = Cards.FirstOrDefault(x => x.GameId == game.Id);
                                if (card is not null)
                                    await WhileWorking(card, CardButton.Update, () => InstallOrUpdate(game, card));
                                else
                                    await InstallOrUpdate(game, null);
                            }
                        }
                        var ready = await prepareSelf();
                        // A null result keeps any version already waiting for restart.
                        if (ready is not null) RestartReady = ready;
                    }
                    finally { _ = EndUpdateCheckAsync(); }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Only cards shown as running are checked, off the UI thread. A game whose install vanished or
    /// whose process ended triggers a reload. It returns whether that happened.
    /// </summary>
    public async Task<bool> RefreshEndedGamesAsync()
    {
        var running = Cards.Where(x => x.Running).Select(x => x.GameId).ToList();
        if (running.Count == 0) return false;
        var ended = await Task.Run(() => running.Any(id =>
        {
            var site = composition.Installs.Get(id);
            return site is null || !composition.Platform.IsProcessRunningFrom(site.InstallDir);
        }));
        if (ended) await LoadAsync();
        return ended;
    }

    /// <summary>The player is told when his game ends, not about five minutes later.</summary>
    public async Task WatchRunningAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // Every RunningCheckEvery the running cards are checked; failures are logged and
                // polling goes on until the token is cancelled.
                await Task.Delay(RunningCheckEvery, ct);
                try { await RefreshEndedGamesAsync(); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { composition.Log.Warn("running.watch.failed", ex); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
