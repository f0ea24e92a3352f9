namespace HLauncher.Core.Auth;

/// <summary>The tokens of a signed-in session.</summary>
public sealed class AuthTokens
{
    public string AccessToken { get; init; } = "";
    /// <summary>When the access token runs out, by CentralAuth's clock.</summary>
    public DateTimeOffset ExpiresAt { get; init; }
}
