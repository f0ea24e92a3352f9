using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace HLauncher.App.ViewModels;
/// <summary>Downloads a skin's picture and hands it to the screen once it is there. Until the
/// picture has arrived the tile shows as that skin always did, and the download is asked
/// once, not once per redraw.</summary>
public sealed class LookPictures
{
    private Composition _composition;
    private readonly Dictionary<string, Bitmap> _ready;
    private readonly HashSet<string> _asked;

    public LookPictures(Composition c)
    {
        _composition = c;
        _ready = new(StringComparer.Ordinal); _asked = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns null until the picture has arrived. The download starts only on the first request
    /// per url, so a failed or empty download is never retried and arrived is never called for it.
    /// A later caller's arrived callback is ignored.
    /// </summary>
    public Bitmap? Get(string? url, Action arrived)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (_ready.TryGetValue(url, out var b)) return b;
        if (_asked.Add(url)) _ = Load(url, arrived);
        return null;
    }

    private async Task Load(string url, Action arrived)
    {
        try
        {
            // The fetch runs off the UI thread. The bitmap is also decoded here, before posting.
            var bytes = await Task.Run(() => _composition.Icons.GetAsync(url, CancellationToken.None));
            if (bytes is null) return;
            using var ms = new System.IO.MemoryStream(bytes, false);
            var bitmap = new Bitmap(ms);
            // _ready is only written on the UI thread, which is where Get reads it, so the
            // dictionary is never touched concurrently.
            Dispatcher.UIThread.Post(() => { _ready[url] = bitmap; arrived(); });
        }
        catch (Exception e) { _composition.Log.Warn("look.picture.failed", e); }
    }
}
