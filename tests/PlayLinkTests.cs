/*
 * Checks that a second launch fails to claim the single instance and hands its arguments to the
 * first instance's listener.
 */
using System.Collections.Concurrent;
using HLauncher.App;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

public sealed class PlayLinkTests
{
    /// <summary>Synchronous throughout: the first instance's mutex is released on the thread that claimed it.</summary>
    [Fact]
    public void SecondLaunchHandsItsLinkToTheFirst()
    {
        var known = new HashSet<string> { "cogito" };
        using var first = SingleInstance.TryClaim([]);
        Assert.NotNull(first);
        using var got = new BlockingCollection<string[]>();
        first.Listen(got.Add);
        // Waits up to ten seconds for the next arguments handed over.
        string[] Next() => got.TryTake(out var args, 10_000) ? args : throw new TimeoutException();
        Assert.Null(SingleInstance.TryClaim(["--uri", "hlauncher://play/cogito"]));
        Assert.Equal(new LauncherCommand("cogito", LauncherVerb.Play), LauncherUri.FromArgs(Next(), known));
        Assert.Null(SingleInstance.TryClaim([]));
        // Empty arguments are still handed over, but they read as no command.
        Assert.Null(LauncherUri.FromArgs(Next(), known));
    }
}
