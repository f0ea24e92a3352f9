namespace HLauncher.Core.Windows;

/// <summary>Closes or redirects Explorer windows that hold an old install folder open.</summary>
public sealed class ExplorerWindows
{
    public ExplorerWindows(ILauncherLog log) { }
}

public static class LegacyInstall
{
    /// <summary>Moves an older install aside before the new files are unpacked.</summary>
    public static void MoveForSetup(IPlatform platform, string root, ILauncherLog log, ExplorerWindows explorer)
        => throw new NotImplementedException("issue J");
}

public static class SetupRunner
{
    /// <summary>Unpacks the launcher package into <paramref name="root"/> and returns the launcher's path.</summary>
    public static string Install(Stream package, string root, string version, long build) => throw new NotImplementedException("issue J");

    /// <summary>Whether "--uri &lt;value&gt;" may be passed on to the launcher.</summary>
    public static bool IsForwardableUri(string uri) => throw new NotImplementedException("issue J");
}

/// <summary>The Setup program's texts, in the user's language.</summary>
public sealed class SetupText
{
    public static SetupText For(LauncherPaths paths, IPlatform platform) => throw new NotImplementedException("issue J");

    public string InstallFailed { get; init; } = "";
}
