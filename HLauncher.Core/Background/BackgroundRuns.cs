using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using HLauncher.Manifest;

namespace HLauncher.Core;

/// <summary>
/// A game's plan for unattended sessions, plans/&lt;gameId&gt;.json under the user's root (the installed copy of the
/// release's "background" section): {"game", "build", "command" (relative to the install folder), "args"}.
/// The session ends when its standard input closes and may print "advanced &lt;minutes&gt;" on standard output.
/// </summary>
public sealed record BackgroundPlan
{
    public string Game { get; init; } = "";
    public long Build { get; init; }
    public string Command { get; init; } = "";
    public IReadOnlyList<string> Args { get; init; } = [];
    /// <summary>The command's full path and the install folder, set by Read.</summary>
    internal string Executable { get; init; } = "";
    internal string Folder { get; init; } = "";
}

public sealed record BackgroundRun
{
    /// <summary>The night window the session ran in.</summary>
    public DateTimeOffset Window { get; init; }
    public DateTimeOffset Started { get; init; }
    public int ExitCode { get; init; }
    /// <summary>True when the stop was requested.</summary>
    public bool Asked { get; init; }
    /// <summary>The in-game minutes the session advanced.</summary>
    public int? GameMinutes { get; init; }
}

/// <summary>Runs unattended night sessions from a plan file, never while the player is busy or has the game open.</summary>
public sealed class BackgroundRuns
{
    readonly LauncherPaths paths;
    readonly ILauncherLog log;
    readonly Dictionary<string, Session> sessions = [];
    readonly object files = new();

    public BackgroundRuns(LauncherPaths paths, IPlatform platform, ILauncherLog log) => (this.paths, this.log) = (paths, log);

    /// <summary>A session may run when switched on, after the first start, with the game closed and the user away.</summary>
    public static bool ShouldRun(bool enabled, bool firstStarted, bool running, bool busy) => enabled && firstStarted && !running && !busy;

    /// <summary>The plan when it names this installed game and build and a command inside its install folder; else null.</summary>
    public static BackgroundPlan? Read(string path, InstalledGame game)
    {
        try
        {
            var plan = JsonSerializer.Deserialize<BackgroundPlan>(File.ReadAllText(path), LauncherJson.Options);
            if (plan is null || plan.Game != game.Game || plan.Build != game.Build || plan.Command == "") return null;
            var folder = Path.GetFullPath(game.InstallDir);
            var exe = Path.GetFullPath(Path.Combine(folder, plan.Command));
            var inside = Path.GetRelativePath(folder, exe);
            if (inside == "." || inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside)
                || !File.Exists(exe))
                return null;
            return plan with { Executable = exe, Folder = folder };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static string PlanPath(LauncherPaths paths, string gameId) => Path.Combine(paths.Plans, gameId + ".json");

    /// <summary>The open night window by the server's clock; null when closed or unknown.</summary>
    public static async Task<DateTimeOffset?> NightOpenAsync(HttpClient http, Uri central, CancellationToken ct)
    {
        try { return (await http.GetFromJsonAsync<NightAnswer>(new Uri(central, "night"), LauncherJson.Options, ct))?.Window; }
        catch (Exception e) when (e is HttpRequestException or JsonException or NotSupportedException
            || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return null;
        }
    }

    /// <summary>True while the launcher's own session of the game runs.</summary>
    public bool Owns(string gameId)
    {
        lock (sessions) return sessions.ContainsKey(gameId);
    }

    /// <summary>A game with a plan file can run in the background.</summary>
    public bool Supported(string gameId) => File.Exists(PlanPath(paths, gameId));

    /// <summary>Asks the session to end by closing its input; a second call ends it at once.</summary>
    public void Stop(string gameId)
    {
        if (Find(gameId) is not { } session) return;
        if (session.Asked) session.Kill();
        else session.Ask();
    }

    /// <summary>True when the session for <paramref name="window"/> has already run.</summary>
    public bool Spent(string gameId, DateTimeOffset window) => Load(gameId).Last?.Window == window;

    public void Start(string gameId, BackgroundPlan plan, DateTimeOffset window)
    {
        var run = new BackgroundRun { Window = window, Started = DateTimeOffset.Now };
        var info = new ProcessStartInfo(plan.Executable)
        {
            WorkingDirectory = plan.Folder, CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        foreach (var arg in plan.Args) info.ArgumentList.Add(arg);
        lock (sessions)
        {
            if (sessions.ContainsKey(gameId)) return;
            Process process;
            try { process = Process.Start(info) ?? throw new InvalidOperationException("no process"); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
            {
                // A failed start spends the window, so it is not retried every minute.
                log.Warn("background.start.failed " + gameId, e);
                Record(gameId, s => s with { Last = run with { ExitCode = -1 } });
                return;
            }
            var session = new Session(process);
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data?.Trim().Split(' ') is ["advanced", var n] && int.TryParse(n, CultureInfo.InvariantCulture, out var minutes))
                    session.Minutes = minutes;
            };
            process.BeginOutputReadLine();
            sessions[gameId] = session;
            Record(gameId, s => s with { Last = run });
            session.Done = FinishAsync(gameId, session, run);
        }
    }

    async Task FinishAsync(string gameId, Session session, BackgroundRun run)
    {
        // Waits for the exit and the end of the output, then records the outcome.
        await session.Process.WaitForExitAsync();
        Record(gameId, s => s with { Last = run with { ExitCode = session.Process.ExitCode, Asked = session.Asked, GameMinutes = session.Minutes } });
        lock (sessions) sessions.Remove(gameId);
        session.Process.Dispose();
    }

    public BackgroundRun? Last(string gameId) => Load(gameId).Last;

    /// <summary>False when the session did not end within <paramref name="limit"/>; it is then ended at once.</summary>
    public async Task<bool> StopAndWaitAsync(string gameId, TimeSpan limit, CancellationToken ct)
    {
        if (Find(gameId) is not { } session) return true;
        session.Ask();
        try
        {
            await session.Done.WaitAsync(limit, ct);
            return true;
        }
        catch (TimeoutException)
        {
            session.Kill();
            return false;
        }
    }

    /// <summary>Records that the player started the game.</summary>
    public void Played(string gameId) => Record(gameId, s => s with { Played = DateTimeOffset.Now });

    Session? Find(string gameId)
    {
        lock (sessions) return sessions.GetValueOrDefault(gameId);
    }

    string RecordPath(string gameId) => Path.Combine(paths.Plans, gameId + ".run.json");

    RunRecord Load(string gameId)
    {
        lock (files)
        {
            try { return JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(RecordPath(gameId)), LauncherJson.Options) ?? new(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
        }
    }

    void Record(string gameId, Func<RunRecord, RunRecord> change)
    {
        lock (files)
        {
            try
            {
                Directory.CreateDirectory(paths.Plans);
                File.WriteAllText(RecordPath(gameId), JsonSerializer.Serialize(change(Load(gameId)), LauncherJson.Options));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log.Warn("background.record.failed " + gameId, e); }
        }
    }

    /// <summary>A game's run record file, plans/&lt;gameId&gt;.run.json: the last session and the player's last start.</summary>
    sealed record RunRecord(BackgroundRun? Last = null, DateTimeOffset? Played = null);

    sealed record NightAnswer(DateTimeOffset? Window);

    sealed class Session(Process process)
    {
        public Process Process { get; } = process;
        public Task Done { get; set; } = Task.CompletedTask;
        public volatile bool Asked;
        public int? Minutes;

        public void Ask()
        {
            Asked = true;
            try { Process.StandardInput.Close(); }
            catch (Exception e) when (e is IOException or InvalidOperationException or ObjectDisposedException) { }
        }

        public void Kill()
        {
            try { Process.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        }
    }
}
