using System.Diagnostics;
using HLauncher.Core;
using HLauncher.Core.Windows;
using Xunit;

namespace HLauncher.Tests;

public sealed class SelfUpdateTests : IDisposable
{
    readonly LauncherPaths paths = new(Path.Combine(Path.GetTempPath(), "hl-self-" + Guid.NewGuid().ToString("N")));
    readonly List<(string Exe, string[] Args)> started = [];

    public void Dispose()
    {
        if (Directory.Exists(paths.Root)) Directory.Delete(paths.Root, true);
    }

    // Starts nothing; a started trial reports with the nonce it was given, or with a wrong one.
    string? Start(bool reports) => Health.Start(paths, ["--uri", "x"], new WindowsPlatform(), (exe, args) =>
    {
        started.Add((exe, args.ToArray()));
        if (args is [.., "--health", var nonce]) Health.ReportHealthy(Path.GetDirectoryName(exe)!, reports ? nonce : "wrong");
        return (Process?)null;
    });

    [Fact]
    public void TrialThatReportsBecomesTheHealthyVersion()
    {
        new VersionRecord("1.0.0", "2.0.0", "n1").Save(paths);
        Assert.Equal("2.0.0", Start(reports: true));
        var (exe, args) = Assert.Single(started);
        Assert.Equal(Health.Exe(paths.AppDir("2.0.0")), exe);
        Assert.Equal(["--uri", "x", "--health", "n1"], args);
        Assert.Equal(new VersionRecord("2.0.0"), VersionRecord.Load(paths));
    }

    [Fact]
    public void TrialThatDoesNotReportFallsBackToTheLastHealthy()
    {
        new VersionRecord("1.0.0", "2.0.0", "n1").Save(paths);
        Assert.Equal("1.0.0", Start(reports: false));
        Assert.Equal([Health.Exe(paths.AppDir("2.0.0")), Health.Exe(paths.AppDir("1.0.0"))], started.Select(s => s.Exe));
        Assert.Equal(["--uri", "x"], started[1].Args);
        Assert.Equal(new VersionRecord("1.0.0", Failed: "2.0.0"), VersionRecord.Load(paths));
        // A trial left marked failed (its root launcher ended early) is not started again.
        new VersionRecord("1.0.0", "2.0.0", "n1", Failed: "2.0.0").Save(paths);
        started.Clear();
        Assert.Equal("1.0.0", Start(reports: true));
        Assert.Equal([Health.Exe(paths.AppDir("1.0.0"))], started.Select(s => s.Exe));
    }
}
