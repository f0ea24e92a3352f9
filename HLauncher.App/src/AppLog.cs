/*
 * Appends one timestamped warning line per call to a log file, carrying the event text and, when
 * given, the exception's type and message, each passed through CrashReporter.Scrub.
 */
using HLauncher.Core;
using HLauncher.Core.Crash;

namespace HLauncher.App;

internal sealed class AppLog : ILauncherLog
{
    private string _path;
    private readonly object _gate;

    public AppLog(string path)
    {
        _path = path;
        _gate = new object();
    }

    public void Warn(string evt, Exception? error = null)
    {
        // The lock keeps concurrent appends from interleaving; IO and permission failures are
        // dropped so a failed write does not reach the caller.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path,
                    $"{DateTimeOffset.UtcNow:O} warn {CrashReporter.Scrub(evt)}" +
                    $"{(error is null ? "" : " " + CrashReporter.Scrub(error.GetType().Name + ": " + error.Message))}" +
                    $"{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
