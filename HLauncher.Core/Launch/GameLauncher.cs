using System.ComponentModel;
using System.Text.Json;
using HLauncher.Core.Steam;
using HLauncher.Manifest;

namespace HLauncher.Core;

public enum LaunchResult { Started, NotInstalled, NeedsRepair, SteamBusy, NoExecutable, AlreadyRunning, SwapPending, Failed }

/// <summary>Starts installed games, from the site or through Steam.</summary>
public sealed class GameLauncher(LauncherPaths paths, InstallStore installs, IPlatform platform, ILauncherLog log)
{
    /// <summary>Opens the game through Steam, unless Steam is updating it.</summary>
    public LaunchResult PlaySteam(SteamInstall steam)
    {
        if (steam.Updating) return LaunchResult.SteamBusy;
        try
        {
            platform.OpenUri(SteamLibrary.RunUri(steam.AppId));
            return LaunchResult.Started;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            log.Warn("launch.steam.failed " + steam.AppId, e);
            return LaunchResult.Failed;
        }
    }

    /// <summary>
    /// Starts the installed executable from its install folder. <paramref name="args"/> is null or ["--hl-pipe", pipeName].
    /// </summary>
    public LaunchResult PlaySite(CatalogGame game, IReadOnlyList<string>? args)
    {
        var site = installs.Get(game.Id);
        if (site is null) return LaunchResult.NotInstalled;
        if (installs.SwapPending(game.Id)) return LaunchResult.SwapPending;
        if (platform.IsProcessRunningFrom(site.InstallDir)) return LaunchResult.AlreadyRunning;
        if (!IntegrityChecker.Fast(site).Clean) return LaunchResult.NeedsRepair;
        if (Executable(site) is not { } exe || !File.Exists(exe)) return LaunchResult.NoExecutable;
        try
        {
            platform.StartProcess(exe, args ?? [], site.InstallDir);
            return LaunchResult.Started;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            log.Warn("launch.failed " + game.Id, e);
            return LaunchResult.Failed;
        }
    }

    /// <summary>
    /// The game still runs 30 s after its start, so its build counts as healthy: healthy/&lt;id&gt;.json under the
    /// user's root names the build.
    /// </summary>
    public void ConfirmHealthy(string gameId)
    {
        if (installs.Get(gameId) is not { } site) return;
        var file = Path.Combine(paths.Root, "healthy", gameId + ".json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(
                new { site.Version, site.Build, At = DateTimeOffset.UtcNow }, LauncherJson.Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { log.Warn("launch.healthy.failed " + gameId, e); }
    }

    /// <summary>The game's executable (full path), or null when its release names none.</summary>
    public static string? Executable(InstalledGame site)
        => site.Executable is { Length: > 0 } relative ? Path.GetFullPath(Path.Combine(site.InstallDir, relative)) : null;
}
