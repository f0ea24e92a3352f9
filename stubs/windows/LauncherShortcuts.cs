// Stands in for the Windows shell's shortcuts (.lnk files on the desktop and in the Start menu) off Windows: small
// .desktop-style text files in HLauncher-shortcuts/Desktop and HLauncher-shortcuts/Start Menu under the user's
// local data folder (~/.local/share).
namespace HLauncher.Core.Windows;

public sealed partial class LauncherShortcuts
{
    const string Extension = ".desktop";

    public static LauncherShortcuts ForCurrentUser()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "HLauncher-shortcuts");
        return new(Path.Combine(root, "Desktop"), Path.Combine(root, "Start Menu"));
    }

    private static partial void Write(string file, string target, string arguments, string icon)
        => File.WriteAllText(file, $"[Desktop Entry]\nType=Application\nName={Path.GetFileNameWithoutExtension(file)}\nExec=\"{target}\" {arguments}\nIcon={icon}\n");
}
