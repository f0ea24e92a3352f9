using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace HLauncher.App.ViewModels;
/// <summary>One action a menu card can offer. Label is what the user reads; Run is what happens
/// when they press it.</summary>
public sealed record CardAction(
    string Label,
    Func<Task> Run,
    bool Enabled = true,
    bool Danger = false,
    bool Working = false,
    Func<bool>? IsOn = null,
    Func<string>? Detail = null)  // one live fact, computed when asked
{
    /// <summary>Not possible yet, but not refused either — it will be. Rendered gentle, not "blocked".</summary>
    public bool Soon => !Enabled && !Working;
}


/// <summary>
/// Display state for one game's card. Derived values (Busy, ProgressText, Primary, Secondary,
/// MoreEnabled, HasIcon, HasHero) are only refreshed through the setters that raise their names, so
/// a new derived value needs a raise beside its source.
/// </summary>
public sealed class GameCardViewModel : ViewModelBase
{
    public required string GameId { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Unknown game ids fall back to "dust".
    /// </summary>
    public string Ambience => GameId switch
    {
        "cogito" => "fireflies",
        "evolia" => "embers",
        _ => "dust",
    };

    private string _status = "";
    private double _progress;

    public string Status { get => _status; set => Set(ref _status, value); }
    public double Progress
    {
        get => _progress;
        // Busy and ProgressText read Progress, so they are raised here only when the value
        // actually changed.
        set { if (Set(ref _progress, value)) { Raise("Busy"); Raise("ProgressText"); } }
    }
    public string PercentPattern { get; init; } = "%{0}";
    // The one place a fraction becomes a percent. Floored — "99" finishing at 100 is honest,
    // "100" stuck at 99 is not.
    public string ProgressText => string.Format(CultureInfo.InvariantCulture, PercentPattern, (int)Math.Floor(Progress * 100));
    /// <summary>
    /// Zero and one both count as idle, so a finished or unstarted task shows no busy state.
    /// </summary>
    public bool Busy => Progress is > 0 and < 1;

    private string _step = "";

    /// <summary>What the work under way actually is, named. Empty when nothing is running.</summary>
    public string Step { get => _step; set => Set(ref _step, value); }
    /// <summary>The card's badge. Game-fixed, so it rides the VM.</summary>
    public string BadgeText { get; init; } = "";
    public string Blurb { get; init; } = "";

    private bool _selected;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }

    private Bitmap? _icon;
    public Bitmap? Icon { get => _icon; set { if (Set(ref _icon, value)) Raise("HasIcon"); } }
    public bool HasIcon => Icon is not null;

    private IReadOnlyList<CardAction> _actions = Array.Empty<CardAction>();
    /// <summary>What the card can do, most-wanted first.</summary>
    public IReadOnlyList<CardAction> Actions
    {
        get => _actions;
        // Primary, Secondary and MoreEnabled are all computed from the list, so replacing it must
        // re-announce all three.
        set { if (Set(ref _actions, value)) { Raise("Primary"); Raise("Secondary"); Raise("MoreEnabled"); } }
    }

    /// <summary>
    /// The overflow menu stays closed while the primary action is working, unless the game is
    /// running. An empty Secondary always closes it.
    /// </summary>
    public bool MoreEnabled => Secondary.Count > 0 && (Running || Primary is not { Working: true });

    /// <summary>True while the game is running.</summary>
    public bool Running { get; init; }

    private bool _hasUnseenNews;
    /// <summary>True while there is news the player hasn't opened the window to read.</summary>
    public bool HasUnseenNews { get => _hasUnseenNews; set => Set(ref _hasUnseenNews, value); }

    /// <summary>What a screen reader should say the card is: the game's title.</summary>
    public string SpokenName => Title;

    /// <summary>Where this game announces its patch notes.</summary>
    public string? NotesUrl { get; init; }

    /// <summary>The always-visible button — the one thing the card asks for.</summary>
    public CardAction? Primary => _actions.Count > 0 ? _actions[0] : null;

    private string _dot = "none";
    /// <summary>update | installed | none: the one status light a card can show.</summary>
    public string Dot { get => _dot; set => Set(ref _dot, value); }

    /// <summary>
    /// Builds a new list on every read. Empty when there are zero or one actions.
    /// </summary>
    public IReadOnlyList<CardAction> Secondary =>
        [.. _actions.Skip(1)];
    private Bitmap? _hero;
    public Bitmap? Hero { get => _hero; set { if (Set(ref _hero, value)) Raise("HasHero"); } }
    public bool HasHero => Hero is not null;

}
