// Stand-in for the Windows DPAPI secret store (HLauncher.Core/Windows/Only/DpapiSecretStore.cs), compiled in its
// place off Windows: each secret is a plain file that only the current user may read or write.
using System.Text;
using HLauncher.Core.Auth;

namespace HLauncher.Core.Windows;

public sealed class DpapiSecretStore(string folder) : ISecretStore
{
    public string? Read(string name)
    {
        try { return File.ReadAllText(Path.Combine(folder, name)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Write(string name, string? value)
    {
        string file = Path.Combine(folder, name);
        if (value == null)
        {
            if (File.Exists(file)) File.Delete(file);
            return;
        }
        Directory.CreateDirectory(folder);
        // A new file is created owner-only, so the secret is not readable by others.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(file, options);
        stream.Write(Encoding.UTF8.GetBytes(value));
    }
}
