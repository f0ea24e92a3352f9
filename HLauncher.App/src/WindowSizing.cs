using System;
using Avalonia;

using AvaloniaSize = Avalonia.Size;

namespace HLauncher.App;

/// <summary>The window's size and place from the size of the screen it is opened on.</summary>
/// <remarks>
/// Nothing is spelled out in pixels: it is a share of the work area, which scales with the monitor's own DPI on its
/// own; only the 16:9 frame and the floor are kept. Full size is sized from the area minus the taskbar, that launching
/// a game minimizes, and never over the screen. The position moves to the center of that area when the window moves
/// to another screen.
/// </remarks>
public static class WindowSizing
{
    /// <summary>The share of the area the window is held to: three quarters, each side.</summary>
    public const double Share = 0.75;

    /// <summary>The floor of the window's width.</summary>
    public const double MinWidth = 1024;

    /// <summary>The floor of the window's height.</summary>
    public const double MinHeight = 600;

    /// <summary>The size in device-independent pixels that fits the area minus the taskbar: at most three quarters each side, 16:9, over the floor, and never over the area.</summary>
    public static AvaloniaSize For(double workWidth, double workHeight)
    {
        // Three quarters of the width, then a 16:9 height from it; on a 1920 by 1080 area that is
        // 1440 by 810.
        double width = workWidth * Share;
        double height = width * 9 / 16;
        // Where the 16:9 height would pass three quarters of the height, as on a tall screen, the
        // height is held and the width comes from it instead.
        if (height > workHeight * Share)
        {
            height = workHeight * Share;
            width = height * 16 / 9;
        }

        // The floor comes first and the area last, so on an area under 1024 by 600 the window is
        // the whole area and not the floor.
        width = Math.Min(Math.Max(width, MinWidth), workWidth);
        height = Math.Min(Math.Max(height, MinHeight), workHeight);
        return new AvaloniaSize(Math.Round(width), Math.Round(height));
    }

    /// <summary>The rect within the work area, in device pixels, that the window takes: its size from the screen's own scaling, kept where it is while it fits inside the area, and centered in the area otherwise.</summary>
    /// <param name="current">Where the window is now; null while it has no place yet.</param>
    public static PixelRect Place(PixelRect workArea, double scaling, PixelPoint? current = null)
    {
        // The work area is in device pixels; dividing by the scaling gives device-independent
        // pixels, so a 2880-wide area at 1.5 is sized as 1920 wide.
        AvaloniaSize size = For(workArea.Width / scaling, workArea.Height / scaling);
        // Rounding back to device pixels can pass the area by one, so it is clamped again.
        int width = Math.Min(workArea.Width, (int)Math.Round(size.Width * scaling));
        int height = Math.Min(workArea.Height, (int)Math.Round(size.Height * scaling));
        // The window stays where it is only while all four of its sides are inside the area; a
        // place on another screen or over an edge falls through to centering.
        if (current is { } at && at.X >= workArea.X && at.Y >= workArea.Y && at.X + width <= workArea.Right && at.Y + height <= workArea.Bottom)
            return new PixelRect(at, new PixelSize(width, height));

        // Integer halves: an odd leftover puts the extra pixel on the right and bottom.
        return new PixelRect(workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height);
    }
}
