/*
 * Checks the launcher's self-update. SelfUpdater.PrepareAsync fetches a signed manifest for a
 * channel from a fake CatalogServer, downloads its blobs into a new app folder and records that
 * version as the trial. Health.Start then runs the trial and keeps it or drops it depending on
 * whether it reports healthy. Publish signs manifests with a per-test key that Prepare's trust
 * store vouches for, so only manifests signed by that key are accepted. Start replaces process
 * launching with a callback that records each launch and can fake the trial's health report.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

public sealed class SelfUpdateTests : TempRoot
{
    /// <summary>
    /// A new P-256 key for each test signs every manifest Publish writes.
    /// </summary>
    readonly ECDsa releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly CatalogServer server = new();
    /// <summary>
    /// Every executable and argument list Start tried to launch, in order.
    /// </summary>
    readonly List<(string Exe, string[] Args)> started = [];
    static readonly Uri Channel = SelfUpdater.ChannelRoot(new Uri(CatalogServer.Root), "stable");

    // Publishes launcher/stable/ with an executable and a file in a subfolder, signed by the release key.
    void Publish(string version)
    {
        // The dll's content carries the version, so each version publishes different bytes.
        var files = new[] { (Path.GetFileName(Health.Exe("")), "exe"), ("lib/a.dll", "dll " + version) }.Select(f =>
        {
            var bytes = CatalogServer.Utf8(f.Item2);
            // Blobs are stored under a key built from their content, the same value the manifest
            // lists as sha256.
            server.Files["launcher/blobs/" + CatalogServer.Hex(bytes)] = bytes;
            return new { path = f.Item1, size = bytes.Length, sha256 = CatalogServer.Hex(bytes) };
        });
        server.Publish("launcher/stable/manifest", new { game = "launcher", channel = "stable", version, build = 2, files }, releaseKey);
    }

    Task<string?> Prepare(string running, bool allowed = true, bool installed = true)
    {
        // Setup's root launcher, unless the launcher runs without an install.
        Directory.CreateDirectory(Dir);
        // Without the root launcher the updater must decline, as the second check of the refusal
        // test expects.
        if (installed) File.WriteAllText(Paths.RootExe, ""); else File.Delete(Paths.RootExe);
        var trust = new TrustStore();
        trust.Vouch([CatalogServer.Vouched(releaseKey)]);
        // The last argument answers whether an update may be taken; Running is the version treated
        // as current, and a published version equal to it gives null.
        return new SelfUpdater(server.Client(), Paths, trust, () => DateTimeOffset.UtcNow, new NullLauncherLog(), _ => allowed)
            { Running = running }.PrepareAsync(Channel, default);
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedVerifiedAndBecomesTheTrial()
    {
        Publish("2.0.0");
        Assert.Equal("http://releases.test/r/launcher/stable/", Channel.AbsoluteUri);
        Assert.Equal("2.0.0", await Prepare("1.0.0.0"));
        Assert.Equal("dll 2.0.0", File.ReadAllText(Path.Combine(Paths.AppDir("2.0.0"), "lib", "a.dll")));
        Assert.True(File.Exists(Health.Exe(Paths.AppDir("2.0.0"))));
        // The trial gets a nonce, which it must echo back when it reports healthy.
        Assert.Equal("2.0.0", VersionRecord.Load(Paths).Trial);
        Assert.NotNull(VersionRecord.Load(Paths).Nonce);
    }

    [Fact]
    public async Task SameRefusedTamperedOrUnreachableAnswersNull()
    {
        Publish("2.0.0");
        Assert.Null(await Prepare("2.0.0"));
        Assert.Null(await Prepare("1.0.0", installed: false));
        Assert.Null(await Prepare("1.0.0", allowed: false));
        // An unsigned manifest offering a higher version is refused.
        server.Files["launcher/stable/manifest.json"] = CatalogServer.Utf8("{\"version\":\"3.0.0\",\"files\":[]}");
        Assert.Null(await Prepare("1.0.0"));
        // Re-publishing restores a signed manifest, so the next check isolates the tampered blob.
        Publish("2.0.0");
        server.Files[server.Files.Keys.First(k => k.StartsWith("launcher/blobs/"))] = CatalogServer.Utf8("evil");
        Assert.Null(await Prepare("1.0.0"));
        server.Down = true;
        Assert.Null(await Prepare("1.0.0"));
        // None of the failures may leave an app folder or a trial behind.
        Assert.False(Directory.Exists(Paths.AppDir("2.0.0")));
        Assert.Null(VersionRecord.Load(Paths).Trial);
    }

    // Starts nothing; a started trial reports with the nonce it was given, or with a wrong one.
    string? Start(bool reports, string? here = null) => Health.Start(Paths, ["--uri", "x"], here, () => false, (exe, args) =>
    {
        started.Add((exe, args.ToArray()));
        // Only a launch ending in --health and a nonce is a trial; it reports beside its own
        // executable with either the given nonce or a wrong one.
        if (args is [.., "--health", var nonce]) Health.ReportHealthy(Path.GetDirectoryName(exe)!, reports ? nonce : "wrong");
        return (Process?)null;
    });

    [Fact]
    public void TrialThatReportsBecomesTheHealthyVersion()
    {
        new VersionRecord("1.0.0", "2.0.0", "n1").Save(Paths);
        Assert.Equal("2.0.0", Start(reports: true, here: "1.0.0"));
        var (exe, args) = Assert.Single(started);
        Assert.Equal(Health.Exe(Paths.AppDir("2.0.0")), exe);
        Assert.Equal(["--uri", "x", "--health", "n1"], args);
        // A healthy report promotes the trial and clears both the trial and the nonce.
        Assert.Equal(new VersionRecord("2.0.0"), VersionRecord.Load(Paths));
    }

    [Fact]
    public async Task TrialThatDoesNotReportFallsBackToTheLastHealthyAndIsNotOfferedAgain()
    {
        new VersionRecord("1.0.0", "2.0.0", "n1").Save(Paths);
        Assert.Equal("1.0.0", Start(reports: false));
        Assert.Equal([Health.Exe(Paths.AppDir("2.0.0")), Health.Exe(Paths.AppDir("1.0.0"))], started.Select(s => s.Exe));
        // The fallback start gets the original arguments without --health.
        Assert.Equal(["--uri", "x"], started[1].Args);
        Assert.Equal(new VersionRecord("1.0.0", Failed: "2.0.0"), VersionRecord.Load(Paths));
        Publish("2.0.0");
        // A version marked failed is not prepared again, even though it is still published.
        Assert.Null(await Prepare("1.0.0"));
        // A trial left marked failed (its root launcher ended early) is not started again; the healthy one runs here.
        new VersionRecord("1.0.0", "2.0.0", "n1", Failed: "2.0.0").Save(Paths);
        started.Clear();
        Assert.Null(Start(reports: true, here: "1.0.0"));
        Assert.Empty(started);
        Assert.Null(VersionRecord.Load(Paths).Trial);
    }
}
