using HLauncher.Core.Auth;

namespace HLauncher.Core.Windows;

/// <summary>The ISecretStore of Windows: secrets protected with DPAPI for the current user.</summary>
public sealed class DpapiSecretStore : ISecretStore;
