// Stands in for the Windows registry of the current user (HKCU) off Windows: its keys and values are kept in the
// JSON file HLauncher-registry.json under the user's local data folder (~/.local/share).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HLauncher.Core.Windows;

public sealed class CurrentUserRegistry : IRegistry
{
    static string Store => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "HLauncher-registry.json");

    public void Write(string key, IReadOnlyDictionary<string, object> values)
    {
        var all = Load();
        var node = all[key] as JsonObject ?? [];
        foreach (var (name, value) in values) node[name] = JsonSerializer.SerializeToNode(value);
        all[key] = node;
        Save(all);
    }

    public void DeleteTree(string key)
    {
        var all = Load();
        foreach (var k in all.Select(p => p.Key).Where(k => k == key || k.StartsWith(key + @"\")).ToList()) all.Remove(k);
        Save(all);
    }

    /// <summary>A string value by its full path, such as @"HKCU\Software\Valve\Steam\SteamPath"; null when missing.</summary>
    public static string? Read(string path)
    {
        if (!path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)) return null;
        var cut = path.LastIndexOf('\\');
        return Load()[path[5..cut]]?[path[(cut + 1)..]] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    }

    static JsonObject Load() => File.Exists(Store) ? JsonNode.Parse(File.ReadAllText(Store)) as JsonObject ?? [] : [];

    static void Save(JsonObject all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
        File.WriteAllText(Store, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}
