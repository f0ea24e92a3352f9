using System.Text.Json;
using System.Text.Json.Nodes;
using HLauncher.Core.Auth;

namespace HLauncher.Core;

// The central service's social paths and JSON (stubs/central/Social.cs speaks the same, and documents them).
internal static class SocialCalls
{
    /// <summary>One call through the session: the status and the JSON answer; status 0 when signed out or unreachable.</summary>
    public static async Task<(int Status, JsonNode? Body)> CallAsync(this CentralAuth auth, HttpMethod method, string path,
        JsonNode? body = null, CancellationToken ct = default)
    {
        try
        {
            using var answer = await auth.AuthorizedAsync(method, path, body, ct);
            if (answer is null) return (0, null);
            var text = await answer.Content.ReadAsStringAsync(ct);
            try { return ((int)answer.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null); }
            catch (JsonException) { return ((int)answer.StatusCode, null); }
        }
        catch (Exception e) when (e is HttpRequestException or IOException) { return (0, null); }
    }

    /// <summary>The answer as <typeparamref name="T"/> when the call gave 200; else null.</summary>
    public static async Task<T?> GetAsync<T>(this CentralAuth auth, string path, CancellationToken ct = default) where T : class
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Get, path, null, ct);
        try { return status == 200 ? body.Deserialize<T>(LauncherJson.Options) : null; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }

    public static string Id(string accountId) => Uri.EscapeDataString(accountId);
}
