namespace HLauncher.Core.Auth;

public static class CentralUrls
{
    public static Uri Production => throw new NotImplementedException("issue C");

    public static string SupportMail(string language) => throw new NotImplementedException("issue C");

    public static string SupportPage(string language) => throw new NotImplementedException("issue C");
}
