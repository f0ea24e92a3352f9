/*
 * Runs CentralAuth end to end against one CentralServer shared by the whole class. It covers
 * registration outcomes, password sign-in with lockout, token renewal under a controlled clock,
 * and revocation that outlives a cut connection. It also covers browser sign-in and crash report
 * scrubbing and sending. Each test registers fresh random names so tests sharing the server never
 * collide. Auth builds a client whose parts any test may override.
 */
using Xunit;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using HLauncher.Core;
using HLauncher.Core.Auth;
using HLauncher.Core.Crash;

namespace HLauncher.Tests;

public sealed class AuthTests(CentralServer server) : IClassFixture<CentralServer>
{
    const string Password = "correct horse";
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// A loopback port that was free when probed; calls there fail and yield the Unreachable
    /// outcomes.
    /// </summary>
    static readonly Uri Nowhere = new($"http://127.0.0.1:{CentralServer.FreePort()}/");

    /// <summary>
    /// Each call makes a new CentralAuth with its own HttpClient and, unless one is passed, its own
    /// MemorySecrets, so a session carries over only when the same secrets object is shared.
    /// </summary>
    CentralAuth Auth(Uri? central = null, IPlatform? platform = null, MemorySecrets? secrets = null, HttpMessageHandler? handler = null, Func<DateTimeOffset>? clock = null)
        => new(new HttpClient(handler ?? new HttpClientHandler()), central ?? server.Address, platform ?? new Browser("", ""),
            secrets ?? new MemorySecrets(), clock ?? (() => DateTimeOffset.UtcNow), new LauncherPaths(Path.GetTempPath()), new NullLauncherLog());

    /// <summary>
    /// "u" plus the first 10 hex digits of a GUID, an 11-character name.
    /// </summary>
    static string NewName() => "u" + Guid.NewGuid().ToString("N")[..10];

    async Task<string> RegisteredAsync()
    {
        string name = NewName();
        Assert.Equal(RegisterOutcome.Ok, await Auth().RegisterAsync(name, name + "@x.org", Password, None));
        return name;
    }

    [Fact]
    public async Task RegistrationHasEachOutcome()
    {
        var auth = Auth();
        string name = NewName();
        Assert.Equal(RegisterOutcome.Ok, await auth.RegisterAsync(name, name + "@x.org", Password, None));
        Assert.True(auth.HasStoredSession);
        Assert.Contains("verifyEmail", auth.Pending);
        // The same address with "X.org" counts as taken, so email uniqueness ignores case.
        Assert.Equal(RegisterOutcome.EmailTaken, await auth.RegisterAsync(NewName(), name + "@X.org", Password, None));
        Assert.Equal(RegisterOutcome.UsernameTaken, await auth.RegisterAsync(name, NewName() + "@x.org", Password, None));
        // A name containing a space is rejected as Invalid and leaves a message for the user.
        Assert.Equal(RegisterOutcome.Invalid, await auth.RegisterAsync("a b", NewName() + "@x.org", Password, None));
        Assert.NotNull(auth.LastMessage);
        Assert.Equal(RegisterOutcome.Unreachable, await Auth(Nowhere).RegisterAsync(NewName(), "n@x.org", Password, None));
    }

    [Fact]
    public async Task SignInSaysWrongThenLockedWithRetryAfterAndUnreachable()
    {
        string name = await RegisteredAsync();
        var auth = Auth();
        // The email address is accepted as the login.
        Assert.NotNull(await auth.SignInWithPasswordAsync(name + "@x.org", Password, None));
        Assert.Null(await auth.SignInWithPasswordAsync(name, "wrong password", None));
        Assert.Equal(AuthProblem.InvalidCredentials, auth.LastProblem);
        // One earlier failure plus these four makes five wrong passwords, after which the account
        // reports Locked with a wait of 600 to 900 seconds.
        for (int i = 0; i < 4; i++) await auth.SignInWithPasswordAsync(name, "wrong password", None);
        Assert.Equal(AuthProblem.Locked, auth.LastProblem);
        Assert.InRange(auth.RetryAfterSeconds, 600, 900);
        // Locked means locked, even for the right password.
        Assert.Null(await auth.SignInWithPasswordAsync(name, Password, None));
        Assert.Equal(AuthProblem.Locked, auth.LastProblem);
        var away = Auth(Nowhere);
        Assert.Null(await away.SignInWithPasswordAsync(name, Password, None));
        Assert.Equal(AuthProblem.Unreachable, away.LastProblem);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRenewedAndVerificationClearsPending()
    {
        string name = await RegisteredAsync();
        // The clock lambda captures this local, so adding an hour below moves the client's notion
        // of now without waiting.
        var now = DateTimeOffset.UtcNow;
        var secrets = new MemorySecrets();
        var auth = Auth(secrets: secrets, clock: () => now);
        var first = await auth.SignInWithPasswordAsync(name, Password, None);
        // While the access token is fresh, CurrentAsync returns the same session object without
        // contacting the server.
        Assert.Same(first, await auth.CurrentAsync());
        now += TimeSpan.FromHours(1);
        var renewed = await auth.CurrentAsync();
        Assert.NotEqual(first!.AccessToken, renewed!.AccessToken);
        Assert.Equal(name, (string?)(await auth.MeAsync())!["username"]);
        // A newly registered account gets no download root for this game and channel.
        Assert.Null(await auth.DownloadRootAsync("game", "stable", None));
        // A new launcher start finds the session in the secret store.
        Assert.True(Auth(secrets: secrets).HasStoredSession);
        Assert.True(await auth.SendVerificationAsync(None));
        // The server logs outgoing verification mail to its output; the regex takes the link from
        // the last line addressed to this user.
        string link = Regex.Matches(server.Output, $@"to {name}@x\.org: (\S+)").Last().Groups[1].Value;
        using (var http = new HttpClient()) (await http.GetAsync(link)).EnsureSuccessStatusCode();
        // Dropping the access token forces CurrentAsync back to the server, and the session it
        // gets reports no pending steps.
        auth.ForgetAccess();
        await auth.CurrentAsync();
        Assert.Empty(auth.Pending);
    }

    [Fact]
    public async Task AFailedRevocationIsKeptAndRetried()
    {
        string name = await RegisteredAsync();
        var secrets = new MemorySecrets();
        var line = new Cuttable();
        var auth = Auth(secrets: secrets, handler: line);
        await auth.SignInWithPasswordAsync(name, Password, None);
        string refresh = secrets.Values["central.refresh"];
        line.Down = true;
        // With the line cut, sign-out reports false yet still clears the local session, keeping
        // the refresh token for a later revoke.
        Assert.False(await auth.SignOutAsync(None));
        Assert.False(auth.HasStoredSession);
        line.Down = false;
        using var http = new HttpClient();
        // Posts the saved refresh token straight to the server: 200 means it is still valid, 401
        // that it was revoked.
        async Task<int> RefreshAsync() => (int)(await http.PostAsJsonAsync(new Uri(server.Address, "auth/refresh"), new { refreshToken = refresh })).StatusCode;
        Assert.Equal(200, await RefreshAsync());
        await auth.RetryPendingRevokesAsync(None);
        Assert.Equal(401, await RefreshAsync());
        // After a successful retry the stored list of pending revokes is removed.
        Assert.False(secrets.Values.ContainsKey("central.revokes"));
    }

    [Fact]
    public async Task BrowserSignInComesBackOnTheLoopback()
    {
        string name = await RegisteredAsync();
        var auth = Auth(platform: new Browser(name, Password));
        Assert.NotNull(await auth.SignInAsync(None));
        Assert.True(auth.HasStoredSession);
    }

    [Fact]
    public void ScrubRemovesHomeUserNameProfilesAndMail()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Mixes the real home path and user name with sample Windows and Unix profile paths and a
        // mail address.
        string text = CrashReporter.Scrub($"at {Path.Combine(home, "x.cs")} by {Environment.UserName}; C:\\Users\\Bob\\a.txt /home/bob/b mail bob.smith@x.org");
        Assert.DoesNotContain(home, text);
        Assert.DoesNotContain(Environment.UserName, text, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Bob", text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task ACrashReportGoesOutScrubbedOnlyWhenEnabled()
    {
        bool enabled = false;
        // The enabled flag is read through a closure at each send, so flipping the local changes
        // the reporter's behaviour.
        var reporter = new CrashReporter(() => server.Address, () => Task.FromResult<string?>(null), () => enabled);
        string file = Path.Combine(server.Data, "crashes.jsonl"), home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        await reporter.SendAsync(new InvalidOperationException("first " + home), "1.0");
        // While disabled, nothing reaches the server and its crash log file is never created.
        Assert.False(File.Exists(file));
        enabled = true;
        await reporter.SendAsync(new InvalidOperationException("second " + home), "1.0");
        string kept = File.ReadAllText(file);
        Assert.Contains("second", kept);
        Assert.DoesNotContain(home, kept);
    }
}
