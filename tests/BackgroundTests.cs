/*
 * Tests the runner for a game's background session script and how MainViewModel summarizes the
 * last session. Each test composes a fresh app under its own temp root, with an install folder for
 * game cogito at build 2 and an empty plans folder. Plan writes a shell or cmd script and a plan
 * naming it, then reads the plan back through BackgroundRuns.Read. Sessions run as real processes,
 * so Ended waits until the runner no longer owns the game before assertions read Last.
 */
using System.Globalization;
using System.Net;
using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using HLauncher.Manifest;
using Xunit;

namespace HLauncher.Tests;

public sealed class BackgroundTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own root and state.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hl-background-" + Guid.NewGuid().ToString("N"));
    readonly Composition c;
    readonly LauncherPaths paths;
    readonly BackgroundRuns runs;
    readonly InstalledGame game;
    /// <summary>
    /// The same instant as the window in the first NightWindowIsTheMarkerOrNull case, so that case
    /// can compare against it.
    /// </summary>
    static readonly DateTimeOffset Night1 = new(2025, 3, 7, 22, 0, 0, TimeSpan.FromHours(3));

    public BackgroundTests()
    {
        c = AppTestApp.Compose(root);
        (paths, runs) = (c.Paths, c.Background);
        game = new InstalledGame { Game = "cogito", InstallDir = Path.Combine(root, "Games", "cogito"), Build = 2 };
        Directory.CreateDirectory(game.InstallDir);
        Directory.CreateDirectory(paths.Plans);
    }

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>Writes a session script into the install folder and a plan naming it.</summary>
    BackgroundPlan Plan(string unixBody, string windowsBody)
    {
        var windows = OperatingSystem.IsWindows();
        var command = windows ? "night.cmd" : "night.sh";
        var script = Path.Combine(game.InstallDir, command);
        File.WriteAllText(script, windows ? "@echo off\r\n" + windowsBody : "#!/bin/sh\n" + unixBody);
        // On Unix the script needs the owner execute bit to run.
        if (!windows) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        WritePlan("cogito", 2, command);
        // Read returns null for an invalid plan; the ! asserts this plan is valid.
        return BackgroundRuns.Read(BackgroundRuns.PlanPath(paths, "cogito"), game)!;
    }

    void WritePlan(string id, long build, string command)
        => File.WriteAllText(BackgroundRuns.PlanPath(paths, "cogito"), $$"""{"game": "{{id}}", "build": {{build}}, "command": "{{command}}"}""");

    /// <summary>The card's summary line, as the launcher shows it in English.</summary>
    string Summary() => new MainViewModel(c, () => Loc.Load("en")).BackgroundSummary("cogito");

    /// <summary>
    /// Formats the start in local time as "dd.MM HH:mm", the form expected inside the summary text.
    /// </summary>
    string When() => runs.Last("cogito")!.Started.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);

    async Task Ended()
    {
        // Polls up to 500 times at 20 ms, about 10 s, then fails if the session is still owned.
        for (var i = 0; i < 500 && runs.Owns("cogito"); i++) await Task.Delay(20);
        Assert.False(runs.Owns("cogito"));
    }

    [Theory]
    [InlineData(true, true, false, false, true)]
    [InlineData(false, true, false, false, false)]
    [InlineData(true, false, false, false, false)]
    [InlineData(true, true, true, false, false)]
    [InlineData(true, true, false, true, false)]
    public void ShouldRunOnlyWhenOnStartedClosedAndIdle(bool enabled, bool firstStarted, bool running, bool busy, bool expected)
        => Assert.Equal(expected, BackgroundRuns.ShouldRun(enabled, firstStarted: firstStarted, running: running, busy));

    [Fact]
    public void ReadChecksGameBuildAndCommand()
    {
        var path = BackgroundRuns.PlanPath(paths, "cogito");
        // No plan file yet gives null.
        Assert.Null(BackgroundRuns.Read(path, game));
        File.WriteAllText(Path.Combine(game.InstallDir, "game.exe"), "");
        File.WriteAllText(Path.Combine(root, "outside.exe"), "");
        WritePlan("cogito", 2, "game.exe");
        // A plan naming this game, its installed build and an existing file inside the install
        // folder is accepted and makes the game supported.
        Assert.NotNull(BackgroundRuns.Read(path, game));
        Assert.True(runs.Supported("cogito"));
        // Rejected in turn: another game's id, an older build (1 against installed 2), a command
        // escaping the install folder, a missing file, and unparseable JSON.
        WritePlan("evolia", 2, "game.exe");
        Assert.Null(BackgroundRuns.Read(path, game));
        WritePlan("cogito", 1, "game.exe");
        Assert.Null(BackgroundRuns.Read(path, game));
        WritePlan("cogito", 2, "../../outside.exe");
        Assert.Null(BackgroundRuns.Read(path, game));
        WritePlan("cogito", 2, "missing.exe");
        Assert.Null(BackgroundRuns.Read(path, game));
        File.WriteAllText(path, "{broken");
        Assert.Null(BackgroundRuns.Read(path, game));
    }

    [Fact]
    public async Task SessionSpendsItsWindowAndReportsMinutes()
    {
        // The script prints "advanced 135"; 135 minutes shows as "2 h 15 min" in the summary.
        var plan = Plan("echo advanced 135\n", "echo advanced 135\r\n");
        Assert.Equal("No background session yet.", Summary());
        runs.Start("cogito", plan, Night1);
        await Ended();
        Assert.True(runs.Spent("cogito", Night1));
        // A run marks only its own night as spent; the next night is still open.
        Assert.False(runs.Spent("cogito", Night1.AddDays(1)));
        Assert.Equal($"Last session ({When()}): 2 h 15 min further in game.", Summary());
    }

    [Fact]
    public async Task FailedAndStoppedSessionsAreTold()
    {
        // A nonzero exit without a stop request is told as failed.
        var plan = Plan("exit 2\n", "exit /b 2\r\n");
        runs.Start("cogito", plan, Night1);
        await Ended();
        Assert.Equal($"Last session ({When()}) failed.", Summary());

        // The session ends with code 3 once its input closes.
        plan = Plan("read line\nexit 3\n", "set /p line=\r\nexit /b 3\r\n");
        // Started the next night because the first night is already spent.
        runs.Start("cogito", plan, Night1.AddDays(1));
        Assert.True(runs.Owns("cogito"));
        // Stopping closes the script's input; it exits with 3, and Asked records that the stop was
        // requested, so the summary omits "failed".
        Assert.True(await runs.StopAndWaitAsync("cogito", TimeSpan.FromSeconds(10), CancellationToken.None));
        await Ended();
        Assert.Equal((3, true), (runs.Last("cogito")!.ExitCode, runs.Last("cogito")!.Asked));
        Assert.Equal($"Last session: {When()}", Summary());
    }

    [Fact]
    public async Task WaitingPastTheLimitEndsTheSession()
    {
        var plan = Plan("sleep 30\n", "ping -n 30 127.0.0.1 >nul\r\n");
        runs.Start("cogito", plan, Night1);
        // The script outlasts the 300 ms limit, so StopAndWaitAsync returns false, yet the runner
        // still ends the session.
        Assert.False(await runs.StopAndWaitAsync("cogito", TimeSpan.FromMilliseconds(300), CancellationToken.None));
        await Ended();
        Assert.True(runs.Last("cogito")!.Asked);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"window": "2025-03-07T22:00:00+03:00"}""", true)]
    [InlineData(HttpStatusCode.OK, """{"window": null}""", false)]
    [InlineData(HttpStatusCode.InternalServerError, "", false)]
    public async Task NightWindowIsTheMarkerOrNull(HttpStatusCode status, string body, bool open)
    {
        // Answer returns the given status and body for any request, so the URL is never contacted.
        using var http = new HttpClient(new Answer(status, body));
        var window = await BackgroundRuns.NightOpenAsync(http, new Uri("http://127.0.0.1:5080/"), CancellationToken.None);
        // A window value parses to the same instant as Night1; a null window or a 500 status gives
        // null.
        Assert.Equal(open ? Night1 : null, window);
    }

    [Fact]
    public void SwitchKeepsOnlySupportedGames()
    {
        // Enabling cogito while both games are supported drops the stale "gone" entry.
        var settings = new LauncherSettings { BackgroundGames = ["gone"] }.WithBackground("cogito", true, ["cogito", "evolia"]);
        Assert.Equal(["cogito"], settings.BackgroundGames!);
        Assert.True(settings.BackgroundOn("cogito"));
        // Enabling a game missing from the supported list leaves it off, and disabling removes it.
        Assert.False(settings.WithBackground("evolia", true, ["cogito"]).BackgroundOn("evolia"));
        Assert.False(settings.WithBackground("cogito", false, ["cogito"]).BackgroundOn("cogito"));
    }

    sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
    }
}
