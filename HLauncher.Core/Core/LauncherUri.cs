namespace HLauncher.Core;

public enum LauncherVerb { Open, Play, Relaunch }

/// <summary>What a protocol link asks for; FromProtocol is set when it came from a second start.</summary>
public sealed record LauncherCommand(string Game, LauncherVerb Verb)
{
    public bool FromProtocol { get; init; }
}

public static class LauncherUri
{
    public const string Scheme = "hlauncher://";

    /// <summary>
    /// Parses exactly "--uri hlauncher://&lt;verb&gt;/&lt;gameId&gt;" (verb play, relaunch or open); null for
    /// other arguments, another scheme, a malformed link or a game not in <paramref name="knownGameIds"/>.
    /// </summary>
    public static LauncherCommand? FromArgs(string[] args, IReadOnlySet<string> knownGameIds)
    {
        if (args is not ["--uri", var link] || !link.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        // Shells may add a trailing slash to the link.
        if (link[Scheme.Length..].TrimEnd('/').Split('/') is not [var verb, var game] || !knownGameIds.Contains(game)) return null;
        LauncherVerb? parsed = verb.ToLowerInvariant() switch
        {
            "play" => LauncherVerb.Play,
            "relaunch" => LauncherVerb.Relaunch,
            "open" => LauncherVerb.Open,
            _ => null,
        };
        return parsed is { } v ? new LauncherCommand(game, v) : null;
    }
}
