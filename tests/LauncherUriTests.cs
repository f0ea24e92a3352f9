/*
 * Checks that LauncherUri.FromArgs reads a command only from exactly "--uri" followed by an
 * hlauncher link whose verb is known and whose single path segment is a known game id.
 */
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

public sealed class LauncherUriTests
{
    static readonly IReadOnlySet<string> Known = new HashSet<string> { "cogito", "evolia" };

    [Theory]
    [InlineData("hlauncher://play/cogito", LauncherVerb.Play)]
    [InlineData("hlauncher://relaunch/cogito", LauncherVerb.Relaunch)]
    [InlineData("hlauncher://open/cogito/", LauncherVerb.Open)]
    public void EachVerbIsRead(string link, LauncherVerb verb)
        => Assert.Equal(new LauncherCommand("cogito", verb), LauncherUri.FromArgs(["--uri", link], Known));

    /// <summary>
    /// A trailing slash is tolerated above, but an extra segment, a missing id, an unknown verb or
    /// id, or another scheme gives null.
    /// </summary>
    [Theory]
    [InlineData("hlauncher://play/unknown")]
    [InlineData("hlauncher://jump/cogito")]
    [InlineData("hlauncher://play/cogito/more")]
    [InlineData("hlauncher://play")]
    [InlineData("https://play/cogito")]
    public void OtherLinksGiveNothing(string link) => Assert.Null(LauncherUri.FromArgs(["--uri", link], Known));

    [Fact]
    public void OtherArgumentsGiveNothing()
    {
        Assert.Null(LauncherUri.FromArgs([], Known));
        Assert.Null(LauncherUri.FromArgs(["hlauncher://play/cogito"], Known));
        Assert.Null(LauncherUri.FromArgs(["--uri", "hlauncher://play/cogito", "--x"], Known));
    }
}
