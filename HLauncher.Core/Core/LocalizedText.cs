namespace HLauncher.Core;

/// <summary>One text per language code, as the server sends it: { "tr": "…", "en": "…" }.</summary>
public sealed class LocalizedText : Dictionary<string, string>;
