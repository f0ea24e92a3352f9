/*
 * Drives the update planner and installer against an in-memory server whose release manifests are
 * signed by a key the TrustStore has vouched for. Publish stores each file as a blob and signs a
 * manifest listing it. Plan turns that into an UpdatePlan, and Apply feeds the plan's release to
 * an Installer, which downloads into a ".staging" folder beside the game, swaps it in and records
 * the result in InstallStore. Tests replace the Platform's Running function to make the game look
 * running at chosen moments, and cover resume, hash failures, refusals, concurrency, pending and
 * failed swaps, adoption, uninstall and integrity checks.
 */
using System.Security.Cryptography;
using HLauncher.Core;
using HLauncher.Manifest;
using HLauncher.Patch;
using Xunit;

namespace HLauncher.Tests;

public sealed class InstallTests : TempRoot
{
    readonly ECDsa releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly CatalogServer server = new();
    readonly TrustStore trust = new();
    readonly Platform platform = new();
    /// <summary>
    /// The release root is the server's root, and "saves" is the player data folder that uninstall
    /// keeps.
    /// </summary>
    readonly CatalogGame game = new() { Id = "cogito", Root = new Uri(CatalogServer.Root), PlayerDataDir = "saves" };
    readonly List<InstallProgress> seen = [];
    string Library => Paths.Games;
    string GameDir => Path.Combine(Library, "cogito");
    /// <summary>
    /// Built anew on each use, so it reads whatever the installer last wrote under Paths.
    /// </summary>
    InstallStore Store => new(Paths, platform);

    /// <summary>
    /// Only releaseKey is vouched, so a manifest signed by any other key is refused.
    /// </summary>
    public InstallTests() => trust.Vouch([CatalogServer.Vouched(releaseKey)]);

    sealed class Platform : IPlatform
    {
        public Func<string, bool> Running = _ => false;
        public void OpenUri(string uri) { }
        public bool UserBusy() => false;
        public bool IsProcessRunningFrom(string directory) => Running(directory);
        public void StartProcess(string path, IReadOnlyList<string> args, string? workingDirectory = null) { }
    }

    /// <summary>
    /// The lock keeps the shared list intact if reports arrive from more than one thread, since
    /// installs here run two streams.
    /// </summary>
    sealed class Sink(List<InstallProgress> seen) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) { lock (seen) seen.Add(value); }
    }

    void Publish(long build, params (string Path, string Text)[] files)
    {
        // Each blob is stored under the same Hex value the manifest lists as its sha256, which is
        // how the installer finds it.
        foreach (var f in files) server.Files[$"games/cogito/blobs/{CatalogServer.Hex(CatalogServer.Utf8(f.Text))}"] = CatalogServer.Utf8(f.Text);
        server.Publish("games/cogito/stable/manifest", new
        {
            game = "cogito", channel = "stable", version = "1." + build, build, executable = "run.sh",
            files = files.Select(f => new { path = f.Path, size = f.Text.Length, sha256 = CatalogServer.Hex(CatalogServer.Utf8(f.Text)) }),
        }, releaseKey);
    }

    Task<UpdatePlan> Plan(InstalledGame? installed = null, IReleaseSource? source = null, string channel = "stable")
        => new UpdatePlanner(server.Client(), trust, () => DateTimeOffset.UtcNow).PlanAsync(game, channel, installed, source ?? new PublicReleaseSource(_ => true), default);

    /// <summary>
    /// Zero retries make a single failed request end the apply; the block size and optional
    /// byte-rate cap let tests split and slow the download.
    /// </summary>
    Installer Installer(int block = 1 << 20, long? cap = null) => new(server.Client(), Paths, Store, platform,
        new PatchOptions(streams: 2, blockSize: block, maxBytesPerSecond: cap, retries: 0), new NullLauncherLog());

    /// <summary>
    /// With no release given, plans a fresh install and takes its release.
    /// </summary>
    async Task<InstallOutcome> Apply(Installer? installer = null, ReleaseInfo? release = null, string? library = null)
        => await (installer ?? Installer()).ApplyAsync(game, release ?? (await Plan()).Release!, library ?? Library, new Sink(seen), default);

    string Text(string path) => File.ReadAllText(Path.Combine(GameDir, path));

    [Fact]
    public async Task ThePlanSaysWhatToDo()
    {
        Publish(2, ("run.sh", "#!/bin/sh"));
        Assert.Equal(UpdateAction.Install, (await Plan()).Action);
        // Against the published build 2, an installed build 1 gives Update and an installed build
        // 2 gives UpToDate, and even then the plan still carries the release.
        Assert.Equal(UpdateAction.Update, (await Plan(new InstalledGame { Build = 1 })).Action);
        var upToDate = await Plan(new InstalledGame { Build = 2 });
        Assert.Equal((UpdateAction.UpToDate, 2L), (upToDate.Action, upToDate.Release!.Manifest.Build));
        Assert.Equal(UpdateAction.NotPublished, (await Plan(channel: "beta")).Action);
        Assert.Equal(UpdateAction.Refused, (await Plan(source: new PublicReleaseSource(_ => false))).Action);
        // This source answers with a root outside CatalogServer.Root, which its own predicate
        // rejects.
        Assert.Equal(UpdateAction.Refused, (await Plan(source: new EntitledReleaseSource((_, _, _) => Task.FromResult(new Uri("https://elsewhere.test/")), r => r.StartsWith(CatalogServer.Root)))).Action);
        // An exception from the source is not turned into an action; it reaches the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Plan(source: new EntitledReleaseSource((_, _, _) => throw new InvalidOperationException(), _ => true)));
        // The signature is replaced by one from a fresh key that was never vouched.
        server.Files["games/cogito/stable/manifest.sig"] = CatalogServer.Sign(server.Files["games/cogito/stable/manifest.json"], ECDsa.Create(ECCurve.NamedCurves.nistP256));
        Assert.Equal(UpdateAction.Refused, (await Plan()).Action);
        server.Down = true;
        Assert.Equal(UpdateAction.Unreachable, (await Plan()).Action);
    }

    [Fact]
    public async Task InstallThenUpdateSwapsTheFilesAndDropsOldOnes()
    {
        Publish(1, ("run.sh", "#!/bin/sh\necho 1"), ("data/a.txt", "alpha"), ("old.txt", "old"));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(InstallOutcome.Done, await Apply(Installer(block: 4, cap: 100)));
        // The three files are 16, 5 and 3 bytes, 24 in all, so at 100 bytes a second the download
        // needs about 0.24 s; checking for 200 ms leaves slack.
        Assert.True(clock.ElapsedMilliseconds >= 200, "24 bytes at 100 B/s take 0.24 s");
        Assert.Equal("alpha", Text("data/a.txt"));
        Assert.Equal(InstallPhase.Applying, seen[^1].Phase);
        Assert.Contains(seen, p => p.Phase == InstallPhase.Downloading && p.BytesDone < p.BytesTotal);
        if (!OperatingSystem.IsWindows()) Assert.True(File.GetUnixFileMode(Path.Combine(GameDir, "run.sh")).HasFlag(UnixFileMode.UserExecute));
        Publish(2, ("run.sh", "#!/bin/sh\necho 1"), ("data/a.txt", "alpha2"));
        var plan = await Plan(Store.Get("cogito"));
        Assert.Equal(UpdateAction.Update, plan.Action);
        Assert.Equal(InstallOutcome.Done, await Apply(release: plan.Release));
        // old.txt is absent from build 2's manifest, so the swap removes it, and the store now
        // records build 2.
        Assert.Equal(("alpha2", false, 2L), (Text("data/a.txt"), File.Exists(Path.Combine(GameDir, "old.txt")), Store.Get("cogito")!.Build));
        Assert.False(Directory.Exists(GameDir + ".staging"));
        // A release whose build is below the installed build 2 is not applied.
        Assert.Equal(InstallOutcome.OlderBuild, await Apply(release: new ReleaseInfo { Manifest = new ReleaseManifest { Game = "cogito", Build = 1 } }));
    }

    [Fact]
    public async Task TheReleasesBackgroundSectionBecomesThePlanFile()
    {
        var (plan, x) = (BackgroundRuns.PlanPath(Paths, "cogito"), CatalogServer.Utf8("x"));
        server.Files[$"games/cogito/blobs/{CatalogServer.Hex(x)}"] = x;
        server.Publish("games/cogito/stable/manifest", new
        {
            game = "cogito", channel = "stable", version = "1.1", build = 1, executable = "run.sh",
            files = new[] { new { path = "run.sh", size = 1, sha256 = CatalogServer.Hex(x) } },
            background = new { command = "run.sh", args = new[] { "--background" } },
        }, releaseKey);
        Assert.Equal(InstallOutcome.Done, await Apply());
        Assert.Equal(["--background"], BackgroundRuns.Read(plan, Store.Get("cogito")!)!.Args);
        Publish(2, ("run.sh", "y"));
        Assert.Equal(InstallOutcome.Done, await Apply(release: (await Plan(Store.Get("cogito"))).Release));
        // Build 2 has no background section, so installing it removes the plan file the first
        // build wrote.
        Assert.False(File.Exists(plan));
    }

    [Fact]
    public async Task ASecondApplyResumesWhereTheFirstStopped()
    {
        Publish(1, ("run.sh", "0123456789abcdef"));
        List<long> from = [];
        // Records where each ranged request starts; requests without a Range header pass through
        // untouched.
        server.Before = r =>
        {
            if (r.Headers.Range is null) return Task.CompletedTask;
            var at = r.Headers.Range!.Ranges.First().From!.Value;
            from.Add(at);
            // With 4-byte blocks of the 16-byte file, ranges start at 0, 4, 8 and 12; the first
            // request at 8 fails, and with no retries the first apply ends with two blocks kept.
            return at >= 8 && from.Count < 4 ? throw new HttpRequestException("cut") : Task.CompletedTask;
        };
        Assert.Equal(InstallOutcome.DownloadFailed, await Apply(Installer(block: 4)));
        Assert.Equal(8, new FileInfo(Path.Combine(GameDir + ".staging", "run.sh.part")).Length);
        Assert.Equal(InstallOutcome.Done, await Apply(Installer(block: 4)));
        // The second apply starts again at 8, where from already holds four entries, so nothing
        // throws, and then fetches 12; 0 and 4 are never fetched again.
        Assert.Equal([0, 4, 8, 8, 12], from);
        Assert.Equal("0123456789abcdef", Text("run.sh"));
    }

    [Fact]
    public async Task AFileThatFailsItsHashIsDroppedAndNothingIsInstalled()
    {
        Publish(1, ("run.sh", "good"));
        // The blob under good's hash now holds other bytes, so its download cannot match the
        // manifest's hash.
        server.Files["games/cogito/blobs/" + CatalogServer.Hex(CatalogServer.Utf8("good"))] = CatalogServer.Utf8("evil");
        Assert.Equal(InstallOutcome.DownloadPartial, await Apply());
        Assert.Empty(Directory.GetFiles(GameDir + ".staging", "*", SearchOption.AllDirectories));
        Assert.Null(Store.Get("cogito"));
    }

    [Fact]
    public async Task RefusalsComeBeforeAnyDownload()
    {
        Publish(1, ("run.sh", "x"));
        // A relative library path throws instead of returning an outcome.
        await Assert.ThrowsAsync<ArgumentException>(() => Apply(library: "relative"));
        platform.Running = _ => true;
        Assert.Equal(InstallOutcome.GameRunning, await Apply());
        platform.Running = _ => false;
        var huge = new ReleaseInfo { Manifest = new ReleaseManifest { Game = "cogito", Files = [new ManifestFile { Path = "big", Size = 1L << 55, Hash = "00" }] } };
        Assert.Equal(InstallOutcome.NotEnoughDisk, await Apply(release: huge));
        if (OperatingSystem.IsWindows()) return;
        // Mode 777 lets every user write to the library, which the installer refuses as not
        // private.
        File.SetUnixFileMode(Library, (UnixFileMode)0b111_111_111);
        Assert.Equal(InstallOutcome.FolderNotPrivate, await Apply());
    }

    [Fact]
    public async Task OneTaskPerGameAtATime()
    {
        Publish(1, ("run.sh", "x"));
        var entered = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // Holds the first apply on its blob request until release is set, so it is mid-download
        // when the second apply starts.
        server.Before = async r => { if (r.RequestUri!.AbsolutePath.Contains("/blobs/")) { entered.TrySetResult(); await release.Task; } };
        var first = Apply();
        await entered.Task;
        // Cleared so the second apply's requests are not held; that apply is turned away as Busy.
        server.Before = null;
        Assert.Equal(InstallOutcome.Busy, await Apply());
        Directory.CreateDirectory(Path.Combine(Library, "copy"));
        Assert.Equal("busy", Assert.Throws<AdoptionRefusedException>(() => Installer().Adopt(game, new ReleaseInfo { Manifest = new ReleaseManifest { Game = "cogito" } }, Path.Combine(Library, "copy"), default)).Reason);
        release.SetResult();
        Assert.Equal(InstallOutcome.Done, await first);
    }

    [Fact]
    public async Task ASwapWhileTheGameRunsIsFinishedAtTheNextLoad()
    {
        Publish(1, ("run.sh", "x"));
        var asked = 0;
        // Only the second query answers true, so the install passes its first check, finds the
        // game running at the swap and leaves the swap pending with nothing recorded.
        platform.Running = _ => ++asked == 2;
        Assert.Equal(InstallOutcome.SwapPending, await Apply());
        Assert.True(Store.SwapPending("cogito"));
        Assert.Null(Store.Get("cogito"));
        Installer().ResumePendingSwaps();
        Assert.False(Store.SwapPending("cogito"));
        Assert.Equal("x", Text("run.sh"));
        Assert.Equal(1, Store.Get("cogito")!.Build);
    }

    [Fact]
    public async Task AFailedSwapIsRolledBack()
    {
        Publish(1, ("run.sh", "one"));
        await Apply();
        Publish(2, ("run.sh", "two"), ("z.txt", "z"));
        // A directory sitting where build 2 wants to place the file z.txt makes the swap fail.
        Directory.CreateDirectory(Path.Combine(GameDir, "z.txt", "in-the-way"));
        Assert.Equal(InstallOutcome.RolledBack, await Apply(release: (await Plan(Store.Get("cogito"))).Release));
        Assert.Equal(("one", 1L, false), (Text("run.sh"), Store.Get("cogito")!.Build, Store.SwapPending("cogito")));
    }

    [Fact]
    public async Task AdoptTakesACopyAndRefusesWhatItCannotTake()
    {
        Publish(1, ("run.sh", "x"), ("a.txt", "a"));
        var release = (await Plan()).Release!;
        var copy = Path.Combine(Library, "copy");
        // Returns the reason carried by the refusal that Adopt throws.
        string Refused(string folder) => Assert.Throws<AdoptionRefusedException>(() => Installer().Adopt(game, release, folder, default)).Reason;
        Assert.Equal("missing", Refused(copy));
        Directory.CreateDirectory(copy);
        File.WriteAllText(Path.Combine(copy, "run.sh"), "y");
        // A run.sh whose content differs from the release marks the folder as foreign.
        Assert.Equal("foreign", Refused(copy));
        Assert.Equal("refused", Refused(OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : "/usr/games"));
        platform.Running = _ => true;
        Assert.Equal("running", Refused(copy));
        platform.Running = _ => false;
        if (!OperatingSystem.IsWindows())
        {
            // Mode 777 fails the privacy check; setting 755 afterwards lets the adopt below go
            // through.
            File.SetUnixFileMode(copy, (UnixFileMode)0b111_111_111);
            Assert.Equal("notPrivate", Refused(copy));
            File.SetUnixFileMode(copy, (UnixFileMode)0b111_101_101);
        }
        File.WriteAllText(Path.Combine(copy, "run.sh"), "x");
        var report = Installer().Adopt(game, release, copy, default);
        // The copy lacks a.txt, so the report is not clean and lists that file as missing, while
        // the store records the copy's folder as the install.
        Assert.Equal((false, "a.txt"), (report.Clean, report.Missing.Single()));
        Assert.Equal(copy, Store.Get("cogito")!.InstallDir);
        // Once the folder is recorded as the install, adopting it again is refused.
        Assert.Equal("refused", Refused(copy));
    }

    [Fact]
    public async Task UninstallKeepsPlayerDataUnlessAsked()
    {
        Publish(1, ("run.sh", "x"), ("data/a.txt", "a"));
        await Apply();
        Directory.CreateDirectory(Path.Combine(GameDir, "saves"));
        File.WriteAllText(Path.Combine(GameDir, "saves", "s.dat"), "save");
        platform.Running = _ => true;
        Assert.Equal(UninstallOutcome.GameRunning, Installer().Uninstall(game, false, new Progress<double>()).Outcome);
        platform.Running = _ => false;
        List<double> steps = [];
        // SyncProgress reports on the calling thread, so steps is complete when Uninstall returns;
        // Progress<double> posts its reports later.
        var result = Installer().Uninstall(game, false, new SyncProgress(steps.Add));
        Assert.Equal((UninstallOutcome.Done, 0, 1.0), (result.Outcome, result.LeftBehind.Count, steps[^1]));
        Assert.Equal(["saves"], Directory.GetFileSystemEntries(GameDir).Select(Path.GetFileName));
        Assert.Null(Store.Get("cogito"));
        // With no install recorded, an uninstall that would also remove player data is refused.
        Assert.Equal(UninstallOutcome.Refused, Installer().Uninstall(game, true, new Progress<double>()).Outcome);
        await Apply();
        Assert.Equal(UninstallOutcome.Done, Installer().Uninstall(game, true, new Progress<double>()).Outcome);
        Assert.False(Directory.Exists(GameDir));
    }

    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public async Task IntegrityChecksFindMissingAndDamagedFiles()
    {
        Publish(1, ("run.sh", "x"), ("a.txt", "aaaa"), ("b.txt", "bbbb"));
        await Apply();
        var installed = Store.Get("cogito")!;
        var now = DateTimeOffset.UtcNow;
        Assert.True(IntegrityChecker.Full(installed, default, null).Clean);
        // A fresh install's full check is not due yet, but it is after 1.1 days.
        Assert.False(IntegrityChecker.FullCheckDue(installed, now));
        Assert.True(IntegrityChecker.FullCheckDue(installed, now.AddDays(1.1)));
        // "aaab" has the same 4-byte length as "aaaa", so only a hash can tell that it changed.
        File.WriteAllText(Path.Combine(GameDir, "a.txt"), "aaab");
        File.Delete(Path.Combine(GameDir, "b.txt"));
        // Fast finds the missing b.txt but not the altered a.txt; Full finds both.
        Assert.Equal((0, "b.txt"), (IntegrityChecker.Fast(installed).Damaged.Count, IntegrityChecker.Fast(installed).Missing.Single()));
        var full = IntegrityChecker.Full(installed, default, null);
        Assert.Equal(("a.txt", "b.txt"), (full.Damaged.Single(), full.Missing.Single()));
        Assert.Throws<OperationCanceledException>(() => IntegrityChecker.Full(installed, new CancellationToken(true), null));
        // Recording a full check at day 5 means none is due at day 5.5.
        Installer().RecordFullCheck(installed, now.AddDays(5));
        Assert.False(IntegrityChecker.FullCheckDue(Store.Get("cogito")!, now.AddDays(5.5)));
        // Planning against the installed build 1 yields the same release, and applying it again
        // restores both files.
        Assert.Equal(InstallOutcome.Done, await Apply(release: (await Plan(Store.Get("cogito"))).Release));
        Assert.True(IntegrityChecker.Full(Store.Get("cogito")!, default, null).Clean);
    }
}
