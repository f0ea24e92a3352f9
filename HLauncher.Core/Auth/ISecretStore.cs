namespace HLauncher.Core.Auth;

/// <summary>Where the session's tokens are kept, protected for the current user.</summary>
public interface ISecretStore
{
    /// <summary>The secret, or null when there is none or it cannot be read.</summary>
    string? Read(string name);

    /// <summary>Keeps the secret; null deletes it. Throws IOException or UnauthorizedAccessException when it cannot.</summary>
    void Write(string name, string? value);
}
