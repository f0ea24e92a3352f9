namespace HLauncher.Core;

/// <summary>A sink for warning events; <paramref name="evt"/> is a dotted id such as "card.plan.failed cogito".</summary>
public interface ILauncherLog
{
    void Warn(string evt, Exception? error = null);
}

public sealed class NullLauncherLog : ILauncherLog
{
    public void Warn(string evt, Exception? error = null) { }
}

/// <summary>The Setup program's log: one line per event on stderr.</summary>
public sealed class DebugLog : ILauncherLog
{
    public static DebugLog Instance { get; } = new();

    public void Warn(string evt, Exception? error = null)
        => Console.Error.WriteLine(error is null ? evt : $"{evt} {error.GetType().Name}: {error.Message}");
}
