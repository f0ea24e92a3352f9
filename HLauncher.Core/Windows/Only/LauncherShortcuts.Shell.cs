using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace HLauncher.Core.Windows;

public sealed partial class LauncherShortcuts
{
    const string Extension = ".lnk";

    /// <summary>
    /// The current user's desktop and Start menu Programs folder.
    /// </summary>
    public static LauncherShortcuts ForCurrentUser() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs));

    // A shell link made by the Windows shell and saved through its IPersistFile.
    private static partial void Write(string file, string target, string arguments, string icon)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var link = (IShellLinkW)new ShellLink();
        // The COM object is released even when a call or Save fails.
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            // The target starts in its own folder.
            link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            link.SetIconLocation(icon, 0);
            ((IPersistFile)link).Save(file, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    /// <summary>
    /// The GUIDs must stay the shell's own; with any other value creating the object fails.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink;

    // The slots before SetPath only keep the vtable's order; they are never called.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        /// <summary>
        /// These empty signatures are never called. Removing or reordering one shifts the later
        /// slots, so calls land on the wrong methods.
        /// </summary>
        void GetPath();
        void GetIDList();
        void SetIDList();
        void GetDescription();
        void SetDescription();
        void GetWorkingDirectory();
        /// <summary>
        /// The W interface takes UTF-16 strings, hence LPWStr on every string argument.
        /// </summary>
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments();
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey();
        void SetHotkey();
        void GetShowCmd();
        void SetShowCmd();
        void GetIconLocation();
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath();
        void Resolve();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
