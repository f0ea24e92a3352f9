using HLauncher.Core.Steam;
using HLauncher.Manifest;

namespace HLauncher.Core;

public enum CardButton { Play, Install, Update, Repair, Subscribe, Shop, SteamOpen, SteamSubscribe, SteamPlaying, SteamSoon }

/// <summary>Which copies and buttons a game card shows; the first button is the main one.</summary>
public sealed class GameCard
{
    public IReadOnlyList<GameCopy> Copies { get; init; } = [];
    public IReadOnlyList<CardButton> Buttons { get; init; } = [];
}

/// <summary>One copy of the game on this machine, from the site or from Steam.</summary>
public sealed class GameCopy
{
    public string? Version { get; init; }
}

public static class CardBuilder
{
    /// <summary>
    /// The site copy's buttons first (Update when there is one, Play, Repair; or Install when entitled, else Subscribe,
    /// with Shop when the game has a shop), then Steam's (open, or updating, when installed; else buy and open, or soon).
    /// </summary>
    public static GameCard Build(CatalogGame game, InstalledGame? site, SteamInstall? steam, bool hasUpdate, bool entitled)
    {
        List<GameCopy> copies = [];
        List<CardButton> buttons = [];
        if (site is not null)
        {
            copies.Add(new GameCopy { Version = site.Version });
            if (hasUpdate) buttons.Add(CardButton.Update);
            buttons.AddRange([CardButton.Play, CardButton.Repair]);
        }
        else if (game.Site is not null || game.Steam is null)
        {
            buttons.Add(entitled ? CardButton.Install : CardButton.Subscribe);
            if (!entitled && game.Links.Shop is not null) buttons.Add(CardButton.Shop);
        }
        if (steam is not null)
        {
            copies.Add(new GameCopy());
            buttons.Add(steam.Updating ? CardButton.SteamPlaying : CardButton.SteamOpen);
        }
        else if (game.Steam is { } channel)
            buttons.AddRange(channel.Soon ? [CardButton.SteamSoon] : [CardButton.SteamSubscribe, CardButton.SteamOpen]);
        return new GameCard { Copies = copies, Buttons = buttons };
    }
}
