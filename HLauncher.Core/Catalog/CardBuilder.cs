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
    public static GameCard Build(CatalogGame game, InstalledGame? site, SteamInstall? steam, bool hasUpdate, bool entitled)
        => throw new NotImplementedException("issue E");
}
