// Part of the central service's stand-in: receives the launcher's crash reports and keeps each as one line of
// crashes.jsonl in the data folder, with the account when the report carries a token.
namespace Central;

public static class Crashes
{
    public static void Map(WebApplication app, DataFolder data, Accounts accounts) =>
        app.MapPost("/crash", async (HttpRequest r) =>
        {
            var report = await Accounts.Body(r);
            report["accountId"] = accounts.Bearer(r)?.Id;
            report["receivedAt"] = DateTimeOffset.UtcNow.ToString("O");
            lock (data) data.Append("crashes.jsonl", report.ToJsonString());
            return Results.NoContent();
        });
}
