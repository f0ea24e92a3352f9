using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace HLauncher.Core.Windows;

/// <summary>The Explorer windows of the user's session, through the shell's Shell.Application object.</summary>
public sealed class ExplorerWindows(ILauncherLog log)
{
    /// <summary>Closes the Explorer windows showing <paramref name="folder"/> or a folder inside it.</summary>
    public void CloseUnder(string folder)
    {
        // Does nothing off Windows, unlike the other Windows classes, which throw.
        if (!OperatingSystem.IsWindows()) return;
        // Trimmed so the prefix test below is exact: C:\Games\X matches C:\Games\X\Saves but not
        // C:\Games\X2.
        var under = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", throwOnError: true)!)!;
            dynamic windows = shell.Windows();
            // Backwards, because Quit removes the window and shifts the later indices.
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                dynamic window = windows.Item(i);
                // A window without a folder gives null and is skipped. A member the object lacks
                // throws RuntimeBinderException, which ends the whole pass.
                string? path = window?.Document?.Folder?.Self?.Path;
                if (path is null || !(path.Equals(under, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(under + @"\", StringComparison.OrdinalIgnoreCase))) continue;
                log.Warn("setup.explorer.closed " + path);
                window!.Quit();
            }
        }
        catch (Exception e) when (e is COMException or RuntimeBinderException) { log.Warn("setup.explorer.failed", e); }
    }
}
