using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using HLauncher.Manifest;

namespace HLauncher.Core;

/// <summary>Fetches and prepares a newer launcher version next to the running one.</summary>
public sealed class SelfUpdater
{
    readonly HttpClient http;
    readonly LauncherPaths paths;
    readonly TrustStore trust;
    readonly ILauncherLog log;
    readonly Func<string, bool> isAllowedRoot;

    public SelfUpdater(HttpClient http, LauncherPaths paths, TrustStore trust, Func<DateTimeOffset> clock, ILauncherLog log, Func<string, bool> isAllowedRoot)
    {
        (this.http, this.paths, this.trust, this.log, this.isAllowedRoot) = (http, paths, trust, log, isAllowedRoot);
        Running = Health.VersionOf(paths, AppContext.BaseDirectory) ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";
    }

    /// <summary>The running version: the version folder it runs from (the root launcher starts those), else the entry assembly's.</summary>
    internal string Running { get; init; }

    /// <summary>&lt;releaseRoot&gt;/launcher/&lt;channel&gt;/</summary>
    public static Uri ChannelRoot(Uri releaseRoot, string channel)
        => new(LauncherJson.Folder(releaseRoot), "launcher/" + channel + "/");

    /// <summary>
    /// The version of a prepared newer launcher, or null: no root launcher installed to start it, up to date, refused
    /// root, untrusted manifest, a version whose trial failed, or unreachable. The new version is unpacked into its
    /// AppDir and becomes the trial the root launcher starts next.
    /// </summary>
    public async Task<string?> PrepareAsync(Uri channelRoot, CancellationToken ct)
    {
        if (!File.Exists(paths.RootExe)) return null;
        if (!isAllowedRoot(channelRoot.AbsoluteUri))
        {
            log.Warn("selfUpdate.refused " + channelRoot);
            return null;
        }
        try
        {
            var json = await http.GetByteArrayAsync(new Uri(channelRoot, "manifest.json"), ct);
            var sig = await http.GetByteArrayAsync(new Uri(channelRoot, "manifest.sig"), ct);
            if (!trust.VerifyRelease(json, sig))
            {
                log.Warn("selfUpdate.untrusted " + channelRoot);
                return null;
            }
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, LauncherJson.Options)!;
            var record = VersionRecord.Load(paths);
            if (!Newer(manifest.Version, Running) || manifest.Version == record.Failed) return null;
            var dir = paths.AppDir(manifest.Version);
            if (!Directory.Exists(dir)) await DownloadAsync(manifest, new Uri(channelRoot, "../blobs/"), dir, ct);
            if (record.Trial != manifest.Version)
                (record with { Healthy = record.Healthy ?? Health.VersionOf(paths, AppContext.BaseDirectory), Trial = manifest.Version,
                    Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) }).Save(paths);
            return manifest.Version;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            log.Warn("selfUpdate.failed " + channelRoot, e);
            return null;
        }
    }

    /// <summary>Whether <paramref name="candidate"/> is a higher version than <paramref name="running"/>.</summary>
    internal static bool Newer(string candidate, string running)
        => Version.TryParse(candidate, out var c) && Version.TryParse(running, out var r) && c > r;

    /// <summary>Every file into a staging folder, each one's hash checked, then the folder renamed into place.</summary>
    async Task DownloadAsync(ReleaseManifest manifest, Uri blobs, string dir, CancellationToken ct)
    {
        var staging = dir + ".partial";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        var full = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        foreach (var file in manifest.Files)
        {
            var target = Path.GetFullPath(Path.Combine(staging, file.Path));
            if (!target.StartsWith(full, StringComparison.Ordinal)) throw new InvalidDataException("file outside the version: " + file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var sha = SHA256.Create())
            {
                await using (var body = await http.GetStreamAsync(new Uri(blobs, file.Hash), ct))
                await using (var hashed = new CryptoStream(File.Create(target), sha, CryptoStreamMode.Write))
                    await body.CopyToAsync(hashed, ct);
                if (!Convert.ToHexStringLower(sha.Hash!).Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("hash mismatch: " + file.Path);
            }
        }
        // Downloaded files carry no execute bit.
        if (!OperatingSystem.IsWindows() && File.Exists(Health.Exe(staging)))
            File.SetUnixFileMode(Health.Exe(staging), File.GetUnixFileMode(Health.Exe(staging)) | UnixFileMode.UserExecute);
        Directory.Move(staging, dir);
    }
}

/// <summary>
/// Which launcher version starts, kept in versions.json under the root: the last healthy one, or a prepared trial
/// that starts with <see cref="Nonce"/> and must report healthy. <see cref="Failed"/> is a trial that did not.
/// </summary>
public sealed record VersionRecord(string? Healthy, string? Trial = null, string? Nonce = null, string? Failed = null)
{
    internal static string FileOf(LauncherPaths paths) => Path.Combine(paths.Root, "versions.json");

    /// <summary>The record, or an empty one when it is missing or unreadable.</summary>
    public static VersionRecord Load(LauncherPaths paths)
    {
        try { return JsonSerializer.Deserialize<VersionRecord>(File.ReadAllText(FileOf(paths)), LauncherJson.Options) ?? new(Healthy: null); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(Healthy: null); }
    }

    /// <summary>Written whole and then moved in place, so a reader never sees half of it.</summary>
    public void Save(LauncherPaths paths)
    {
        Directory.CreateDirectory(paths.Root);
        var temp = FileOf(paths) + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, LauncherJson.Options));
        File.Move(temp, FileOf(paths), true);
    }
}

public static class Health
{
    /// <summary>How long a trial version has to report healthy, and how long the launcher that restarts is waited for.</summary>
    static readonly TimeSpan ReportWithin = TimeSpan.FromMinutes(1), QuitWithin = TimeSpan.FromSeconds(10);

    /// <summary>The launcher's executable inside a version folder.</summary>
    public static string Exe(string appDir) => Path.Combine(appDir, OperatingSystem.IsWindows() ? "LormeRex.App.exe" : "LormeRex.App");

    /// <summary>The version whose folder (LauncherPaths.AppDir) <paramref name="appDir"/> is, or null.</summary>
    internal static string? VersionOf(LauncherPaths paths, string appDir)
    {
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDir));
        var name = Path.GetFileName(dir);
        var version = name[(name.IndexOf('-') + 1)..];
        return Path.GetFullPath(paths.AppDir(version)) == dir ? version : null;
    }

    /// <summary>
    /// A new launcher version confirms it started properly after a self-update: when it runs from the trial's folder
    /// with the trial's nonce, it becomes the healthy version that starts next.
    /// </summary>
    public static void ReportHealthy(string appDirectory, string? nonce)
    {
        if (nonce is null || Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory))) is not { } root) return;
        var paths = new LauncherPaths(root);
        var record = VersionRecord.Load(paths);
        if (record.Trial is null || record.Nonce != nonce || VersionOf(paths, appDirectory) != record.Trial) return;
        // Unwritten, the trial stays unreported and the root launcher falls back.
        try { new VersionRecord(record.Trial).Save(paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Program.Main's first step. Run as the root launcher (LauncherPaths.RootExe), this process starts the version that
    /// is due, unless that is the one running here, and answers true: the caller then leaves. False: run here.
    /// </summary>
    public static bool HandOff(string[] args)
    {
        var paths = LauncherPaths.ForCurrentUser();
        return string.Equals(Environment.ProcessPath, paths.RootExe, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            && Start(paths, args, VersionOf(paths, AppContext.BaseDirectory), () => OtherLauncherRunning(paths), (exe, a) => Process.Start(exe, a)) is not null;
    }

    /// <summary>
    /// The root launcher's start. A prepared trial starts with "--health &lt;nonce&gt;" once the launcher that asked for the
    /// restart has quit, and must report healthy within a minute; otherwise it is stopped and marked failed, and the last
    /// healthy version starts instead. Answers the version started; null when that is <paramref name="here"/> or none.
    /// </summary>
    internal static string? Start(LauncherPaths paths, IReadOnlyList<string> args, string? here, Func<bool> otherRunning,
        Func<string, IReadOnlyList<string>, Process?> start)
    {
        var record = VersionRecord.Load(paths);
        var clock = Stopwatch.StartNew();
        // A launcher still running after the wait is a second start's target: the healthy version hands it the
        // arguments, and the trial waits for the next start.
        var running = record.Trial is not null && otherRunning();
        while (running && clock.Elapsed < QuitWithin && (running = otherRunning())) Thread.Sleep(200);
        // A trial marked failed was started before and never reported (its root launcher ended first).
        if (record is { Trial: { } trial, Nonce: { } nonce } && trial != record.Failed && !running)
        {
            (record with { Failed = trial }).Save(paths);
            using var process = start(Exe(paths.AppDir(trial)), [.. args, "--health", nonce]);
            clock.Restart();
            while (VersionRecord.Load(paths).Trial == trial && process is { HasExited: false } && clock.Elapsed < ReportWithin)
                Thread.Sleep(200);
            record = VersionRecord.Load(paths);
            if (record.Healthy == trial) return trial;
            if (process is { HasExited: false }) process.Kill(true);
        }
        if (record.Trial is not null && record.Trial == record.Failed)
            (record = record with { Trial = null, Nonce = null }).Save(paths);
        if (record.Healthy is not { } healthy || healthy == here) return null;
        using var _ = start(Exe(paths.AppDir(healthy)), args);
        return healthy;
    }

    /// <summary>Whether another process runs the root launcher or a version folder's launcher.</summary>
    static bool OtherLauncherRunning(LauncherPaths paths)
    {
        var all = Process.GetProcesses();
        try { return all.Any(p => p.Id != Environment.ProcessId && IsLauncher(paths, p)); }
        finally { foreach (var p in all) p.Dispose(); }
    }

    // Other users' and exited processes deny their module; they do not count.
    static bool IsLauncher(LauncherPaths paths, Process p)
    {
        try { return p.MainModule?.FileName is { } file && (file == paths.RootExe || VersionOf(paths, Path.GetDirectoryName(file)!) is not null); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
        { return false; }
    }
}
