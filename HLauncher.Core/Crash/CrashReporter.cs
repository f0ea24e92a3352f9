namespace HLauncher.Core.Crash;

/// <summary>Sends crash reports, when the user allows it, with personal data scrubbed.</summary>
public sealed class CrashReporter
{
    public CrashReporter(Func<Uri> central, Func<Task<string?>> accessToken, Func<bool> enabled) { }

    public Task SendAsync(Exception error, string version) => throw new NotImplementedException("issue C");

    /// <summary>Removes personal data such as paths and user names from log and crash text.</summary>
    public static string Scrub(string text) => throw new NotImplementedException("issue C");
}
