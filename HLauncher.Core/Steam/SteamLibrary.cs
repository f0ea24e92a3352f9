/*
 * Finds a Steam game's install folder by reading Steam's library list and the game's app manifest,
 * both written in Valve's KeyValues text format. Find walks each folder that Libraries gives: the
 * Steam root first, then the folders libraryfolders.vdf names. It returns the first manifest whose
 * StateFlags show the game installed or being updated. KeyValues turns the text into ordered
 * entries, each a string or a nested table, using a recursive reader that shares one position. A
 * file that cannot be read or parsed is logged, and the search goes on with what remains.
 */
using System.Globalization;
using System.Text;
using HLauncher.Core;

namespace HLauncher.Core.Steam;

/// <summary>A game installed through Steam.</summary>
public sealed class SteamInstall
{
    public uint AppId { get; init; }
    public string InstallDir { get; init; } = "";
    /// <summary>Steam is updating or installing it.</summary>
    public bool Updating { get; init; }
}

/// <summary>The Steam libraries on this machine.</summary>
public sealed class SteamLibrary(string? root, ILauncherLog log)
{
    // The app manifest's StateFlags bits.
    const int UpdateRequired = 2, FullyInstalled = 4, UpdateRunning = 256, UpdateStarted = 1024;

    /// <summary>The Steam folder, read through the registry reader; null without Steam.</summary>
    public static string? FindRoot(Func<string, string?> readRegistry)
        => readRegistry(@"HKCU\Software\Valve\Steam\SteamPath") is { Length: > 0 } path && Directory.Exists(path)
            ? Path.GetFullPath(path) : null;

    /// <summary>The game from its app manifest in any library; null when no library has it fully installed or updating.</summary>
    public SteamInstall? Find(uint appId)
    {
        if (root is null) return null;
        foreach (var library in Libraries())
        {
            // Each library keeps its manifests under steamapps, named by app id.
            var manifest = Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf");
            if (!File.Exists(manifest)) continue;
            try
            {
                // With no AppState table, state is null, StateFlags reads as missing, and flags
                // becomes 0, so that library is skipped.
                var state = KeyValues.Parse(File.ReadAllText(manifest)).Table("AppState");
                // NumberStyles.None rejects signs and white space, so an odd value also counts as
                // 0.
                var flags = int.TryParse(state?.Text("StateFlags"), NumberStyles.None, CultureInfo.InvariantCulture, out var f) ? f : 0;
                var updating = (flags & (UpdateRequired | UpdateRunning | UpdateStarted)) != 0;
                // Any update bit is enough without FullyInstalled: flags 1026 (1024|2) gives an
                // install with Updating true, and flags 4 gives one with Updating false.
                if ((flags & FullyInstalled) != 0 || updating)
                    return new SteamInstall
                    {
                        AppId = appId,
                        InstallDir = Path.Combine(library, "steamapps", "common", state?.Text("installdir") ?? ""),
                        Updating = updating,
                    };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            { log.Warn("steam.manifest.failed " + appId, e); }
        }
        return null;
    }

    /// <summary>steam://store/&lt;appId&gt;</summary>
    public static string StoreUri(uint appId) => "steam://store/" + appId.ToString(CultureInfo.InvariantCulture);

    /// <summary>steam://run/&lt;appId&gt;</summary>
    public static string RunUri(uint appId) => "steam://run/" + appId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The Steam folder itself, then every folder libraryfolders.vdf names (old and new forms).</summary>
    List<string> Libraries()
    {
        // Only Find calls this, after it has returned on a null root, so root is set here.
        var all = new List<string> { root! };
        var file = Path.Combine(root!, "steamapps", "libraryfolders.vdf");
        try
        {
            // Only numeric keys name libraries. The old form gives the path as the value, the new
            // form as a table's "path". A duplicate, compared without case, is dropped, and if the
            // file fails the folders read so far are kept.
            if (File.Exists(file) && KeyValues.Parse(File.ReadAllText(file)).Table("libraryfolders") is { } folders)
                foreach (var (key, value) in folders.Entries)
                    if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                        && (value as string ?? (value as KeyValues)?.Text("path")) is { Length: > 0 } path
                        // A relative path (the stand-in's) is taken from the Steam folder.
                        && Path.GetFullPath(path, root!) is var full && !all.Contains(full, StringComparer.OrdinalIgnoreCase))
                        all.Add(full);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        { log.Warn("steam.libraries.failed", e); }
        return all;
    }
}

/// <summary>Valve's KeyValues text: "key" "value" or "key" { ... }, with // comments.</summary>
sealed class KeyValues
{
    public List<(string Key, object Value)> Entries { get; } = [];

    public string? Text(string key) => Get(key) as string;
    public KeyValues? Table(string key) => Get(key) as KeyValues;
    /// <summary>
    /// A missing key yields the default tuple, whose Value is null, and a value of the other kind
    /// fails the cast, so Text and Table give null in both cases. The first match wins, compared
    /// without case.
    /// </summary>
    object? Get(string key) => Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Throws FormatException for unbalanced braces or a key without a value.</summary>
    public static KeyValues Parse(string text)
    {
        var at = 0;
        // Read and Token advance this one position through the text.
        return Read(text, ref at, nested: false);
    }

    static KeyValues Read(string text, ref int at, bool nested)
    {
        var table = new KeyValues();
        while (Token(text, ref at) is { } key)
        {
            // Only an unquoted brace closes a table; a quoted "}" is an ordinary key.
            if (key is { Quoted: false, Text: "}" })
            {
                if (nested) return table;
                throw new FormatException("unexpected }");
            }
            var value = Token(text, ref at) ?? throw new FormatException("key without value: " + key.Text);
            // "AppState" { "StateFlags" "4" } becomes the entry AppState holding a table with the
            // single entry StateFlags = "4".
            table.Entries.Add((key.Text, value is { Quoted: false, Text: "{" } ? Read(text, ref at, nested: true) : value.Text));
        }
        // Running out of text inside a nested table means its closing brace never came.
        return nested ? throw new FormatException("missing }") : table;
    }

    static (string Text, bool Quoted)? Token(string text, ref int at)
    {
        // Skips white space and // comments up to the end of their line.
        while (at < text.Length)
        {
            if (char.IsWhiteSpace(text[at])) at++;
            else if (text[at] == '/' && at + 1 < text.Length && text[at + 1] == '/')
                while (at < text.Length && text[at] != '\n') at++;
            else break;
        }
        if (at >= text.Length) return null;
        if (text[at] is '{' or '}') return (text[at++].ToString(), false);
        var word = new StringBuilder();
        if (text[at] == '"')
        {
            for (at++; at < text.Length && text[at] != '"'; at++)
            {
                // \n and \t become control characters, and any other escaped character is kept as
                // it is, so \" and \\ give a quote and a backslash.
                if (text[at] == '\\' && at + 1 < text.Length)
                    word.Append(text[++at] switch { 'n' => '\n', 't' => '\t', var c => c });
                else word.Append(text[at]);
            }
            // Steps past the closing quote; if the text ended first, the string was never closed.
            if (at++ >= text.Length) throw new FormatException("unterminated string");
            return (word.ToString(), true);
        }
        // An unquoted word ends at white space, a brace or a quote.
        while (at < text.Length && !char.IsWhiteSpace(text[at]) && text[at] is not ('{' or '}' or '"')) word.Append(text[at++]);
        return (word.ToString(), false);
    }
}
