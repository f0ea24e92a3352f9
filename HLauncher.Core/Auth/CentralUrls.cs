namespace HLauncher.Core.Auth;

/// <summary>The central service's production address and the support addresses; a stand-in's address comes from the environment.</summary>
public static class CentralUrls
{
    public static Uri Production { get; } = new("https://central.launcher.example/");

    public static string SupportMail(string language) => language == "tr" ? "destek@launcher.example" : "support@launcher.example";

    /// <summary>The support page in the language, English for one without a page.</summary>
    public static string SupportPage(string language)
        => $"https://launcher.example/support.{(Languages.Supported.Contains(language) ? language : "en")}.html";
}
