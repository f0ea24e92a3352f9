using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using HLauncher.Core;

namespace HLauncher.App.ViewModels;

/// <summary>The account page: who is signed in, and their membership on the seltavikgames.com account.</summary>
/// <remarks>
/// The site decides the membership; this reads the account the launcher is signed in with, and lets the player pick
/// the avatar and frame shown on their profile.
/// </remarks>
public sealed class AccountViewModel : ViewModelBase
{
    /// <summary>
    /// Month names are spelled out per language instead of read from a culture, so the date reads
    /// the same on every machine; index is month minus one.
    /// </summary>
    private static readonly string[] MonthsTr = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    private static readonly string[] MonthsEn = ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];
    private static readonly string[] MonthsDe = ["Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember"];

    private readonly Composition composition;
    private readonly Func<Loc> currentLoc;

    /// <summary>The site's account page, where the membership is managed.</summary>
    public const string AccountPage = "https://account.seltavikgames.com/account";
    private string _username = "";
    private string _email = "";
    private string _verified = "";
    private string _membership = "";
    private string _renewal = "";

    /// <param name="c">The composition the session is signed in through.</param>
    /// <param name="loc">The language in use now, read at the time of each text.</param>
    public AccountViewModel(Composition c, Func<Loc> loc)
    {
        composition = c;
        currentLoc = loc;
        profile = new ProfileClient(composition.Auth);
        pictures = new LookPictures(composition);
        own = ProfileState.None;
        looks = Array.Empty<Look>();
        AvatarCells = new ObservableCollection<LookCell>();
        FrameCells = new ObservableCollection<LookCell>();
    }

    /// <summary>
    /// Read on every access, so the texts follow the language as soon as LanguageChanged raises
    /// them again.
    /// </summary>
    private Loc L => currentLoc();

    /// <summary>The page's title.</summary>
    public string TitleText => L["account.title"];

    /// <summary>The label of the username.</summary>
    public string UsernameLabel => L["account.username"];

    /// <summary>The label of the e-mail.</summary>
    public string EmailLabel => L["account.email"];

    /// <summary>The label of the membership.</summary>
    public string MembershipLabel => L["account.membership"];

    /// <summary>The button that opens the account page.</summary>
    public string ManageText => L["account.manage"];

    /// <summary>The button that takes the launcher out of the account.</summary>
    public string SignOutText => L["account.signOut"];

    /// <summary>The page's back button.</summary>
    public string CloseText => L["btn.close"];
    /// <summary>Username.</summary>
    public string Username
    {
        get => _username;
        private set
        {
            // Initial is derived from the username, so it is raised with it.
            if (Set(ref _username, value))
                Raise(nameof(Initial));
        }
    }

    /// <summary>The first letter of the username, shown where there is no avatar.</summary>
    public string Initial => Username.Length > 0 ? char.ToUpperInvariant(Username[0]).ToString() : "?";

    /// <summary>The e-mail.</summary>
    public string Email
    {
        get => _email;
        private set => Set(ref _email, value);
    }

    /// <summary>Whether the address is confirmed.</summary>
    public string Verified
    {
        get => _verified;
        private set => Set(ref _verified, value);
    }

    /// <summary>Whether the address is confirmed, for the color of the text.</summary>
    public bool IsVerified { get; private set => Set(ref field, value); }

    /// <summary>The standing in one word.</summary>
    public string Membership
    {
        get => _membership;
        private set => Set(ref _membership, value);
    }

    /// <summary>When it ends, or when it is renewed.</summary>
    public string Renewal
    {
        get => _renewal;
        private set
        {
            // HasRenewal is derived, so it is raised only when the text actually changed.
            if (Set(ref _renewal, value))
                Raise(nameof(HasRenewal));
        }
    }

    /// <summary>Whether there is anything to show of it.</summary>
    public bool HasRenewal => Renewal.Length > 0;

    /// <summary>The badge their membership puts on their name.</summary>
    public string Badge
    {
        get;
        private set
        {
            if (Set(ref field, value))
                Raise(nameof(HasBadge));
        }
    } = "";

    /// <summary>Whether there is one to show.</summary>
    public bool HasBadge => Badge.Length > 0;

    /// <summary>The profile's own state.</summary>
    private ProfileState own;
    /// <summary>The presentation on the profile, for its avatar and its frame.</summary>
    private readonly ProfileClient profile;
    /// <summary>The looks' pictures.</summary>
    private readonly LookPictures pictures;
    /// <summary>The catalog of looks; read once.</summary>
    private IReadOnlyList<Look> looks;

    /// <summary>The cells of the avatar picker.</summary>
    public ObservableCollection<LookCell> AvatarCells { get; }

    /// <summary>The cells of the frame picker.</summary>
    public ObservableCollection<LookCell> FrameCells { get; }

    /// <summary>The picture that is shown on their own card: their avatar where it is set.</summary>
    public Bitmap? OwnPicture => pictures.Get(own.Card.AvatarUrl, RaisePictures);

    /// <summary>Their frame as it is shown on their own card; empty where they have not set one.</summary>
    public Bitmap? OwnFrame => pictures.Get(own.Card.FrameUrl, RaisePictures);

    /// <summary>Whether there is one to show in their place.</summary>
    public bool HasOwnPicture => OwnPicture is not null;

    /// <summary>The button that opens the pickers.</summary>
    public string PickText => L["profile.change"];

    /// <summary>The label of the avatars' line.</summary>
    public string AvatarsText => L["profile.avatar"];

    /// <summary>The label of the frames' line.</summary>
    public string FramesText => L["profile.frame"];

    /// <summary>The label of the looks shared across the account.</summary>
    public string SharedText => L["profile.shared"];

    /// <summary>Whether the pickers are shown; they are filled when they open.</summary>
    public bool ShowPicker
    {
        get;
        set
        {
            // The pickers are filled only on opening; closing them leaves the cells as they were.
            if (Set(ref field, value) && value)
                FillCells();
        }
    }

    /// <summary>What a choice the server refused, or one that needs others first, put on the notice line.</summary>
    public string PickNotice
    {
        get;
        private set
        {
            if (Set(ref field, value))
                Raise(nameof(HasPickNotice));
        }
    } = "";

    /// <summary>Whether there is one to show.</summary>
    public bool HasPickNotice => PickNotice.Length > 0;

    /// <summary>Tells the pictures changed, and refills the pickers while they are shown.</summary>
    private void RaisePictures()
    {
        foreach (string name in new[] { nameof(OwnPicture), nameof(OwnFrame), nameof(HasOwnPicture) })
            Raise(name);
        // A picture that arrives later redraws the pickers too, but only while they are shown.
        if (ShowPicker)
            FillCells();
    }

    /// <summary>Refills both pickers.</summary>
    private void FillCells()
    {
        FillLine(AvatarCells, "avatar", own.Card.AvatarId);
        FillLine(FrameCells, "frame", own.Card.FrameId);
    }

    /// <summary>Wears the look on the cell.</summary>
    public async Task WearAsync(LookCell cell)
    {
        // A locked cell never reaches the server; its tip, the reason it is locked, goes on the
        // notice line instead.
        if (cell.Locked)
        {
            PickNotice = cell.Tip;
            return;
        }

        (int status, _) = await Task.Run(() => profile.WearAsync(cell.Kind, cell.Id, CancellationToken.None));
        // Any status but 200 shows the one failure text; the profile is read again either way so
        // the cells show what the server holds.
        PickNotice = status == 200 ? "" : L["profile.failed"];
        await LoadProfileAsync();
    }

    /// <summary>Reads the catalog and the profile, and refreshes the pictures.</summary>
    private async Task LoadProfileAsync()
    {
        // The catalog is read only while it is empty, so an empty answer is asked again on the
        // next load.
        if (looks.Count == 0)
            looks = await Task.Run(() => profile.CatalogAsync(CancellationToken.None));

        (ProfileState? state, _) = await Task.Run(() => profile.ProfileAndNotifyAsync(CancellationToken.None));
        // A failed read keeps the last state, so the cards do not go blank.
        if (state is not null)
            own = state;
        RaisePictures();
    }

    /// <summary>Reads the profile, then the account and its membership.</summary>
    public async Task LoadAsync()
    {
        await LoadProfileAsync();
        JsonObject? me = await Task.Run(() => composition.Auth.MeAsync(CancellationToken.None));
        // With no answer only the membership line says so; the other fields keep what they had.
        if (me is null)
        {
            Membership = L["account.unreachable"];
            return;
        }

        Username = Str(me, "username") ?? "";
        Email = Str(me, "email") ?? "";
        IsVerified = me["emailVerified"]?.GetValue<bool>() ?? false;
        Verified = IsVerified ? L["account.verified"] : L["account.notVerified"];

        var sub = me["subscription"] as JsonObject;
        bool active = sub?["active"]?.GetValue<bool>() ?? false;
        bool lifetime = sub?["lifetime"]?.GetValue<bool>() ?? false;
        bool autoRenew = sub?["autoRenew"]?.GetValue<bool>() ?? false;
        string? end = Str(sub, "periodEnd");
        // A missing or unreadable end date leaves it empty, and then no renewal line is shown.
        string at = end is not null && DateTimeOffset.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? Day(t.ToLocalTime(), L.Language)
            : "";

        string? tier = Str(sub, "tier");
        Badge = MembershipTier.Label(tier) ?? "";
        // Lifetime comes before active, so a lifetime membership never shows a plan; a plan not
        // named here reads as timed.
        Membership = lifetime ? L[tier == "vipplus" ? "account.supporterLifetime" : "account.lifetime"] : active
            ? L[Str(sub, "plan") switch { "monthly" => "account.monthly", "supporterMonthly" => "account.supporterMonthly", _ => "account.timed" }]
            : L["account.none"];
        // A renewal line is shown only for an active, non-lifetime membership with a readable end
        // date; auto-renew decides between renews and ends.
        Renewal = lifetime || !active || at.Length == 0 ? "" : L.Format(autoRenew ? "account.renewsOn" : "account.endsOn", at);
    }

    /// <summary>Re-draws every text.</summary>
    public void LanguageChanged() => Raise(null);

    /// <summary>Opens the account page.</summary>
    public void OpenAccountPage() => CatalogLinks.OpenPage(composition.Platform, composition.Catalog.Policy, AccountPage);

    /// <summary>A day in the standard form of the day's own language.</summary>
    public static string Day(DateTimeOffset at, string language) => language switch
    {
        "en" => $"{at.Day} {MonthsEn[at.Month - 1]} {at.Year}",
        "de" => $"{at.Day}. {MonthsDe[at.Month - 1]} {at.Year}",
        _ => $"{at.Day} {MonthsTr[at.Month - 1]} {at.Year}",
    };

    /// <summary>A text of the object, as it is.</summary>
    private static string? Str(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>Rebuilds one line of the pickers; the frames' line starts with a cell for no frame.</summary>
    private void FillLine(ObservableCollection<LookCell> cells, string kind, string? worn)
    {
        cells.Clear();
        // The no-frame cell is always wearable and is the one marked worn while no frame is set.
        if (kind == "frame")
            cells.Add(new LookCell(null, kind, null, true, worn == null, L["profile.noFrame"]));

        foreach (Look look in looks.Where(l => l.Kind == kind))
        {
            bool wearable = own.Wearable.Contains(look.Id);
            (string key, string? arg) = Looks.Lock(look.Unlock);
            // The picture callback refills the line when a picture arrives; a wearable look has no
            // tip, and a locked one shows the unlock text with its argument, or empty.
            cells.Add(new LookCell(look.Id, kind, pictures.Get(look.Small, FillCells), wearable, worn == look.Id, wearable ? "" : L.Format(key, arg ?? "")));
        }
    }
}
