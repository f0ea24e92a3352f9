namespace HLauncher.Core;

public static class Languages
{
    /// <summary>The UI languages; Turkish is the fallback.</summary>
    public static IReadOnlyList<string> Supported { get; } = ["tr", "en", "de"];
}
