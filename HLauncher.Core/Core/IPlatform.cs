namespace HLauncher.Core;

/// <summary>What the launcher asks of the operating system.</summary>
public interface IPlatform
{
    /// <summary>Opens a link with the system's handler (browser, mail, steam://).</summary>
    void OpenUri(string uri);

    /// <summary>True while the user is active at the machine, so no background run may start.</summary>
    bool UserBusy();

    /// <summary>True when some process runs an executable under <paramref name="directory"/>.</summary>
    bool IsProcessRunningFrom(string directory);

    void StartProcess(string path, IReadOnlyList<string> args, string? workingDirectory = null);
}
