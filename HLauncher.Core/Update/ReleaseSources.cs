namespace HLauncher.Core;

/// <summary>Where a game's releases are fetched from.</summary>
public interface IReleaseSource
{
    /// <summary>The root to fetch from now, or null when the root is refused.</summary>
    Task<Uri?> RootAsync(CatalogGame game, string channel, CancellationToken ct);
}

/// <summary>Releases anyone may download: under the release root the catalogue came from.</summary>
public sealed class PublicReleaseSource(Func<string, bool> isAllowedRoot) : IReleaseSource
{
    public Task<Uri?> RootAsync(CatalogGame game, string channel, CancellationToken ct)
        => Task.FromResult(game.Root is { } root && isAllowedRoot(root.ToString()) ? root : null);
}

/// <summary>Releases behind the account's right; the root is asked for on every request, because tokens expire.
/// Exceptions of the callback pass through.</summary>
public sealed class EntitledReleaseSource(Func<CatalogGame, string, CancellationToken, Task<Uri>> root, Func<string, bool> isAllowedRoot) : IReleaseSource
{
    public async Task<Uri?> RootAsync(CatalogGame game, string channel, CancellationToken ct)
        => await root(game, channel, ct) is var r && isAllowedRoot(r.ToString()) ? r : null;
}
