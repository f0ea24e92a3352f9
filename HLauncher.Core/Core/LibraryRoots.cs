/*
 * Checks whether a folder may hold the game library and returns either a reason text or null.
 * Problem normalizes the path once and then refuses it in order: a path that is not fully
 * qualified, a file-system root, the launcher's own root (its Games folder is allowed), and the
 * operating system's folders. Inside does the folder tests, with case rules that depend on the OS.
 */
namespace HLauncher.Core;

/// <summary>Which folders may hold the game library.</summary>
public static class LibraryRoots
{
    static readonly string[] UnixSystem = ["/bin", "/boot", "/dev", "/etc", "/lib", "/lib64", "/proc", "/sbin", "/sys", "/usr", "/System", "/Library"];

    /// <summary>Why <paramref name="folder"/> cannot hold the library, or null when it can.</summary>
    public static string? Problem(string folder, IPlatform platform, LauncherPaths paths)
    {
        if (!Path.IsPathFullyQualified(folder)) return "The folder must be a full path.";
        // Resolving "." and ".." and trimming the closing separator lets "D:\Lib\" and "D:\Lib"
        // compare as equal.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (Same(full, Path.GetPathRoot(full))) return "A drive or file-system root cannot hold the library.";
        // The launcher's own folders are refused, except its Games folder and what lies under it.
        if (Inside(full, paths.Root) && !Inside(full, paths.Games)) return "The launcher's own folder cannot hold the library.";
        string[] system = OperatingSystem.IsWindows()
            ? [Environment.GetFolderPath(Environment.SpecialFolder.Windows),
               Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
               Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)]
            : UnixSystem;
        // GetFolderPath returns an empty string for a folder the system lacks. Such entries are
        // skipped so they never reach Inside.
        return system.Any(s => s.Length > 0 && Inside(full, s)) ? "A system folder cannot hold the library." : null;
    }

    static StringComparison Comparison => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    static bool Same(string a, string? b) => b is not null && string.Equals(a, b, Comparison);

    static bool Inside(string path, string parent)
    {
        parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        // The added separator stops "/usrlocal" from counting as inside "/usr", while "/usr/local"
        // still does.
        return Same(path, parent) || path.StartsWith(parent + Path.DirectorySeparatorChar, Comparison);
    }
}
