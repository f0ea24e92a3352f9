namespace HLauncher.Core;

public enum InstallPhase { Checking, Downloading, Applying }

/// <summary>BytesTotal 0 means unknown.</summary>
public sealed record InstallProgress(InstallPhase Phase, long BytesDone, long BytesTotal);

public enum InstallOutcome
{
    Done, GameRunning, NotEnoughDisk, NeedsRepair, DownloadFailed, DownloadPartial, SwapPending, RolledBack,
    OlderBuild, Busy, FolderNotPrivate, Refused,
}

public enum UninstallOutcome { Done, GameRunning, Busy, Exclusive, Refused }

public sealed record UninstallResult(UninstallOutcome Outcome, IReadOnlyList<string> LeftBehind);

/// <summary>
/// A folder that cannot be adopted. Reason is one of "missing", "foreign", "running", "busy", "notPrivate",
/// "refused"; the Loc key is "adopt.refused." + Reason.
/// </summary>
public sealed class AdoptionRefusedException(string reason) : Exception("adoption refused: " + reason)
{
    public string Reason { get; } = reason;
}
