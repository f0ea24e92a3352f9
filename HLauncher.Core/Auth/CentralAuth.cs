using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HLauncher.Core.Auth;

// The central service's paths and JSON (stubs/central speaks the same), relative to Central:
//   POST auth/register {username, email, password}   201 {accountId} | 400 invalid | 409 emailTaken, usernameTaken | 429
//   POST auth/login {login, password}                 200 tokens | 401 invalidCredentials | 423 locked | 429 limited
//   POST auth/refresh {refreshToken}                  200 tokens | 401 invalidToken
//   POST auth/revoke {refreshToken}                   204
//   GET  signin?redirect=<loopback>&state=            the browser sign-in page; it redirects to redirect?code=&state=
//   POST auth/code {code}                             200 tokens | 400 invalidCode
//   GET  me                                  bearer   200 the account JSON: {accountId, username, email, emailVerified,
//                                                     subscription {active, lifetime, autoRenew, periodEnd, tier, plan}, pending}
//   POST me/verification                     bearer   202 | 409 alreadyVerified | 429 limited (the mail holds GET verify?token=)
//   POST language {language}                 bearer when signed in   204
//   GET  games/{id}/download-root?channel=   bearer   200 {root} | 404 noRight
//   POST games/{id}/launch-code              bearer   200 {code} | 404 noRight
//   POST crash {version, os, type, message, stack}    bearer when signed in   204
// tokens = {accessToken, refreshToken, expiresIn (seconds), pending: ["verifyEmail", ...]};
// a refusal = {error, message}, with Retry-After (seconds) on 423 and 429; a bearer that has run out gets 401.

/// <summary>
/// The session against the central account service: tokens kept through ISecretStore, sign-in, registration,
/// sign-out, account queries, download roots and launch codes. The transport of every Friends, Social and
/// Profile client.
/// </summary>
public sealed class CentralAuth
{
    const string RefreshKey = "central.refresh", RevokesKey = "central.revokes";
    readonly HttpClient http;
    readonly IPlatform platform;
    readonly ISecretStore secrets;
    readonly Func<DateTimeOffset> clock;
    readonly ILauncherLog log;
    readonly SemaphoreSlim gate = new(1, 1);
    string? refresh;
    AuthTokens? access;

    public CentralAuth(HttpClient http, Uri central, IPlatform platform, ISecretStore secrets, Func<DateTimeOffset> clock, LauncherPaths paths, ILauncherLog log)
    {
        Central = LauncherJson.Folder(central);
        this.http = http;
        this.platform = platform;
        this.secrets = secrets;
        this.clock = clock;
        this.log = log;
        refresh = secrets.Read(RefreshKey);
    }

    public Uri Central { get; }
    public bool HasStoredSession => refresh != null;
    /// <summary>Actions the account still has to complete, e.g. "verifyEmail", as of the last token or /me answer.</summary>
    public IReadOnlySet<string> Pending { get; private set; } = new HashSet<string>();
    public AuthProblem LastProblem { get; private set; }
    public int RetryAfterSeconds { get; private set; }
    /// <summary>The server's message from the last failed call.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>Drops the cached access token so the next CurrentAsync asks the server again.</summary>
    public void ForgetAccess() => access = null;

    /// <summary>The live tokens; an access token that has run out (or nearly) is renewed from the stored refresh token.</summary>
    public async Task<AuthTokens?> CurrentAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (access is { } live && live.ExpiresAt > clock().AddSeconds(10)) return live;
            access = null;
            if (refresh is not { } stored) return null;
            using var answer = await SendAsync(HttpMethod.Post, "auth/refresh", new JsonObject { ["refreshToken"] = stored }, null, ct);
            // Only the server's refusal ends the session; an unreachable server keeps it for later.
            if (answer?.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest) Keep(null);
            return await TokensAsync(answer, ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>Sign-in without a password: the central sign-in page in the browser, answered on a loopback address.</summary>
    public async Task<AuthTokens?> SignInAsync(CancellationToken ct)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Windows may refuse an address prefix to a user without admin rights; "localhost" is always allowed.
        using var listener = Listen("127.0.0.1", port) ?? Listen("localhost", port);
        if (listener == null) return null;
        string back = listener.Prefixes.First() + "cb";
        platform.OpenUri(new Uri(Central, $"signin?redirect={Uri.EscapeDataString(back)}&state={state}").AbsoluteUri);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            while (true)
            {
                var context = await listener.GetContextAsync().WaitAsync(wait.Token);
                string? code = context.Request.QueryString["code"];
                // Anything but the answer to this sign-in (a favicon, a stale tab) is turned away.
                bool mine = context.Request.Url?.AbsolutePath == "/cb" && context.Request.QueryString["state"] == state && code != null;
                byte[] page = Encoding.UTF8.GetBytes(mine ? "Signed in. You can close this page." : "Not found.");
                context.Response.StatusCode = mine ? 200 : 404;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(page, ct);
                context.Response.Close();
                if (!mine) continue;
                using var answer = await SendAsync(HttpMethod.Post, "auth/code", new JsonObject { ["code"] = code }, null, ct);
                return await TokensAsync(answer, ct);
            }
        }
        catch (OperationCanceledException) { return null; }
    }

    HttpListener? Listen(string host, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        try { listener.Start(); return listener; }
        catch (HttpListenerException e)
        {
            log.Warn("central.signin.listen " + host, e);
            listener.Close();
            return null;
        }
    }

    public async Task<AuthTokens?> SignInWithPasswordAsync(string login, string password, CancellationToken ct)
    {
        using var answer = await SendAsync(HttpMethod.Post, "auth/login", new JsonObject { ["login"] = login, ["password"] = password }, null, ct);
        return await TokensAsync(answer, ct);
    }

    /// <summary>Creates the account, then signs it in.</summary>
    public async Task<RegisterOutcome> RegisterAsync(string username, string email, string password, CancellationToken ct)
    {
        using var answer = await SendAsync(HttpMethod.Post, "auth/register",
            new JsonObject { ["username"] = username, ["email"] = email, ["password"] = password }, null, ct);
        if (answer == null) return RegisterOutcome.Unreachable;
        if (!answer.IsSuccessStatusCode)
            return await RefusedAsync(answer, ct) switch
            {
                "emailTaken" => RegisterOutcome.EmailTaken,
                "usernameTaken" => RegisterOutcome.UsernameTaken,
                "needsAppAttestation" => RegisterOutcome.NeedsAppAttestation,
                _ => LastProblem switch
                {
                    AuthProblem.Limited => RegisterOutcome.Limited,
                    AuthProblem.Unreachable => RegisterOutcome.Unreachable,
                    _ => RegisterOutcome.Invalid,
                },
            };
        return await SignInWithPasswordAsync(username, password, ct) != null ? RegisterOutcome.Ok : RegisterOutcome.CreatedThenLoginFailed;
    }

    /// <summary>
    /// Forgets the session here and revokes it on the server. False when the revocation failed: it is kept and
    /// retried by RetryPendingRevokesAsync, and the session is gone here either way.
    /// </summary>
    public async Task<bool> SignOutAsync(CancellationToken ct)
    {
        string? old = refresh;
        Keep(null);
        if (old == null || await RevokeAsync(old, ct)) return true;
        Revokes = [.. Revokes, old];
        return false;
    }

    /// <summary>False when the server refused to send the mail now.</summary>
    public async Task<bool> SendVerificationAsync(CancellationToken ct)
    {
        using var answer = await AuthorizedAsync(HttpMethod.Post, "me/verification", null, ct);
        return answer is { IsSuccessStatusCode: true };
    }

    /// <summary>The download root of a game's channel, or null when the account has no right to it.</summary>
    public async Task<Uri?> DownloadRootAsync(string gameId, string channel, CancellationToken ct)
    {
        var json = await JsonAsync(HttpMethod.Get, $"games/{Uri.EscapeDataString(gameId)}/download-root?channel={Uri.EscapeDataString(channel)}", ct);
        return Uri.TryCreate(Text(json, "root"), UriKind.Absolute, out var root) ? root : null;
    }

    public async Task<string?> LaunchCodeAsync(string gameId, CancellationToken ct)
        => Text(await JsonAsync(HttpMethod.Post, $"games/{Uri.EscapeDataString(gameId)}/launch-code", ct), "code");

    /// <summary>The account JSON; it also renews Pending.</summary>
    public async Task<JsonObject?> MeAsync(CancellationToken ct = default)
    {
        var me = await JsonAsync(HttpMethod.Get, "me", ct);
        if (me?["pending"] is JsonArray pending) Pending = Names(pending);
        return me;
    }

    /// <summary>Retries token revocations that failed earlier; those that fail again stay.</summary>
    public async Task RetryPendingRevokesAsync(CancellationToken ct)
    {
        var left = new List<string>();
        foreach (string old in Revokes)
            if (!await RevokeAsync(old, ct)) left.Add(old);
        Revokes = left;
    }

    /// <summary>
    /// A call with the access token; a 401 renews the token once and tries again. Null when signed out or
    /// unreachable. The Friends, Social and Profile clients go through here.
    /// </summary>
    public async Task<HttpResponseMessage?> AuthorizedAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            if (await CurrentAsync(ct) is not { } tokens) return null;
            var answer = await SendAsync(method, path, body, tokens.AccessToken, ct);
            if (answer?.StatusCode != HttpStatusCode.Unauthorized || attempt > 0) return answer;
            answer.Dispose();
            ForgetAccess();
        }
    }

    async Task<JsonObject?> JsonAsync(HttpMethod method, string path, CancellationToken ct)
    {
        using var answer = await AuthorizedAsync(method, path, null, ct);
        if (answer is not { IsSuccessStatusCode: true })
        {
            if (answer != null) await RefusedAsync(answer, ct);
            return null;
        }
        return await ReadAsync(answer, ct);
    }

    static async Task<JsonObject?> ReadAsync(HttpResponseMessage answer, CancellationToken ct)
    {
        try { return JsonNode.Parse(await answer.Content.ReadAsStringAsync(ct)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>One request; null (and Unreachable) when the server cannot be reached.</summary>
    async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, JsonNode? body, string? bearer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(Central, path)) { Content = body == null ? null : JsonContent.Create(body) };
        if (bearer != null) request.Headers.Authorization = new("Bearer", bearer);
        try { return await http.SendAsync(request, ct); }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            log.Warn("central.unreachable " + path.Split('?')[0], e);
            (LastProblem, RetryAfterSeconds, LastMessage) = (AuthProblem.Unreachable, 0, null);
            return null;
        }
    }

    /// <summary>Tokens from a token answer, kept; or null with the problem recorded.</summary>
    async Task<AuthTokens?> TokensAsync(HttpResponseMessage? answer, CancellationToken ct)
    {
        if (answer == null) return null;
        if (!answer.IsSuccessStatusCode)
        {
            await RefusedAsync(answer, ct);
            return null;
        }
        var json = await ReadAsync(answer, ct);
        if (Text(json, "accessToken") is not { } token || Text(json, "refreshToken") is not { } renewal)
        {
            (LastProblem, LastMessage) = (AuthProblem.Refused, null);
            return null;
        }
        Keep(renewal);
        Pending = json!["pending"] is JsonArray pending ? Names(pending) : new HashSet<string>();
        (LastProblem, RetryAfterSeconds, LastMessage) = (AuthProblem.None, 0, null);
        return access = new AuthTokens { AccessToken = token, ExpiresAt = clock().AddSeconds(json["expiresIn"]?.GetValue<int>() ?? 0) };
    }

    /// <summary>Records a refusal's problem, Retry-After and message; returns its error code.</summary>
    async Task<string?> RefusedAsync(HttpResponseMessage answer, CancellationToken ct)
    {
        var json = await ReadAsync(answer, ct);
        LastProblem = answer.StatusCode switch
        {
            HttpStatusCode.Unauthorized => AuthProblem.InvalidCredentials,
            HttpStatusCode.Locked => AuthProblem.Locked,
            HttpStatusCode.TooManyRequests => AuthProblem.Limited,
            >= HttpStatusCode.InternalServerError => AuthProblem.Unreachable,
            _ => AuthProblem.Refused,
        };
        RetryAfterSeconds = (int)(answer.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0);
        LastMessage = Text(json, "message");
        return Text(json, "error");
    }

    /// <summary>A 4xx answer also settles a revocation: asking again would not change it.</summary>
    async Task<bool> RevokeAsync(string old, CancellationToken ct)
    {
        using var answer = await SendAsync(HttpMethod.Post, "auth/revoke", new JsonObject { ["refreshToken"] = old }, null, ct);
        return answer != null && answer.StatusCode < HttpStatusCode.InternalServerError;
    }

    /// <summary>The stored refresh token; null signs out here.</summary>
    void Keep(string? renewal)
    {
        if (renewal == null) (access, Pending) = (null, new HashSet<string>());
        refresh = renewal;
        try { secrets.Write(RefreshKey, renewal); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log.Warn("central.secrets.failed", e); }
    }

    /// <summary>Refresh tokens whose revocation failed, kept in the secret store (a file under the user's root).</summary>
    IReadOnlyList<string> Revokes
    {
        get => secrets.Read(RevokesKey)?.Split('\n', StringSplitOptions.RemoveEmptyEntries) ?? [];
        set
        {
            try { secrets.Write(RevokesKey, value.Count == 0 ? null : string.Join('\n', value)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log.Warn("central.secrets.failed", e); }
        }
    }

    static HashSet<string> Names(JsonArray array) => [.. array.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>()];

    static string? Text(JsonObject? json, string key) => json is null ? null : FriendsList.Str(json, key);
}
