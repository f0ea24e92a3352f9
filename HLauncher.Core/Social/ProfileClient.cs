using System.Text.Json;
using System.Text.Json.Nodes;
using HLauncher.Core.Auth;

namespace HLauncher.Core;

/// <summary>The account's looks and notices.</summary>
public sealed class ProfileClient(CentralAuth auth)
{
    /// <summary>Every look there is; empty when the request failed.</summary>
    public async Task<IReadOnlyList<Look>> CatalogAsync(CancellationToken ct) => await auth.GetAsync<List<Look>>("looks", ct) ?? [];

    /// <summary>The account's profile and its "toast notifications" preference.</summary>
    public async Task<(ProfileState? State, bool? Toasts)> ProfileAndNotifyAsync(CancellationToken ct = default)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Get, "profile", null, ct);
        if (status != 200 || body is not JsonObject profile) return (null, null);
        try
        {
            return (profile.Deserialize<ProfileState>(LauncherJson.Options),
                profile["toasts"] is JsonValue v && v.TryGetValue<bool>(out var on) ? on : null);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return (null, null); }
    }

    /// <summary>Wears a look of <paramref name="kind"/> "avatar" or "frame"; a null id takes it off. 200 means done, 403 locked.</summary>
    public async Task<(int Status, JsonObject? Body)> WearAsync(string kind, string? id, CancellationToken ct)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Put, "profile/" + Uri.EscapeDataString(kind), new JsonObject { ["id"] = id }, ct);
        return (status, body as JsonObject);
    }

    /// <summary>Notices newer than <paramref name="after"/>; null when the request failed.</summary>
    public async Task<IReadOnlyList<Notice>?> NoticesAsync(string? after)
        => await auth.GetAsync<List<Notice>>(after is null ? "notices" : "notices?after=" + Uri.EscapeDataString(after));

    public Task MarkAsync(IEnumerable<string> ids, bool read)
        => auth.CallAsync(HttpMethod.Post, "notices/mark", new JsonObject { ["ids"] = new JsonArray([.. ids.Select(i => (JsonNode?)i)]), ["read"] = read });
}

public sealed class ProfileState
{
    public static ProfileState None { get; } = new();

    public ProfileCard Card { get; init; } = new();
    /// <summary>The ids of the looks the account may wear.</summary>
    public IReadOnlyList<string> Wearable { get; init; } = [];
}
