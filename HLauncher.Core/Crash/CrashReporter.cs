using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HLauncher.Core.Crash;

/// <summary>Sends crash reports to the central service (POST crash), when the user allows it, with personal data scrubbed.</summary>
public sealed partial class CrashReporter(Func<Uri> central, Func<Task<string?>> accessToken, Func<bool> enabled)
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Best effort: only while enabled, with the access token when signed in; it never throws.</summary>
    public async Task SendAsync(Exception error, string version)
    {
        try
        {
            if (!enabled()) return;
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(central(), "crash"))
            {
                Content = JsonContent.Create(new JsonObject
                {
                    ["version"] = version, ["os"] = Environment.OSVersion.VersionString, ["type"] = error.GetType().FullName,
                    ["message"] = Scrub(error.Message), ["stack"] = Scrub(error.ToString()),
                }),
            };
            if (await accessToken() is { } token) request.Headers.Authorization = new("Bearer", token);
            (await Http.SendAsync(request)).Dispose();
        }
        // A report runs inside a crash: any failure of its own is dropped rather than becoming a second crash.
        catch (Exception) { }
    }

    /// <summary>Removes personal data such as paths and user names from log and crash text.</summary>
    public static string Scrub(string text)
    {
        if (Home.Length > 1)
            text = text.Replace(Home, "~", StringComparison.OrdinalIgnoreCase).Replace(Home.Replace('\\', '/'), "~", StringComparison.OrdinalIgnoreCase);
        text = Profile().Replace(text, "$1<user>");
        string user = Environment.UserName;
        if (user.Length > 1)
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(user)}(?!\w)", "<user>", RegexOptions.IgnoreCase);
        return Mail().Replace(text, "<email>");
    }

    /// <summary>Any user's profile folder: C:\Users\name, /home/name, /Users/name.</summary>
    [GeneratedRegex(@"((?:[A-Za-z]:)?[\\/](?:Users|home|Documents and Settings)[\\/])[^\\/\s""':;]+", RegexOptions.IgnoreCase)]
    private static partial Regex Profile();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")]
    private static partial Regex Mail();
}
