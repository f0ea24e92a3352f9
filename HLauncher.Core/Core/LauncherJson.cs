using System.Text.Json;

namespace HLauncher.Core;

/// <summary>The JSON shape of the library's files and of the server's answers: camelCase names.</summary>
internal static class LauncherJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The document, or null when it is not valid JSON of that shape.</summary>
    public static T? Parse<T>(byte[] json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>A base without a closing slash would lose its last segment when paths are added.</summary>
    public static Uri Folder(Uri root) => root.AbsoluteUri.EndsWith('/') ? root : new Uri(root.AbsoluteUri + "/");
}
