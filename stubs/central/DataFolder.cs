// Part of the central service's stand-in: the data folder named by --data, one JSON file per part.
using System.Text.Json;

namespace Central;

public sealed class DataFolder
{
    readonly string folder;

    public DataFolder(string folder)
    {
        this.folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(this.folder);
    }

    public T Load<T>(string name) where T : new()
    {
        string file = Path.Combine(folder, name);
        return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file)) ?? new T() : new T();
    }

    /// <summary>Written to a temporary file first, so a crash never leaves half a file.</summary>
    public void Save<T>(string name, T value)
    {
        string file = Path.Combine(folder, name);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value));
        File.Move(file + ".tmp", file, true);
    }

    public void Append(string name, string line) => File.AppendAllText(Path.Combine(folder, name), line + "\n");
}
