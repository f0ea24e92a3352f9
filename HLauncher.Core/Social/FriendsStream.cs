using System.Net.Http.Headers;
using HLauncher.Core.Auth;

namespace HLauncher.Core;

/// <summary>One server-sent event; Data is the raw JSON text.</summary>
public sealed record SseEvent(string Name, string Data);

/// <summary>The friends feed of server-sent events; reconnects by itself until cancelled.</summary>
/// <remarks>GET {central}/friends/stream; its events are listed at the top of stubs/central/Social.cs.</remarks>
public sealed class FriendsStream
{
    readonly Func<CancellationToken, Task<Stream?>> open;

    /// <summary>The wait after the first drop; it doubles on each failed try, up to MaxDelay.</summary>
    internal TimeSpan FirstDelay { get; init; } = TimeSpan.FromSeconds(1);
    internal TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>A feed silent this long is taken as dropped; the server sends a comment every 20 s.</summary>
    internal TimeSpan Idle { get; init; } = TimeSpan.FromSeconds(60);

    /// <param name="http">A client without a request timeout for the long-lived feed; null builds one.</param>
    public FriendsStream(CentralAuth auth, HttpClient? http)
    {
        http ??= new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        open = async ct =>
        {
            if (await auth.CurrentAsync(ct) is not { } tokens) return null;
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(auth.Central, "friends/stream"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.IsSuccessStatusCode) return await response.Content.ReadAsStreamAsync(ct);
            // A refused token is dropped, so the next try asks for a fresh one.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) auth.ForgetAccess();
            response.Dispose();
            return null;
        };
    }

    /// <param name="open">Opens the feed's body, or gives null when refused.</param>
    internal FriendsStream(Func<CancellationToken, Task<Stream?>> open) => this.open = open;

    public async Task RunAsync(Action<bool> connected, Action<SseEvent> onEvent, CancellationToken ct)
    {
        var delay = FirstDelay;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(Idle);
                await using var body = await open(idle.Token);
                if (body is not null)
                {
                    connected(true);
                    delay = FirstDelay;
                    using var reader = new StreamReader(body);
                    var parser = new SseParser();
                    while (await reader.ReadLineAsync(idle.Token) is { } line)
                    {
                        idle.CancelAfter(Idle);
                        if (parser.Line(line) is { } e) onEvent(e);
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException) { }

            if (ct.IsCancellationRequested) break;
            connected(false);
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
        }
    }
}

/// <summary>Reads the lines of a text/event-stream body into events.</summary>
internal sealed class SseParser
{
    string name = "";
    readonly List<string> data = [];

    /// <summary>Takes one line; gives the event a blank line completes, if it has data.</summary>
    public SseEvent? Line(string line)
    {
        if (line.Length == 0)
        {
            var e = data.Count > 0 ? new SseEvent(name.Length > 0 ? name : "message", string.Join('\n', data)) : null;
            name = "";
            data.Clear();
            return e;
        }

        if (line[0] == ':') return null;
        var colon = line.IndexOf(':');
        var field = colon < 0 ? line : line[..colon];
        var value = colon < 0 ? "" : line[(colon + 1)..];
        if (value.StartsWith(' ')) value = value[1..];
        if (field == "event") name = value;
        else if (field == "data") data.Add(value);
        return null;
    }
}
