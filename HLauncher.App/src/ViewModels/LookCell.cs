using Avalonia.Media.Imaging;

namespace HLauncher.App.ViewModels;
/// <summary>One cell of a paging page — a skin's picture or a backdrop, plus what the cell looks
/// like right now: not earned, worn now, and the one word it earned by (shown only when asked).</summary>
public sealed record LookCell(string Id, string Kind, Bitmap? Picture, bool Open, bool Worn, string Tip)
{
    /// <summary>
    /// Locked is simply the inverse of Open, kept so a view can bind to it directly.
    /// </summary>
    public bool Locked => !Open;
    public bool HasPicture => Picture is not null;
}
