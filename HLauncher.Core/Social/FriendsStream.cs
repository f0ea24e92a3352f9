using HLauncher.Core.Auth;

namespace HLauncher.Core;

/// <summary>One server-sent event; Data is the raw JSON text.</summary>
public sealed record SseEvent(string Name, string Data);

/// <summary>The friends feed of server-sent events; reconnects by itself until cancelled.</summary>
public sealed class FriendsStream
{
    /// <param name="http">A client without a request timeout for the long-lived feed; null builds one.</param>
    public FriendsStream(CentralAuth auth, HttpClient? http) { }

    public Task RunAsync(Action<bool> connected, Action<SseEvent> onEvent, CancellationToken ct)
        => throw new NotImplementedException("issue D");
}
