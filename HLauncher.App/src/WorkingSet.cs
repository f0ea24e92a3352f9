using System;
using System.Runtime.InteropServices;

namespace HLauncher.App;

/// <summary>Windows' memory trimming for the launcher's own process.</summary>
/// <remarks>
/// The launcher is mostly idle between clicks, but Windows keeps the memory it touched counted against the process.
/// Handing the unused memory back without changing anything else lowers that count, at the cost of bringing pages
/// back on the next use.
/// </remarks>
public static class WorkingSet
{
    /// <summary>Hands the memory the process is not using back.</summary>
    public static void Trim()
    {
        // The call is in kernel32, so on other systems nothing is done.
        if (!OperatingSystem.IsWindows())
            return;

        // The process object is disposed here, which closes the handle it opened.
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        // Minus one for both bounds asks Windows to take out as many pages as it can; the result
        // is not read, so a failure leaves things as they were.
        SetProcessWorkingSetSize(self.Handle, -1, -1);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimum, nint maximum);
}
