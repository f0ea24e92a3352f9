namespace HLauncher.Core.Windows;

/// <summary>Serves a one-time launch code to the game over a named pipe; the game gets "--hl-pipe &lt;name&gt;".</summary>
public static class LaunchPipe
{
    /// <summary>Throws IOException or UnauthorizedAccessException when the pipe cannot be opened.</summary>
    public static (string PipeName, Task Served) Serve(string code, ILauncherLog log, TimeSpan? timeout)
        => throw new NotImplementedException("issue G");
}
