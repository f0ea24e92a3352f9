// Part of the central service's stand-in: the night window for background runs, by this server's clock.
// Setting: --night always|never|HH:mm-HH:mm (default 22:00-06:00). GET /night answers {"window": <start>} while
// open, the start marking the window ("always" opens one window a day, from midnight), or {"window": null}.
using System.Globalization;

namespace Central;

public static class Night
{
    public static void Map(WebApplication app)
    {
        var setting = app.Configuration["night"] ?? "22:00-06:00";
        Window(setting, DateTimeOffset.Now); // a bad setting fails at start
        app.MapGet("/night", () => Results.Json(new { window = Window(setting, DateTimeOffset.Now) }));
    }

    /// <summary>The start of the window open at <paramref name="now"/>, or null while closed.</summary>
    static DateTimeOffset? Window(string setting, DateTimeOffset now)
    {
        if (setting == "never") return null;
        var today = new DateTimeOffset(now.Date, now.Offset);
        if (setting == "always") return today;
        var times = setting.Split('-').Select(t => TimeSpan.ParseExact(t, @"hh\:mm", CultureInfo.InvariantCulture)).ToArray();
        var (start, end, at) = (times[0], times[1], now.TimeOfDay);
        if (start <= end) return at >= start && at < end ? today + start : null;
        return at >= start ? today + start : at < end ? today.AddDays(-1) + start : null;
    }
}
