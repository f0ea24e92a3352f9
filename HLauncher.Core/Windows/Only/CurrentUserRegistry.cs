using Microsoft.Win32;

namespace HLauncher.Core.Windows;

/// <summary>The registry of the current user (HKCU).</summary>
public sealed class CurrentUserRegistry : IRegistry
{
    public void Write(string key, IReadOnlyDictionary<string, object> values)
    {
        // Writing throws off Windows, while Read returns null.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var k = Registry.CurrentUser.CreateSubKey(key);
        // SetValue picks the registry type from the .NET type of each value.
        foreach (var (name, value) in values) k.SetValue(name, value);
    }

    public void DeleteTree(string key)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // A missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
    }

    /// <summary>A string value by its full path, such as @"HKCU\Software\Valve\Steam\SteamPath"; null when missing.</summary>
    public static string? Read(string path)
    {
        // Only HKCU paths are read; any other hive gives null.
        if (!OperatingSystem.IsWindows() || !path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)) return null;
        var cut = path.LastIndexOf('\\');
        // "HKCU\Software\Valve\Steam\SteamPath" opens key "Software\Valve\Steam" and reads value
        // "SteamPath".
        using var key = Registry.CurrentUser.OpenSubKey(path[5..cut]);
        // A value that is not a string gives null.
        return key?.GetValue(path[(cut + 1)..]) as string;
    }
}
