namespace HLauncher.Core;

/// <summary>The user's settings, stored as settings.json at the launcher root.</summary>
public sealed record LauncherSettings
{
    public string Language { get; init; } = "tr";
    public bool KeepInTray { get; init; } = true;
    public bool TrayNoticeShown { get; init; }
    public bool RememberSession { get; init; } = true;
    public bool SendCrashReports { get; init; }
    public bool Logging { get; init; }
    public bool SidesCollapsed { get; init; }
    /// <summary>Null means the default library, LauncherPaths.Games.</summary>
    public string? LibraryRoot { get; init; }
    /// <summary>Download cap; null means none.</summary>
    public long? BytesPerSecond { get; init; }
    public string? LastPlayed { get; init; }
    public IReadOnlyList<string>? SeenNews { get; init; }

    /// <summary>The games whose night background runs are switched on.</summary>
    public IReadOnlyList<string>? BackgroundGames { get; init; }

    public bool BackgroundOn(string gameId) => BackgroundGames?.Contains(gameId) == true;

    /// <summary>The switch set for the game; the stored set keeps only supported games.</summary>
    public LauncherSettings WithBackground(string gameId, bool on, IEnumerable<string> supportedGameIds)
    {
        var supported = supportedGameIds.ToHashSet();
        var games = (BackgroundGames ?? []).Where(id => id != gameId);
        if (on) games = games.Append(gameId);
        return this with { BackgroundGames = games.Where(supported.Contains).Distinct().ToList() };
    }
}
