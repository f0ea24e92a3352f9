/*
 * Installs the launcher for the current user. It checks that this executable carries a positive
 * build number and an embedded app.zip, moves any legacy install aside, and unpacks the package
 * under the launcher root. It then registers the uninstall and protocol entries, creates shortcuts
 * and starts the launcher. The listed exception types show an error box and return 1; other
 * exceptions propagate.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using HLauncher.Core;
using HLauncher.Core.Windows;

internal class Program
{
    private static int Main(string[] args)
    {
        var platform = new WindowsPlatform();
        var paths = LauncherPaths.Default(platform);
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        string build = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "Build")?.Value ?? "0";

        try
        {
            // A missing Build metadata value falls back to "0", which fails the below-one check
            // and throws.
            if (!long.TryParse(build, System.Globalization.CultureInfo.InvariantCulture, out long buildNumber) || buildNumber < 1)
            {
                throw new InvalidOperationException("this Setup was built without a build number");
            }

            using Stream package = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("app.zip")
                ?? throw new InvalidOperationException("this Setup carries no launcher");

            LegacyInstall.MoveForSetup(platform, paths.Root, DebugLog.Instance,
                new ExplorerWindows(DebugLog.Instance));

            string launcher = SetupRunner.Install(package, paths.Root, version, buildNumber);

            var registry = new RegistryWriter(new CurrentUserRegistry());
            // The size is measured after installing, so it counts the unpacked files of this
            // version's app directory.
            registry.RegisterUninstall(paths.Root, version, DirectorySize(paths.AppDir(version)));
            registry.RegisterProtocol(launcher);
            LauncherShortcuts.ForCurrentUser().ForLauncher(launcher);

            // Only the exact two-argument form "--uri value" that passes IsForwardableUri is
            // forwarded; anything else starts the launcher with no arguments.
            string[] passed = args is ["--uri", string uri] && SetupRunner.IsForwardableUri(uri)
                ? ["--uri", uri]
                : [];
            platform.StartProcess(launcher, passed);
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                    or InvalidDataException or ArgumentException or COMException or System.Security.SecurityException)
        {
            // 0x10 is MB_ICONERROR.
            MessageBoxW(IntPtr.Zero, SetupText.For(paths, platform).InstallFailed + ": " + e.Message,
                "VelveVik Launcher Setup", 0x10);
            return 1;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);

    /// <summary>
    /// Returns 0 when the directory is absent, otherwise the total byte length of the files
    /// PathGuard.NoReparse lets enumeration reach.
    /// </summary>
    internal static long DirectorySize(string dir) => Directory.Exists(dir)
        ? Directory.EnumerateFiles(dir, "*", PathGuard.NoReparse).Sum(f => new FileInfo(f).Length)
        : 0;
}
