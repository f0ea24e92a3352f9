namespace HLauncher.Core.Windows;

/// <summary>Start-menu and desktop shortcuts of the launcher and the games; a game's shortcut plays it through the launcher's link.</summary>
public sealed partial class LauncherShortcuts
{
    readonly string[] folders;

    internal LauncherShortcuts(params string[] folders) => this.folders = folders;

    public void ForLauncher(string launcherExe) => Put("LormeRex", launcherExe, "", launcherExe);

    public void ForGame(CatalogGame game, string launcherExe, string? iconPath)
        => Put(Name(game), launcherExe, $"--uri {LauncherUri.Scheme}play/{game.Id}", iconPath ?? launcherExe);

    public void RemoveGame(CatalogGame game, string launcherExe) => Remove(Name(game));

    public void RemoveLauncher() => Remove("LormeRex");

    void Remove(string name)
    {
        foreach (var folder in folders) File.Delete(Path.Combine(folder, name + Extension));
    }

    void Put(string name, string target, string arguments, string icon)
    {
        foreach (var folder in folders)
        {
            Directory.CreateDirectory(folder);
            Write(Path.Combine(folder, name + Extension), target, arguments, icon);
        }
    }

    // The English name, so a change of language does not lose the file, without characters a file name refuses.
    static string Name(CatalogGame game)
    {
        var name = string.Concat(Loc.Load("en").Pick(game.Name).Split(Path.GetInvalidFileNameChars())).Trim();
        return name.Length > 0 ? name : game.Id;
    }

    private static partial void Write(string file, string target, string arguments, string icon);
}
