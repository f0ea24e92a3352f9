using HLauncher.Core;

namespace HLauncher.Core.Steam;

/// <summary>A game installed through Steam.</summary>
public sealed class SteamInstall
{
    public uint AppId { get; init; }
    public string InstallDir { get; init; } = "";
    /// <summary>Steam is updating or installing it.</summary>
    public bool Updating { get; init; }
}

/// <summary>The Steam libraries on this machine.</summary>
public sealed class SteamLibrary
{
    public SteamLibrary(string? root, ILauncherLog log) { }

    /// <summary>The Steam folder, read through the registry reader; null without Steam.</summary>
    public static string? FindRoot(Func<string, string?> readRegistry) => throw new NotImplementedException("issue G");

    public SteamInstall? Find(uint appId) => throw new NotImplementedException("issue G");

    /// <summary>steam://store/&lt;appId&gt;</summary>
    public static string StoreUri(uint appId) => throw new NotImplementedException("issue G");

    /// <summary>steam://run/&lt;appId&gt;</summary>
    public static string RunUri(uint appId) => throw new NotImplementedException("issue G");
}
