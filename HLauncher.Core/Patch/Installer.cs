/*
 * Installs, repairs and removes games on disk. ApplyAsync validates the folder, takes the per-game
 * lock, sorts each release file into good-installed, good-staged or needed, and downloads the
 * needed ones in parallel through FetchAsync and BlockAsync into ".part" files that survive
 * between calls. It then writes the Swap journal and hands it to Finish, which moves files in,
 * records undoable moves and rolls back on failure. clock and sent are shared by every stream and
 * every call to hold the byte-rate cap. ResumePendingSwaps must run first so that journals left by
 * a running game or a crash are completed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using HLauncher.Core;
using HLauncher.Manifest;

namespace HLauncher.Patch;

/// <summary>
/// ApplyAsync treats Streams below 1 as 1; BlockSize sets how many bytes each range request asks
/// for; Retries is how many failed blocks a file may have before it is given up.
/// </summary>
public sealed class PatchOptions(int streams, int blockSize, long? maxBytesPerSecond, int retries)
{
    public int Streams { get; } = streams;
    public int BlockSize { get; } = blockSize;
    /// <summary>Null means no cap.</summary>
    public long? MaxBytesPerSecond { get; } = maxBytesPerSecond;
    public int Retries { get; } = retries;
}

/// <summary>
/// Installs, updates, repairs, adopts and uninstalls games, one task per game at a time (installs/&lt;id&gt;.lock).
/// Files come into "&lt;install folder&gt;.staging" beside the install (same volume) block by block, each checked
/// against its hash; a later call resumes what is there. The finished files are swapped in under a journal
/// (installs/&lt;id&gt;.swap): while the game runs the swap waits for ResumePendingSwaps; a failed swap is rolled back.
/// </summary>
public sealed class Installer(HttpClient http, LauncherPaths paths, InstallStore installs, IPlatform platform, PatchOptions options, ILauncherLog log)
{
    /// <summary>A swap's journal: the record saved once the staged files are in place, the old files to drop, and the
    /// release's background plan.</summary>
    sealed record Swap(InstalledGame Record, string Staging, IReadOnlyList<string> Drop, BackgroundPlan? Plan = null);

    /// <summary>
    /// Started at the first download and not reset here, so the rate cap is averaged over this
    /// Installer's whole lifetime.
    /// </summary>
    readonly Stopwatch clock = new();
    /// <summary>
    /// Bytes received while a cap is set, added atomically by all streams; set against clock, it
    /// decides how long a stream sleeps.
    /// </summary>
    long sent;

    /// <summary>Finishes file swaps left pending, before anything reads install state.</summary>
    public void ResumePendingSwaps()
    {
        // The list is copied because Finish deletes journal files during the loop. An unreadable
        // journal is deleted; one whose game is running, or whose lock is held by a working
        // install, stays for a later call.
        foreach (var file in installs.SwapFiles().ToList())
        {
            if (InstallStore.Read<Swap>(file) is not { } swap) File.Delete(file);
            else if (!platform.IsProcessRunningFrom(swap.Record.InstallDir))
            {
                using var gate = Lock(swap.Record.Game);
                if (gate is not null) Finish(swap);
            }
        }
    }

    /// <summary>A second call resumes what the first left; throws ArgumentException for a bad library folder.</summary>
    public async Task<InstallOutcome> ApplyAsync(CatalogGame game, ReleaseInfo release, string libraryRoot, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        if (LibraryRoots.Problem(libraryRoot, platform, paths) is { } problem) throw new ArgumentException(problem, nameof(libraryRoot));
        var m = release.Manifest;
        // A release for another game is refused before any folder is touched.
        if (m.Game != game.Id) return InstallOutcome.Refused;
        var installed = installs.Get(game.Id);
        // An existing install keeps its folder; libraryRoot only places a new one, as <root>/<id>.
        var dir = installed?.InstallDir ?? Path.Combine(Path.GetFullPath(libraryRoot), game.Id);
        var parent = Path.GetDirectoryName(dir)!;
        // On Unix the parent is created owner-only. Either way it must then pass Private, or the
        // call ends with FolderNotPrivate.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(parent);
        else Directory.CreateDirectory(parent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (!Private(parent)) return InstallOutcome.FolderNotPrivate;
        // An equal build is allowed, so applying the same release again works as a repair.
        if (installed is not null && installed.Build > m.Build) return InstallOutcome.OlderBuild;
        if (platform.IsProcessRunningFrom(dir)) return InstallOutcome.GameRunning;
        using var gate = Lock(game.Id);
        if (gate is null) return InstallOutcome.Busy;

        // An installed file that checks out stays; else a staged one that checks out is kept, and the rest is fetched.
        var staging = dir + ".staging";
        // Checking progress is measured in bytes examined, not in files.
        long total = m.Files.Sum(f => f.Size), done = 0;
        List<ManifestFile> need = [];
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var staged = Path.Combine(staging, f.Path);
            // If the installed file is good, any staged copy is removed so that Finish cannot
            // overwrite it. If the staged file is good, it is kept. Otherwise the staged file is
            // removed and the file is fetched. Only the finished staged name is deleted; its
            // ".part" stays, so the download resumes.
            if (Good(Path.Combine(dir, f.Path), f)) Drop(staged);
            else if (!Good(staged, f))
            {
                Drop(staged);
                need.Add(f);
            }
            progress.Report(new(InstallPhase.Checking, done += f.Size, total));
        }
        // Bytes already in the file's ".part" from an earlier call; these are not fetched again.
        long Part(ManifestFile f) => new FileInfo(Path.Combine(staging, f.Path) + ".part") is { Exists: true } p ? p.Length : 0;
        Directory.CreateDirectory(staging);
        // Only the bytes still to fetch must fit: a 100 MB file with 40 MB already in its ".part"
        // counts as 60 MB. On Windows DriveInfo is given the drive root; elsewhere it gets the
        // staging path.
        if (need.Sum(f => f.Size - Part(f)) > new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(staging)! : staging).AvailableFreeSpace)
            return InstallOutcome.NotEnoughDisk;

        (total, done) = (need.Sum(f => f.Size), need.Sum(Part));
        // Each task writes only its own slot, so no lock is needed. DownloadFailed is checked
        // before DownloadPartial.
        var results = new InstallOutcome[need.Count];
        clock.Start();
        // Cancellation propagates as OperationCanceledException and leaves the ".part" files in
        // place to resume.
        await Parallel.ForEachAsync(Enumerable.Range(0, need.Count), new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.Streams), CancellationToken = ct },
            async (i, t) => results[i] = await FetchAsync(release, need[i], Path.Combine(staging, need[i].Path),
                n => progress.Report(new(InstallPhase.Downloading, Interlocked.Add(ref done, n), total)), t));
        if (results.Contains(InstallOutcome.DownloadFailed)) return InstallOutcome.DownloadFailed;
        if (results.Contains(InstallOutcome.DownloadPartial)) return InstallOutcome.DownloadPartial;

        // Drop holds the paths the old record has that the new release lacks; Finish moves them
        // aside along with the replaced files.
        var swap = new Swap(InstalledGame.Of(m, dir, DateTimeOffset.UtcNow), staging,
            (installed?.Files ?? []).Select(f => f.Path).Except(m.Files.Select(f => f.Path)).ToList(), m.Background);
        // The journal is written before any install file moves, so a crash, or a game started
        // meanwhile, leaves it for ResumePendingSwaps.
        installs.Write(installs.SwapFile(game.Id), swap);
        progress.Report(new(InstallPhase.Applying, total, total));
        // If the game started during the download, the swap waits. The journal stays, and the lock
        // is freed when this method returns.
        if (platform.IsProcessRunningFrom(dir)) return InstallOutcome.SwapPending;
        return Finish(swap) ? InstallOutcome.Done : InstallOutcome.RolledBack;
    }

    /// <summary>Records an existing folder as the game's install; throws AdoptionRefusedException.</summary>
    public IntegrityReport Adopt(CatalogGame game, ReleaseInfo release, string folder, CancellationToken ct)
    {
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (installs.Get(game.Id) is not null || release.Manifest.Game != game.Id || LibraryRoots.Problem(dir, platform, paths) is not null)
            throw new AdoptionRefusedException("refused");
        if (!Directory.Exists(dir)) throw new AdoptionRefusedException("missing");
        if (!Private(dir)) throw new AdoptionRefusedException("notPrivate");
        if (platform.IsProcessRunningFrom(dir)) throw new AdoptionRefusedException("running");
        using var gate = Lock(game.Id) ?? throw new AdoptionRefusedException("busy");
        var record = InstalledGame.Of(release.Manifest, dir, null);
        var report = IntegrityChecker.Full(record, ct, null);
        // If every file is missing, the folder is refused as missing. If every file is missing or
        // wrong, for example 3 missing and 7 damaged out of 10, it is refused as foreign. One
        // matching file is enough to adopt.
        if (report.Missing.Count == record.Files.Count) throw new AdoptionRefusedException("missing");
        // Not one file of the release is there as published: some other game's folder.
        if (report.Missing.Count + report.Damaged.Count == record.Files.Count) throw new AdoptionRefusedException("foreign");
        // The execute bit and plan file are set before the record is saved, in the same order
        // Finish uses.
        MarkExecutable(record);
        WritePlan(record, release.Manifest.Background);
        // Only a clean adoption counts as a full check; otherwise FullCheckDue reports a check due
        // at once.
        installs.Save(report.Clean ? record with { LastFullCheck = DateTimeOffset.UtcNow } : record);
        return report;
    }

    public void RecordFullCheck(InstalledGame game, DateTimeOffset at) => installs.Save(game with { LastFullCheck = at });

    /// <summary>Progress runs from 0 to 1. Player data (the game's PlayerDataDir inside its folder) only when asked;
    /// files that could not be removed are listed.</summary>
    public UninstallResult Uninstall(CatalogGame game, bool removePlayerData, IProgress<double> progress)
    {
        if (installs.Get(game.Id) is not { } site) return new(UninstallOutcome.Refused, []);
        if (platform.IsProcessRunningFrom(site.InstallDir)) return new(UninstallOutcome.GameRunning, []);
        using var gate = Lock(game.Id);
        if (gate is null) return new(UninstallOutcome.Busy, []);
        // Only files named in the record, plus player data, are deleted, so unlisted files, and
        // the folders holding them, remain.
        var files = site.Files.Select(f => Path.Combine(site.InstallDir, f.Path)).ToList();
        var data = removePlayerData && game.PlayerDataDir is { } d ? Path.GetFullPath(Path.Combine(site.InstallDir, d)) : null;
        // Player data is taken only when its resolved path lies strictly inside the install
        // folder; a PlayerDataDir such as "../x" resolves outside it and is skipped.
        if (data is not null && data.StartsWith(site.InstallDir + Path.DirectorySeparatorChar) && Directory.Exists(data))
            files.AddRange(Directory.EnumerateFiles(data, "*", PathGuard.NoReparse));
        List<string> left = [];
        for (var i = 0; i < files.Count; i++)
        {
            try { File.Delete(files[i]); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left.Add(files[i]); }
            progress.Report((i + 1.0) / files.Count);
        }
        // The record is removed even when some files could not be deleted; left lists those files
        // for the caller.
        installs.Remove(game.Id);
        File.Delete(installs.SwapFile(game.Id));
        Tidy(site.InstallDir + ".staging", site.InstallDir + ".staging.old");
        if (Directory.Exists(site.InstallDir))
            foreach (var dir in Directory.EnumerateDirectories(site.InstallDir, "*", PathGuard.NoReparse).OrderByDescending(p => p.Length).Append(site.InstallDir))
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        progress.Report(1);
        return new(UninstallOutcome.Done, left);
    }

    async Task<InstallOutcome> FetchAsync(ReleaseInfo release, ManifestFile f, string staged, Action<long> moved, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        var part = staged + ".part";
        // Append opens the ".part" at its end, so Length is where the next block starts.
        // FileShare.None keeps a second stream off the same file.
        await using (var file = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None))
        {
            // The loop runs until the file reaches its recorded size. failures is never reset by a
            // good block, so with Retries 3 the fourth failed block ends the file with
            // DownloadFailed.
            for (var failures = 0; file.Length < f.Size;)
            {
                try { await BlockAsync(release, f, file, moved, ct); }
                catch (Exception e) when (e is HttpRequestException or IOException || e is TaskCanceledException && !ct.IsCancellationRequested)
                {
                    log.Warn($"install.block.failed {release.Manifest.Game} {f.Path}", e);
                    if (++failures > options.Retries) return InstallOutcome.DownloadFailed;
                }
            }
        }
        // A hash mismatch discards the whole ".part", so a later call refetches the file from byte
        // 0.
        if (IntegrityChecker.Sha256(part) != f.Hash)
        {
            log.Warn($"install.hash.mismatch {release.Manifest.Game} {f.Path}");
            File.Delete(part);
            return InstallOutcome.DownloadPartial;
        }
        // Only a fully verified file gets its final name, which the next scan's Good check then
        // accepts.
        File.Move(part, staged, true);
        return InstallOutcome.Done;
    }

    /// <summary>One block of at most BlockSize bytes, from a root asked for now.</summary>
    async Task BlockAsync(ReleaseInfo release, ManifestFile f, FileStream file, Action<long> moved, CancellationToken ct)
    {
        // The root is requested for every block so that an expired token is replaced. Any failure
        // becomes an HttpRequestException, which the retry loop in FetchAsync handles.
        Uri? root;
        try { root = await release.Root(ct); }
        catch (Exception e) when (e is not OperationCanceledException) { throw new HttpRequestException("No release root.", e); }
        var from = file.Length;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(root ?? throw new HttpRequestException("The release root was refused."),
            $"games/{release.Manifest.Game}/blobs/{f.Hash}"));
        // The range is inclusive. With a 1 MiB BlockSize, a 2.5 MiB file resumed at 2097152 asks
        // for bytes 2097152–2621439.
        request.Headers.Range = new RangeHeaderValue(from, Math.Min(from + options.BlockSize, f.Size) - 1);
        using var answer = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A plain success status is accepted only at offset 0, where a whole-body answer still
        // lines up with the empty file.
        if (answer.StatusCode != HttpStatusCode.PartialContent && !(answer.IsSuccessStatusCode && from == 0))
            throw new HttpRequestException("The release host answered " + (int)answer.StatusCode + ".");
        await using var body = await answer.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[64 * 1024];
        for (int n; (n = await body.ReadAsync(buffer, ct)) > 0;)
        {
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            moved(n);
            // With a cap of 1,000,000 B/s and 5,000,000 bytes sent after 3 s, due is 2 s, so this
            // stream sleeps 2 s.
            if (options.MaxBytesPerSecond is > 0 and var cap)
            {
                var due = TimeSpan.FromSeconds(Interlocked.Add(ref sent, n) / (double)cap) - clock.Elapsed;
                if (due > TimeSpan.Zero) await Task.Delay(due, ct);
            }
        }
        await file.FlushAsync(ct);
        // A block that adds nothing counts as a failure, so the retry limit also bounds a host
        // that sends no data.
        if (file.Length == from) throw new IOException("The release host sent an empty block.");
    }

    bool Finish(Swap s)
    {
        // Replaced and dropped files are moved into "<staging>.old", so a rollback can bring them
        // back.
        var (dir, old) = (s.Record.InstallDir, s.Staging + ".old");
        List<(string From, string To)> moved = [];
        try
        {
            // Only files present in staging are moved; installed files that were already good stay
            // where they are.
            foreach (var f in s.Record.Files.Where(f => File.Exists(Path.Combine(s.Staging, f.Path))))
            {
                // The old file is moved aside first. Move skips missing sources, so a new file
                // leaves nothing to restore.
                Move(Path.Combine(dir, f.Path), Path.Combine(old, f.Path));
                Move(Path.Combine(s.Staging, f.Path), Path.Combine(dir, f.Path));
            }
            foreach (var p in s.Drop) Move(Path.Combine(dir, p), Path.Combine(old, p));
            MarkExecutable(s.Record);
            WritePlan(s.Record, s.Plan);
            installs.Save(s.Record);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn("install.swap.failed " + s.Record.Game, e);
            // Moves are undone newest first, so each new file returns to staging before its old
            // file returns to the install folder.
            foreach (var (from, to) in Enumerable.Reverse(moved)) File.Move(to, from, true);
            return false;
        }
        finally { File.Delete(installs.SwapFile(s.Record.Game)); }
        // The old files and the staging folder are removed only after success; a failure here is
        // only logged.
        Tidy(s.Staging, old);
        return true;

        void Move(string from, string to)
        {
            if (!File.Exists(from)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Move(from, to, true);
            moved.Add((from, to));
        }
    }

    /// <summary>
    /// The open file is the lock: with FileShare.None a second open fails with IOException and
    /// returns null, and DeleteOnClose removes the file when the stream is disposed.
    /// </summary>
    FileStream? Lock(string gameId)
    {
        var file = installs.LockFile(gameId);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try { return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The length is compared first, so a file of the wrong size is never hashed.
    /// </summary>
    static bool Good(string path, ManifestFile f) => new FileInfo(path) is { Exists: true } file && file.Length == f.Size && IntegrityChecker.Sha256(path) == f.Hash;

    static void Drop(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    void Tidy(params string[] dirs)
    {
        foreach (var dir in dirs.Where(Directory.Exists))
        {
            try { Directory.Delete(dir, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log.Warn("install.tidy.failed", e); }
        }
    }

    /// <summary>The release's background section becomes the game's plan file (BackgroundRuns); a release without one
    /// removes a stale plan.</summary>
    void WritePlan(InstalledGame game, BackgroundPlan? plan)
    {
        var file = BackgroundRuns.PlanPath(paths, game.Game);
        Directory.CreateDirectory(paths.Plans);
        // Game and Build are taken from the record, replacing any values the release's plan
        // carries.
        if (plan is null) File.Delete(file);
        else File.WriteAllText(file, JsonSerializer.Serialize(plan with { Game = game.Game, Build = game.Build }, LauncherJson.Options));
    }

    static void MarkExecutable(InstalledGame game)
    {
        var exe = Path.Combine(game.InstallDir, game.Executable);
        // Execute bits are added to the file's current mode, and only off Windows.
        if (!OperatingSystem.IsWindows() && File.Exists(exe))
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>Nobody but the user (and the system) may write there: no group/other write bit on Unix; on Windows no
    /// write right for Everyone, Authenticated Users or Users.</summary>
    static bool Private(string dir) => OperatingSystem.IsWindows() ? PrivateOnWindows(dir)
        : (File.GetUnixFileMode(dir) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) == 0;

    /// <summary>
    /// Looks only at Allow rules, including inherited ones, for the listed identities; any rule
    /// among them granting WriteData or AppendData makes the folder not private.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static bool PrivateOnWindows(string dir)
    {
        string[] others = ["S-1-1-0", "S-1-5-11", "S-1-5-32-545"];
        return !new DirectoryInfo(dir).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Any(r => r.AccessControlType == AccessControlType.Allow && others.Contains(r.IdentityReference.Value)
                && (r.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData)) != 0);
    }
}
