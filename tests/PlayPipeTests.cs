/*
 * Checks LaunchPipe.Serve, which returns a fresh pipe name on each call and a task that completes
 * once the code has been read or the timeout passes, after which the pipe accepts no client.
 */
using System.IO.Pipes;
using HLauncher.Core;
using HLauncher.Core.Windows;
using Xunit;

namespace HLauncher.Tests;

public sealed class PlayPipeTests
{
    [Fact]
    public async Task CodeIsHandedOnceThenThePipeCloses()
    {
        var (name, served) = LaunchPipe.Serve("code-123", new NullLauncherLog(), TimeSpan.FromSeconds(10));
        Assert.NotEqual(name, LaunchPipe.Serve("x", new NullLauncherLog(), TimeSpan.FromMilliseconds(1)).PipeName);
        using (var game = new NamedPipeClientStream(".", name, PipeDirection.In, PipeOptions.CurrentUserOnly))
        {
            await game.ConnectAsync(5000);
            Assert.Equal("code-123", await new StreamReader(game).ReadToEndAsync());
        }
        await served.WaitAsync(TimeSpan.FromSeconds(5));
        using var second = new NamedPipeClientStream(".", name, PipeDirection.In, PipeOptions.CurrentUserOnly);
        // The pipe closed after its one read, so a second client cannot connect.
        Assert.Throws<TimeoutException>(() => second.Connect(300));
    }

    [Fact]
    public async Task UnopenedPipeClosesAfterItsTimeout()
        => await LaunchPipe.Serve("code", new NullLauncherLog(), TimeSpan.FromMilliseconds(50)).Served.WaitAsync(TimeSpan.FromSeconds(5));
}
