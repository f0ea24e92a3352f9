// Stands in for the Explorer windows of a Windows session off Windows: none is ever open, so none is closed.
namespace HLauncher.Core.Windows;

public sealed class ExplorerWindows
{
    public ExplorerWindows(ILauncherLog log) { }

    public void CloseUnder(string folder) { }
}
