namespace HLauncher.Core.Windows;

/// <summary>Start-menu and desktop shortcuts of the launcher and the games.</summary>
public sealed class LauncherShortcuts
{
    public static LauncherShortcuts ForCurrentUser() => new();

    public void ForLauncher(string launcherExe) => throw new NotImplementedException("issue J");

    public void ForGame(CatalogGame game, string launcherExe, string? iconPath) => throw new NotImplementedException("issue J");

    public void RemoveGame(CatalogGame game, string launcherExe) => throw new NotImplementedException("issue J");
}
