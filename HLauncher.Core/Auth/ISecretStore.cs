namespace HLauncher.Core.Auth;

/// <summary>Where the session's tokens are kept, protected for the current user; its members come with issue C.</summary>
public interface ISecretStore;
