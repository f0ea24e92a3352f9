namespace HLauncher.App.ViewModels;

/// <summary>One news entry.</summary>
public sealed record NewsItem(string Id, string Tag, string Title, string Date, string Body);
