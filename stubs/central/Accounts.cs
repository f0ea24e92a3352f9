// Part of the central service's stand-in: accounts with PBKDF2 passwords, expiring access tokens and revocable
// refresh tokens, lock-out, registration and mail limits, verification mail (its link is logged, not sent), the
// browser sign-in page, the language report and per-game rights (none until releases are added).
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Central;

public sealed class Account
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public bool EmailVerified { get; set; }
    public string? VerifyToken { get; set; }
    public List<DateTimeOffset> Mails { get; set; } = [];
    public int Failures { get; set; }
    public DateTimeOffset LockedUntil { get; set; }
    /// <summary>SHA-256 of each live refresh token.</summary>
    public List<string> Refresh { get; set; } = [];
    public string? Language { get; set; }
    /// <summary>Set only through --test-hooks: memberships are a purchase.</summary>
    public JsonObject? Subscription { get; set; }
}

/// <summary>A refusal as the launcher reads it: {error, message}, with Retry-After when waiting helps.</summary>
public sealed record Refusal(int Status, string Error, string Message, int RetryAfter = 0) : IResult
{
    public Task ExecuteAsync(HttpContext c)
    {
        if (RetryAfter > 0) c.Response.Headers.RetryAfter = RetryAfter.ToString();
        return Results.Json(new { error = Error, message = Message }, statusCode: Status).ExecuteAsync(c);
    }
}

public sealed class Accounts(DataFolder data, TimeSpan accessLife, TimeSpan lockFor, int registerLimit)
{
    const string Store = "accounts.json";
    const int MaxFailures = 5, MailsPerHour = 3;
    readonly Lock gate = new();
    readonly List<Account> list = data.Load<List<Account>>(Store);
    // Access tokens and sign-in codes live in memory only; after a restart the launcher refreshes.
    readonly Dictionary<string, (Account Who, string Refresh, DateTimeOffset Until)> access = [];
    readonly Dictionary<string, (Account Who, DateTimeOffset Until)> codes = [];
    readonly Dictionary<string, List<DateTimeOffset>> registrations = [];

    /// <summary>The download root for (account, game, channel); null means no right. Releases set it.</summary>
    public Func<Account, string, string, string?> DownloadRoot { get; set; } = (_, _, _) => null;
    /// <summary>A launch code for (account, game); null means none.</summary>
    public Func<Account, string, string?> LaunchCode { get; set; } = (_, _) => null;

    /// <summary>The account whose live access token the request carries, or null.</summary>
    public Account? Bearer(HttpRequest request)
    {
        string auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (gate)
            return access.TryGetValue(auth[7..], out var a) && a.Until > DateTimeOffset.UtcNow ? a.Who : null;
    }

    /// <summary>The first account that matches; the social part finds friends through it.</summary>
    public Account? Lookup(Func<Account, bool> match)
    {
        lock (gate) return list.FirstOrDefault(match);
    }

    public void Map(WebApplication app, bool testHooks)
    {
        app.MapPost("/auth/register", Register);
        app.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (gate)
            {
                var (a, no) = Check(Str(b, "login"), Str(b, "password"));
                return a != null ? Tokens(a) : no!;
            }
        });
        app.MapPost("/auth/refresh", async (HttpRequest r) =>
        {
            string refresh = Str(await Body(r), "refreshToken");
            lock (gate)
                return list.FirstOrDefault(x => x.Refresh.Contains(Sha(refresh))) is { } a
                    ? Tokens(a, refresh) : new Refusal(401, "invalidToken", "The session has ended.");
        });
        app.MapPost("/auth/revoke", async (HttpRequest r) =>
        {
            string hash = Sha(Str(await Body(r), "refreshToken"));
            lock (gate)
            {
                foreach (var a in list) a.Refresh.Remove(hash);
                foreach (var k in access.Where(x => x.Value.Refresh == hash).Select(x => x.Key).ToList()) access.Remove(k);
                Save();
            }
            return Results.NoContent();
        });
        app.MapPost("/auth/code", async (HttpRequest r) =>
        {
            string code = Str(await Body(r), "code");
            lock (gate)
                return codes.Remove(code, out var v) && v.Until > DateTimeOffset.UtcNow
                    ? Tokens(v.Who) : new Refusal(400, "invalidCode", "The sign-in code is unknown or used.");
        });
        app.MapGet("/me", (HttpRequest r) =>
        {
            if (Bearer(r) is not { } a) return Unauthorized;
            lock (gate) return Results.Json(Me(a));
        });
        app.MapPost("/me/verification", (HttpRequest r) =>
        {
            if (Bearer(r) is not { } a) return Unauthorized;
            var now = DateTimeOffset.UtcNow;
            lock (gate)
            {
                if (a.EmailVerified) return new Refusal(409, "alreadyVerified", "The e-mail address is verified.");
                a.Mails.RemoveAll(t => t <= now.AddHours(-1));
                if (a.Mails.Count >= MailsPerHour)
                    return new Refusal(429, "limited", "Too many mails; try again later.", Seconds(a.Mails[0].AddHours(1) - now));
                Mail(r, a, now);
                Save();
            }
            return Results.Accepted();
        });
        app.MapGet("/verify", (string? token) =>
        {
            lock (gate)
            {
                var a = string.IsNullOrEmpty(token) ? null : list.FirstOrDefault(x => x.VerifyToken == token);
                if (a == null) return Page("This link is unknown or was used already.", 404);
                a.EmailVerified = true;
                a.VerifyToken = null;
                Save();
            }
            return Page("Your e-mail address is verified. You can close this page.");
        });
        app.MapGet("/signin", (string? redirect, string? state) =>
            Loopback(redirect) ? SignInPage(redirect!, state ?? "", "") : Page("The return address must be a loopback address.", 400));
        app.MapPost("/signin", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            string redirect = f["redirect"].ToString(), state = f["state"].ToString();
            if (!Loopback(redirect)) return Page("The return address must be a loopback address.", 400);
            lock (gate)
            {
                var (a, no) = Check(f["login"].ToString(), f["password"].ToString());
                if (a == null)
                    return SignInPage(redirect, state, no!.Message + (no.RetryAfter > 0 ? $" ({(no.RetryAfter + 59) / 60} min)" : ""));
                string code = Token();
                codes[code] = (a, DateTimeOffset.UtcNow.AddMinutes(2));
                return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={code}&state={Uri.EscapeDataString(state)}");
            }
        });
        // The language the launcher shows, kept on the account when the report carries a token.
        app.MapPost("/language", async (HttpRequest r) =>
        {
            string language = Str(await Body(r), "language");
            if (language.Length is 0 or > 8) return new Refusal(400, "invalid", "No language.");
            if (Bearer(r) is { } a)
                lock (gate) { a.Language = language; Save(); }
            return Results.NoContent();
        });
        app.MapGet("/games/{game}/download-root", (HttpRequest r, string game, string? channel) =>
            Bearer(r) is not { } a ? Unauthorized
            : DownloadRoot(a, game, channel ?? "stable") is { } root ? Results.Json(new { root }) : NoRight);
        app.MapPost("/games/{game}/launch-code", (HttpRequest r, string game) =>
            Bearer(r) is not { } a ? Unauthorized
            : LaunchCode(a, game) is { } code ? Results.Json(new { code }) : NoRight);
        // Only a test's own call gives a membership: {login, tier, plan, lifetime, autoRenew, periodEnd}.
        if (testHooks)
            app.MapPost("/test/grant", async (HttpRequest r) =>
            {
                var b = await Body(r);
                lock (gate)
                {
                    if (Find(Str(b, "login")) is not { } a) return Results.NotFound();
                    b.Remove("login");
                    b["active"] = true;
                    a.Subscription = b;
                    Save();
                }
                return Results.NoContent();
            });
    }

    async Task<IResult> Register(HttpRequest r)
    {
        var b = await Body(r);
        string username = Str(b, "username").Trim(), email = Str(b, "email").Trim(), password = Str(b, "password");
        string address = r.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "";
        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            // Every attempt counts, so the limit also slows probing for taken names.
            var times = registrations.TryGetValue(address, out var t) ? t : registrations[address] = [];
            times.RemoveAll(x => x <= now.AddHours(-1));
            if (times.Count >= registerLimit)
                return new Refusal(429, "limited", "Too many registrations; try again later.", Seconds(times[0].AddHours(1) - now));
            times.Add(now);
            if (!Regex.IsMatch(username, "^[A-Za-z0-9_.-]{3,32}$"))
                return new Refusal(400, "invalid", "A user name has 3 to 32 letters, digits, '.', '_' or '-'.");
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return new Refusal(400, "invalid", "That is not an e-mail address.");
            if (password.Length < 8) return new Refusal(400, "invalid", "A password has at least 8 characters.");
            if (Find(email) != null) return new Refusal(409, "emailTaken", "That e-mail address is registered.");
            if (Find(username) != null) return new Refusal(409, "usernameTaken", "That user name is taken.");
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var a = new Account
            {
                Id = "acc_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), Username = username, Email = email,
                Salt = Convert.ToBase64String(salt), Hash = Convert.ToBase64String(Derive(password, salt)),
            };
            list.Add(a);
            Mail(r, a, now);
            Save();
            return Results.Json(new { accountId = a.Id }, statusCode: 201);
        }
    }

    /// <summary>A password check under the lock: the account, or why not. The fifth wrong password in a row locks.</summary>
    (Account?, Refusal?) Check(string login, string password)
    {
        var now = DateTimeOffset.UtcNow;
        var a = Find(login);
        var wrong = new Refusal(401, "invalidCredentials", "Wrong login or password.");
        if (a == null) return (null, wrong);
        if (a.LockedUntil > now) return (null, Locked(a.LockedUntil - now));
        if (CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(a.Salt)), Convert.FromBase64String(a.Hash)))
        {
            a.Failures = 0;
            Save();
            return (a, null);
        }
        if (++a.Failures >= MaxFailures)
        {
            a.Failures = 0;
            a.LockedUntil = now + lockFor;
        }
        Save();
        return (null, a.LockedUntil > now ? Locked(lockFor) : wrong);
    }

    static Refusal Locked(TimeSpan left) => new Refusal(423, "locked", "Too many wrong passwords; the account is locked for a while.", Seconds(left));

    /// <summary>A new access token (and refresh token, unless refreshing) with the pending actions.</summary>
    IResult Tokens(Account a, string? refresh = null)
    {
        var now = DateTimeOffset.UtcNow;
        if (refresh == null)
        {
            refresh = Token();
            a.Refresh.Add(Sha(refresh));
            Save();
        }
        foreach (var k in access.Where(x => x.Value.Until <= now).Select(x => x.Key).ToList()) access.Remove(k);
        string token = Token();
        access[token] = (a, Sha(refresh), now + accessLife);
        return Results.Json(new { accessToken = token, refreshToken = refresh, expiresIn = (int)accessLife.TotalSeconds, pending = Pending(a) });
    }

    static string[] Pending(Account a) => a.EmailVerified ? [] : ["verifyEmail"];

    static JsonObject Me(Account a) => new()
    {
        ["accountId"] = a.Id, ["username"] = a.Username, ["email"] = a.Email, ["emailVerified"] = a.EmailVerified,
        ["subscription"] = a.Subscription?.DeepClone()
            ?? new JsonObject { ["active"] = false, ["lifetime"] = false, ["autoRenew"] = false, ["periodEnd"] = null, ["tier"] = null, ["plan"] = null },
        ["pending"] = new JsonArray([.. Pending(a).Select(p => (JsonNode)p)]),
    };

    /// <summary>Stands in for the verification mail: the link goes to stdout.</summary>
    static void Mail(HttpRequest r, Account a, DateTimeOffset now)
    {
        a.VerifyToken ??= Token();
        a.Mails.Add(now);
        Console.WriteLine($"verification mail to {a.Email}: {r.Scheme}://{r.Host}/verify?token={a.VerifyToken}");
    }

    Account? Find(string login) => list.FirstOrDefault(a =>
        a.Username.Equals(login, StringComparison.OrdinalIgnoreCase) || a.Email.Equals(login, StringComparison.OrdinalIgnoreCase));

    void Save() => data.Save(Store, list);

    static IResult SignInPage(string redirect, string state, string message) => Page(
        $"<h1>Sign in</h1><p>{WebUtility.HtmlEncode(message)}</p><form method=post action=/signin>" +
        $"<input type=hidden name=redirect value=\"{WebUtility.HtmlEncode(redirect)}\"><input type=hidden name=state value=\"{WebUtility.HtmlEncode(state)}\">" +
        "<p><label>User name or e-mail <input name=login></label></p><p><label>Password <input name=password type=password></label></p>" +
        "<button>Sign in</button></form>");

    static IResult Page(string body, int status = 200) =>
        Results.Content($"<!doctype html><meta charset=utf-8><title>Sign in</title><body>{body}</body>", "text/html", statusCode: status);

    static bool Loopback(string? uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsLoopback;

    static readonly Refusal Unauthorized = new(401, "unauthorized", "Sign in first.");
    static readonly Refusal NoRight = new(404, "noRight", "No right to this game.");

    public static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    public static string Str(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    static string Token() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    static string Sha(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    static int Seconds(TimeSpan t) => Math.Max(1, (int)Math.Ceiling(t.TotalSeconds));
}
