namespace HLauncher.Core;

/// <summary>Where a game's releases are fetched from; its members come with issue F.</summary>
public interface IReleaseSource;

/// <summary>Releases anyone may download.</summary>
public sealed class PublicReleaseSource : IReleaseSource
{
    public PublicReleaseSource(Func<string, bool> isAllowedRoot) { }
}

/// <summary>Releases behind the account's right; the root is asked for on every request, because tokens expire.</summary>
public sealed class EntitledReleaseSource : IReleaseSource
{
    public EntitledReleaseSource(Func<CatalogGame, string, CancellationToken, Task<Uri>> root, Func<string, bool> isAllowedRoot) { }
}
