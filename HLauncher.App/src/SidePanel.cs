namespace HLauncher.App;

/// <summary>The side panel's expanded/collapsed decision, kept separate from
/// the Avalonia window so the transient (too-narrow) mode's rule is testable:
/// below the roomy width the panel is always closed by default and its toggle
/// is an overlay — no manual open/close state survives leaving that window.</summary>
public static class SidePanel
{
    /// <param name="roomy">The window is at least the roomy minimum width.</param>
    /// <param name="collapsed">The persisted preference (roomy mode only).</param>
    /// <param name="overlay">A temporary overlay is open (transient mode only).</param>
    public static bool Expanded(bool roomy, bool collapsed, bool overlay)
        => roomy ? !collapsed : overlay;

    /// <summary>What one toggle does, and whether the transient overlay must be
    /// left open afterwards even if the window later grows wide: the preference
    /// is only ever persisted in roomy mode, and in transient mode the toggle is
    /// always a momentary overlay.</summary>
    /// <param name="roomy">The window is at least the roomy minimum width.</param>
    /// <param name="collapsed">The persisted preference (roomy mode only).</param>
    /// <param name="overlay">A temporary overlay is open (transient mode only).</param>
    public static (bool Collapsed, bool Overlay) Toggle(bool roomy, bool collapsed, bool overlay)
        => roomy ? (!collapsed, false) : (collapsed, !overlay);

    /// <summary>Which side-panel-edge hint key is honest for the current state.</summary>
    public static string Key(bool expanded) => expanded ? "side.collapse" : "side.expand";
}
