/*
 * Checks Loc lookups: a missing key comes back as itself, Format fills arguments with the
 * language's number format, Pick falls back through languages, an unknown language loads Turkish,
 * and every supported table holds all English keys.
 */
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

public sealed class LocTests
{
    static readonly Loc German = new("de", new Dictionary<string, string> { ["card.version"] = "Version {0}", ["n"] = "{0:0.0}" });

    [Fact]
    public void MissingKeyGivesTheKey()
    {
        Assert.Equal("no.such.key", German["no.such.key"]);
        Assert.Equal("no.such.key", German.Format("no.such.key", "x"));
    }

    [Fact]
    public void FormatFillsArgumentsInTheLanguage()
    {
        Assert.Equal("Version 1.2", German.Format("card.version", "1.2"));
        // German formatting writes the decimal separator as a comma, so 1.5 becomes "1,5".
        Assert.Equal("1,5", German.Format("n", 1.5));
    }

    [Fact]
    public void PickFallsBackToEnglishThenTurkishThenAny()
    {
        Assert.Equal("Hallo", German.Pick(new LocalizedText { ["de"] = "Hallo", ["en"] = "Hello" }));
        // An empty German entry counts as missing, so English wins over Turkish.
        Assert.Equal("Hello", German.Pick(new LocalizedText { ["de"] = "", ["tr"] = "Merhaba", ["en"] = "Hello" }));
        Assert.Equal("Merhaba", German.Pick(new LocalizedText { ["tr"] = "Merhaba", ["fr"] = "Salut" }));
        Assert.Equal("Salut", German.Pick(new LocalizedText { ["fr"] = "Salut" }));
        Assert.Equal("", German.Pick(new LocalizedText()));
    }

    [Fact]
    public void UnknownLanguageLoadsTurkish()
    {
        Assert.Equal("tr", Loc.Load("xx").Language);
        Assert.Equal("en", Loc.Load("en").Language);
    }

    [Fact]
    public void EveryLanguageCarriesEveryEnglishKey()
    {
        var english = Loc.Table("en")!;
        Assert.NotEmpty(english);
        foreach (var language in Languages.Supported)
        {
            var table = Loc.Table(language);
            Assert.NotNull(table);
            // Lists each English key absent from this language, prefixed with the language so a
            // failure names both.
            Assert.Empty(english.Keys.Except(table.Keys).Select(k => language + ": " + k));
        }
    }
}
