/*
 * Keeps one JSON record per installed game in the installs folder, beside that game's .swap and
 * .lock marker files, all named by game id. Records are written to a ".tmp" file and then moved
 * over the real one, so a reader finds the whole old record or the whole new one. Read turns a
 * missing or malformed file into null, and All drops those files.
 */
using System.Text.Json;
using HLauncher.Manifest;

namespace HLauncher.Core;

/// <summary>The records of the installed games: installs/&lt;id&gt;.json under the user's root.</summary>
public sealed class InstallStore
{
    readonly string dir;

    public InstallStore(LauncherPaths paths, IPlatform platform) => dir = paths.Installs;

    public IReadOnlyList<InstalledGame> All() => Directory.Exists(dir)
        ? Directory.EnumerateFiles(dir, "*.json").Select(f => Read<InstalledGame>(f)).OfType<InstalledGame>().ToList() : [];

    public InstalledGame? Get(string gameId) => Read<InstalledGame>(Path.Combine(dir, gameId + ".json"));

    /// <summary>True while a finished download waits to be swapped into the game's folder.</summary>
    public bool SwapPending(string gameId) => File.Exists(SwapFile(gameId));

    internal void Save(InstalledGame game) => Write(Path.Combine(dir, game.Game + ".json"), game);

    internal void Remove(string gameId) => File.Delete(Path.Combine(dir, gameId + ".json"));

    internal string SwapFile(string gameId) => Path.Combine(dir, gameId + ".swap");

    internal string LockFile(string gameId) => Path.Combine(dir, gameId + ".lock");

    internal IEnumerable<string> SwapFiles() => Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.swap") : [];

    internal void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(value, LauncherJson.Options));
        // If the write stops before this move, only the ".tmp" file is left. All's "*.json"
        // pattern does not match it.
        File.Move(file + ".tmp", file, true);
    }

    internal static T? Read<T>(string file) where T : class
    {
        return File.Exists(file) ? LauncherJson.Parse<T>(File.ReadAllBytes(file)) : null;
    }
}
