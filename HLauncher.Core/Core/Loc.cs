using System.Globalization;
using System.Text.Json;

namespace HLauncher.Core;

/// <summary>The UI texts of one language, from the embedded table strings.&lt;lang&gt;.json.</summary>
public sealed class Loc
{
    readonly IReadOnlyDictionary<string, string> texts;
    readonly CultureInfo culture;

    internal Loc(string language, IReadOnlyDictionary<string, string> texts)
    {
        Language = language;
        this.texts = texts;
        culture = CultureInfo.GetCultureInfo(language);
    }

    public string Language { get; }

    /// <summary>Loads the table of <paramref name="language"/>, or the Turkish one when there is none.</summary>
    public static Loc Load(string language)
    {
        var table = Table(language);
        if (table is null) (language, table) = ("tr", Table("tr"));
        return new Loc(language, table ?? new());
    }

    internal static Dictionary<string, string>? Table(string language)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"strings.{language}.json");
        return stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>The text of <paramref name="key"/>, or the key itself when the table lacks it.</summary>
    public string this[string key] => texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>The text with {0}-style arguments filled in, or the key itself when the table lacks it.</summary>
    public string Format(string key, params object[] args)
        => texts.TryGetValue(key, out var text) ? string.Format(culture, text, args) : key;

    /// <summary>The text in this language, else English, else Turkish, else any non-empty one.</summary>
    public string Pick(LocalizedText text)
    {
        foreach (var lang in new[] { Language, "en", "tr" })
            if (text.TryGetValue(lang, out var s) && !string.IsNullOrEmpty(s)) return s;
        return text.Values.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
    }
}
