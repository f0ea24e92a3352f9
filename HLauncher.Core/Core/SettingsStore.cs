using System.Text.Json;

namespace HLauncher.Core;

/// <summary>Reads and writes the settings file; every Load reads the file again.</summary>
public sealed class SettingsStore
{
    readonly LauncherPaths paths;

    public SettingsStore(LauncherPaths paths, IPlatform platform) => this.paths = paths;

    /// <summary>Raised after every Save.</summary>
    public event EventHandler? Changed;

    /// <summary>The stored settings, or the defaults when the file is missing, unreadable or broken.</summary>
    public LauncherSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(paths.Settings), LauncherJson.Options) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Throws IOException, UnauthorizedAccessException or ArgumentException when the file cannot be written.</summary>
    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(paths.Root);
        File.WriteAllText(paths.Settings, JsonSerializer.Serialize(settings, LauncherJson.Options));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
