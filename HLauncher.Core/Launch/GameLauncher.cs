using HLauncher.Core.Steam;
using HLauncher.Manifest;

namespace HLauncher.Core;

public enum LaunchResult { Started, NotInstalled, NeedsRepair, SteamBusy, NoExecutable, AlreadyRunning, SwapPending, Failed }

/// <summary>Starts installed games, from the site or through Steam.</summary>
public sealed class GameLauncher
{
    public GameLauncher(LauncherPaths paths, InstallStore installs, IPlatform platform, ILauncherLog log) { }

    public LaunchResult PlaySteam(SteamInstall steam) => throw new NotImplementedException("issue G");

    /// <summary><paramref name="args"/> is null or ["--hl-pipe", pipeName].</summary>
    public LaunchResult PlaySite(CatalogGame game, IReadOnlyList<string>? args) => throw new NotImplementedException("issue G");

    /// <summary>The game still runs 30 s after its start, so the new build is kept rather than rolled back.</summary>
    public void ConfirmHealthy(string gameId) => throw new NotImplementedException("issue G");

    /// <summary>The game's executable, or null when it has none.</summary>
    public static string? Executable(InstalledGame site) => throw new NotImplementedException("issue G");
}
