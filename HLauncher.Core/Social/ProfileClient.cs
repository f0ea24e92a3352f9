using System.Text.Json.Nodes;
using HLauncher.Core.Auth;

namespace HLauncher.Core;

/// <summary>The account's looks and notices.</summary>
public sealed class ProfileClient
{
    public ProfileClient(CentralAuth auth) { }

    /// <summary>Every look there is; empty when the request failed.</summary>
    public Task<IReadOnlyList<Look>> CatalogAsync(CancellationToken ct) => throw new NotImplementedException("issue D");

    /// <summary>The account's profile and its "toast notifications" preference.</summary>
    public Task<(ProfileState? State, bool? Toasts)> ProfileAndNotifyAsync(CancellationToken ct = default)
        => throw new NotImplementedException("issue D");

    /// <summary>Wears a look of <paramref name="kind"/> "avatar" or "frame"; a null id takes it off. 200 means done.</summary>
    public Task<(int Status, JsonObject? Body)> WearAsync(string kind, string? id, CancellationToken ct)
        => throw new NotImplementedException("issue D");

    /// <summary>Notices newer than <paramref name="after"/>; null when the request failed.</summary>
    public Task<IReadOnlyList<Notice>?> NoticesAsync(string? after) => throw new NotImplementedException("issue D");

    public Task MarkAsync(IEnumerable<string> ids, bool read) => throw new NotImplementedException("issue D");
}

public sealed class ProfileState
{
    public static ProfileState None { get; } = new();

    public ProfileCard Card { get; init; } = new();
    /// <summary>The ids of the looks the account may wear.</summary>
    public IReadOnlyList<string> Wearable { get; init; } = [];
}
