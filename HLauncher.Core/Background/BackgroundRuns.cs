using HLauncher.Manifest;

namespace HLauncher.Core;

/// <summary>A game's plan for unattended sessions; its members come with issue H.</summary>
public sealed class BackgroundPlan;

public sealed class BackgroundRun
{
    public DateTimeOffset Started { get; init; }
    public int ExitCode { get; init; }
    /// <summary>True when the stop was requested.</summary>
    public bool Asked { get; init; }
    /// <summary>The in-game minutes the session advanced.</summary>
    public int? GameMinutes { get; init; }
}

/// <summary>Runs unattended night sessions from a plan file, never while the player is busy or has the game open.</summary>
public sealed class BackgroundRuns
{
    public BackgroundRuns(LauncherPaths paths, IPlatform platform, ILauncherLog log) { }

    public static bool ShouldRun(bool enabled, bool firstStarted, bool running, bool busy) => throw new NotImplementedException("issue H");

    public static BackgroundPlan? Read(string path, InstalledGame game) => throw new NotImplementedException("issue H");

    public static string PlanPath(LauncherPaths paths, string gameId) => throw new NotImplementedException("issue H");

    /// <summary>The open night window by the server's clock; null when closed or unknown.</summary>
    public static Task<DateTimeOffset?> NightOpenAsync(HttpClient http, Uri central, CancellationToken ct)
        => throw new NotImplementedException("issue H");

    /// <summary>True while the launcher's own session of the game runs.</summary>
    public bool Owns(string gameId) => throw new NotImplementedException("issue H");

    public bool Supported(string gameId) => throw new NotImplementedException("issue H");

    public void Stop(string gameId) => throw new NotImplementedException("issue H");

    /// <summary>True when the session for <paramref name="window"/> has already run.</summary>
    public bool Spent(string gameId, DateTimeOffset window) => throw new NotImplementedException("issue H");

    public void Start(string gameId, BackgroundPlan plan, DateTimeOffset window) => throw new NotImplementedException("issue H");

    public BackgroundRun? Last(string gameId) => throw new NotImplementedException("issue H");

    /// <summary>False when the session did not end within <paramref name="limit"/>.</summary>
    public Task<bool> StopAndWaitAsync(string gameId, TimeSpan limit, CancellationToken ct) => throw new NotImplementedException("issue H");

    /// <summary>Records that the player started the game.</summary>
    public void Played(string gameId) => throw new NotImplementedException("issue H");
}
