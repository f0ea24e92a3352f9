using System.Text.Json;

namespace HLauncher.Core;

/// <summary>The JSON shape of the library's files and of the server's answers: camelCase names.</summary>
internal static class LauncherJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
