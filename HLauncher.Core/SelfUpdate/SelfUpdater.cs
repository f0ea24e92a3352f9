namespace HLauncher.Core;

/// <summary>Fetches and prepares a newer launcher version next to the running one.</summary>
public sealed class SelfUpdater
{
    public SelfUpdater(HttpClient http, LauncherPaths paths, TrustStore trust, Func<DateTimeOffset> clock, ILauncherLog log, Func<string, bool> isAllowedRoot) { }

    public static Uri ChannelRoot(Uri releaseRoot, string channel) => throw new NotImplementedException("issue I");

    /// <summary>The version of a prepared newer launcher, or null.</summary>
    public Task<string?> PrepareAsync(Uri channelRoot, CancellationToken ct) => throw new NotImplementedException("issue I");
}

public static class Health
{
    /// <summary>A new launcher version confirms it started properly after a self-update.</summary>
    public static void ReportHealthy(string appDirectory, string? nonce) => throw new NotImplementedException("issue I");
}
