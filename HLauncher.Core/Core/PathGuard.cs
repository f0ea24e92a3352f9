namespace HLauncher.Core;

public static class PathGuard
{
    /// <summary>Recursive enumeration that never follows a junction or symbolic link.</summary>
    public static EnumerationOptions NoReparse => new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
}
