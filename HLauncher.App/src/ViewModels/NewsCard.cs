/*
 * Holds one news card's fields and joins Tag and Title into a spoken name.
 */
namespace HLauncher.App.ViewModels;

/// <summary>A main-window news card.</summary>
public sealed record NewsCard(string? Id, string Tag, string Title, string Foot, string? Url = null)
{
    public string SpokenName => Tag + ": " + Title;
}
