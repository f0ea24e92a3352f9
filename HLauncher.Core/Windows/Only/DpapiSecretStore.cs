using System.Security.Cryptography;
using System.Text;
using HLauncher.Core.Auth;

namespace HLauncher.Core.Windows;

/// <summary>Secrets encrypted for the current Windows user (DPAPI), one file per name in <c>folder</c>.</summary>
public sealed class DpapiSecretStore(string folder) : ISecretStore
{
    public string? Read(string name)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI");
        // CurrentUser scope: only the same Windows user can decrypt. A missing file, or data that
        // was not protected for this user, reads as null.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(folder, name)), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    public void Write(string name, string? value)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI");
        string file = Path.Combine(folder, name);
        // A null value removes the secret; a missing file is not an error.
        if (value == null)
        {
            if (File.Exists(file)) File.Delete(file);
            return;
        }
        Directory.CreateDirectory(folder);
        // The whole file is replaced each time.
        File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }
}
