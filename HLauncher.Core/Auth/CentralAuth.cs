using System.Text.Json.Nodes;

namespace HLauncher.Core.Auth;

/// <summary>
/// The session against the central account service: tokens kept through ISecretStore, sign-in, registration,
/// sign-out, account queries, download roots and launch codes. The transport of every Friends, Social and
/// Profile client.
/// </summary>
public sealed class CentralAuth
{
    public CentralAuth(HttpClient http, Uri central, IPlatform platform, ISecretStore secrets, Func<DateTimeOffset> clock, LauncherPaths paths, ILauncherLog log)
        => Central = central;

    public Uri Central { get; }
    public bool HasStoredSession => throw new NotImplementedException("issue C");
    /// <summary>Actions the account still has to complete, e.g. "verifyEmail".</summary>
    public IReadOnlySet<string> Pending => throw new NotImplementedException("issue C");
    public AuthProblem LastProblem => throw new NotImplementedException("issue C");
    public int RetryAfterSeconds => throw new NotImplementedException("issue C");
    /// <summary>The server's message from the last failed call.</summary>
    public string? LastMessage => throw new NotImplementedException("issue C");

    /// <summary>Drops the cached access token so the next CurrentAsync asks the server again.</summary>
    public void ForgetAccess() => throw new NotImplementedException("issue C");

    public Task<AuthTokens?> CurrentAsync(CancellationToken ct = default) => throw new NotImplementedException("issue C");

    /// <summary>Sign-in without a password, through the browser.</summary>
    public Task<AuthTokens?> SignInAsync(CancellationToken ct) => throw new NotImplementedException("issue C");

    public Task<AuthTokens?> SignInWithPasswordAsync(string login, string password, CancellationToken ct)
        => throw new NotImplementedException("issue C");

    public Task<RegisterOutcome> RegisterAsync(string username, string email, string password, CancellationToken ct)
        => throw new NotImplementedException("issue C");

    public Task<bool> SignOutAsync(CancellationToken ct) => throw new NotImplementedException("issue C");

    /// <summary>False when the server refused to send the mail now.</summary>
    public Task<bool> SendVerificationAsync(CancellationToken ct) => throw new NotImplementedException("issue C");

    /// <summary>The download root of a game's channel, or null when the account has no right to it.</summary>
    public Task<Uri?> DownloadRootAsync(string gameId, string channel, CancellationToken ct)
        => throw new NotImplementedException("issue C");

    public Task<string?> LaunchCodeAsync(string gameId, CancellationToken ct) => throw new NotImplementedException("issue C");

    public Task<JsonObject?> MeAsync(CancellationToken ct = default) => throw new NotImplementedException("issue C");

    /// <summary>Retries token revocations that failed earlier.</summary>
    public Task RetryPendingRevokesAsync(CancellationToken ct) => throw new NotImplementedException("issue C");
}
