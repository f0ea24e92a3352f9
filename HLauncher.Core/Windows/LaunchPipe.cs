using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace HLauncher.Core.Windows;

/// <summary>Serves a one-time launch code to the game over a named pipe; the game gets "--hl-pipe &lt;name&gt;".</summary>
public static class LaunchPipe
{
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One connection gets the code (UTF-8, then end of stream) and the pipe closes; so does a pipe nobody opens
    /// within <paramref name="timeout"/> (two minutes by default). The name is random, the pipe is the current user's only.
    /// Throws IOException or UnauthorizedAccessException when the pipe cannot be opened.
    /// </summary>
    public static (string PipeName, Task Served) Serve(string code, ILauncherLog log, TimeSpan? timeout)
    {
        var name = "hl-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var server = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        return (name, Hand(server, code, log, timeout ?? DefaultTimeout));
    }

    static async Task Hand(NamedPipeServerStream server, string code, ILauncherLog log, TimeSpan timeout)
    {
        await using (server)
        {
            using var limit = new CancellationTokenSource(timeout);
            try
            {
                await server.WaitForConnectionAsync(limit.Token);
                await server.WriteAsync(Encoding.UTF8.GetBytes(code), limit.Token);
                await server.FlushAsync(limit.Token);
                if (OperatingSystem.IsWindows()) server.WaitForPipeDrain();
            }
            catch (Exception e) when (e is OperationCanceledException or IOException)
            { log.Warn("launchPipe.serve.failed", e); }
        }
    }
}
