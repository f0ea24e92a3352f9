namespace HLauncher.Core;

/// <summary>Every on-disk location of the launcher, all under one per-user root.</summary>
public sealed class LauncherPaths
{
    internal LauncherPaths(string root) => Root = root;

    public string Root { get; }
    public string RootExe => Path.Combine(Root, OperatingSystem.IsWindows() ? "HLauncher.exe" : "HLauncher");
    /// <summary>The folder one launcher version is unpacked into.</summary>
    public string AppDir(string version) => Path.Combine(Root, "app-" + version);
    /// <summary>The default game library.</summary>
    public string Games => Path.Combine(Root, "Games");
    public string Settings => Path.Combine(Root, "settings.json");
    public string Installs => Path.Combine(Root, "installs");
    public string Cache => Path.Combine(Root, "cache");
    public string Trust => Path.Combine(Root, "trust.json");
    public string Plans => Path.Combine(Root, "plans");
    public string Logs => Path.Combine(Root, "logs");
    public string Secrets => Path.Combine(Root, "secrets");

    public static LauncherPaths ForCurrentUser()
        => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "HLauncher"));

    public static LauncherPaths Default(IPlatform platform) => ForCurrentUser();

    /// <summary>The running version's folder does not move the state: it stays at the per-user root.</summary>
    public static LauncherPaths ForApp(string baseDirectory, IPlatform platform) => ForCurrentUser();
}
