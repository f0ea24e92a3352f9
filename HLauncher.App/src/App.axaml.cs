using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using HLauncher.Core.Crash;
using HLauncher.Core.Windows;

namespace HLauncher.App;

public partial class App : Application
{
    // Set by Program.Main before Avalonia starts.
    internal static Composition _composition = null!;
    internal static string[] _args = [];
    internal static SingleInstance? _instance;
    internal static string? _healthNonce;

    public override void Initialize()
        => Populate(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime is set up; any other lifetime leaves the app
        // unconfigured.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        Start(desktop);
    }

    /// <summary>Builds the view models, the main window and the tray for the desktop lifetime.</summary>
    internal void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var c = _composition;
        var paths = LauncherPaths.ForCurrentUser();
        var registry = new RegistryWriter();
        ILauncherLog log = c.Log;

        // Completing the install and reporting the UI language both run off the UI thread.
        _ = Task.Run(() => FinishInstall(paths, registry, log));
        _ = Task.Run(() => ReportLanguageAsync(c, log));

        var loc = Loc.Load(c.Settings.Load().Language);
        MainWindow? shown = null;
        Tray? tray = null;
        SignInViewModel? signIn = null;
        // The callbacks read shown, tray, signIn and loc when invoked, so they see the objects
        // assigned later and the latest locale.
        var vm = new MainViewModel(c, () => loc,
            confirm: text => shown is null
                ? Task.FromResult(false)
                : ConfirmDialog.AskAsync(shown, text, loc["btn.yes"], loc["btn.no"]),
            pickFolder: () => shown?.PickFolderAsync() ?? Task.FromResult<string?>(null));
        var account = new AccountViewModel(c, () => loc);
        var friends = new FriendsViewModel(c, () => loc, vm.GameName);
        signIn = new SignInViewModel(c, () => loc, signedIn: vm.LoadAsync);
        var settings = new SettingsViewModel(c, () => loc,
            languageChanged: () =>
            {
                // The locale is reloaded first so every refresh below reads the new language.
                loc = Loc.Load(c.Settings.Load().Language);
                vm.LanguageChanged();
                tray?.Refresh();
                signIn?.LanguageChanged();
                account.LanguageChanged();
                friends.LanguageChanged();
                vm.LoadAsync();

                // Tell the server which language this install now displays; best effort.
                ReportLanguageAsync(c, log);
            });

        // Crash reports go out only for people who have opted in.
        var crash = new CrashReporter(() => c.Auth.Central,
            async () => (await c.Auth.CurrentAsync(default).ConfigureAwait(false))?.AccessToken,
            () => c.Settings.Load().SendCrashReports);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is not Exception ex) return;
            // Off the UI thread so a slow backend cannot become a second hang on top of the crash.
            var sent = Task.Run(() => crash.SendAsync(ex, Composition.Version));
            // Every thread, the UI thread too (where most crashes land), waits up to 10 seconds for
            // the report before the process goes down; the report runs on the pool, so the wait is
            // bounded even if it needs something the UI thread holds.
            sent.Wait(TimeSpan.FromSeconds(10));
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            _ = Task.Run(() => crash.SendAsync(e.Exception, Composition.Version));

        var platform = new WindowsPlatform();
        var watching = new CancellationTokenSource();
        shown = new MainWindow(vm, settings, signIn, restart: () =>
        {
            // Relaunch from the installed root, then leave.
            platform.StartProcess(File.Exists(paths.RootExe) ? paths.RootExe : Path.Combine(paths.Root, "HLauncher.exe"),
                Array.Empty<string>(), null);
            desktop.Shutdown(0);
        }, account, friends);
        shown.FitToScreen();
        tray = new Tray(this, desktop, shown, c, () => loc, vm);
        c.Settings.Changed += (_, _) => tray.Refresh();

        desktop.Exit += (_, _) =>
        {
            // The watchers share this token, so cancelling it stops integrity, running-game,
            // background and update watching together.
            watching.Cancel();
            friends.StopStream();
            // Brief hold at exit so the user's status does not keep reading online.
            try { Task.Run(friends.SignOffAsync).Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException e) { log.Warn("friends.signOff.failed", e); }
        };

        Task<string?> CheckLauncherUpdateAsync()
        {
            // A catalog already flagged untrusted must stay blocked: no
            // prepared channel from an unverified artifact.
            if (c.Catalog.TrustProblem is not null)
                return Task.FromResult<string?>(null);
            return Task.Run(() => c.SelfUpdater().PrepareAsync(SelfUpdater.ChannelRoot(c.ReleaseRoot, "stable"), CancellationToken.None));
        }

        shown.Opened += async (_, _) =>
        {
            Health.ReportHealthy(AppContext.BaseDirectory, _healthNonce);
            // Arguments from later launches of the launcher arrive here and are marshalled onto
            // the UI thread before touching the tray or view model.
            _instance?.Listen(args => Dispatcher.UIThread.Post(async () =>
            {
                tray.Show();
                // A second launch's link command waits until the first library load has finished,
                // so catalog ids are known when the arguments are parsed.
                await vm.Loaded;
                var duplicate = LauncherUri.FromArgs(args, vm.CatalogIds);
                if (duplicate is not null) await vm.RunCommandAsync(duplicate with { FromProtocol = true });
            }));
            // A session the user did not ask to remember is forgotten at start.
            if (!c.Settings.Load().RememberSession && c.Auth.HasStoredSession)
                await Task.Run(() => c.Auth.SignOutAsync(CancellationToken.None));
            vm.BeginUpdateCheck();
            try
            {
                // Pending revokes are retried before the library loads so any that finish are
                // settled before the session is used.
                await Task.Run(() => c.Auth.RetryPendingRevokesAsync(CancellationToken.None));
                await vm.LoadAsync();
                // A URL that launched the app is acted on once the library exists.
                var command = LauncherUri.FromArgs(_args, vm.CatalogIds);
                if (command is not null) await vm.RunCommandAsync(command);

                vm.WatchIntegrityAsync(watching.Token);
                vm.WatchRunningAsync(watching.Token);
                vm.WatchBackgroundAsync(watching.Token);
                // Null means no prepared update, including when the catalog has a trust problem;
                // any other value is offered as the restart target.
                var ready = await CheckLauncherUpdateAsync();
                if (ready is not null) vm.RestartReady = ready;
            }
            finally { vm.EndUpdateCheckAsync(); }
            vm.WatchUpdatesAsync(CheckLauncherUpdateAsync, watching.Token);
        };

        // The app ends only through an explicit Shutdown, as in the tray restart, not when the
        // main window closes.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.MainWindow = shown;
    }

  /// <summary>Tells the central service (POST language) the language shown, with the account when signed in; best effort.</summary>
  static async Task ReportLanguageAsync(Composition c, ILauncherLog log)
  {
    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(c.Auth.Central, "language"))
        { Content = System.Net.Http.Json.JsonContent.Create(new { language = c.Settings.Load().Language }) };
      if (c.Auth.HasStoredSession && await c.Auth.CurrentAsync() is { } tokens)
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
      (await c.Http.SendAsync(request)).Dispose();
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { log.Warn("language.report.failed", e); }
  }

  public static void FinishInstall(LauncherPaths paths, RegistryWriter registry, ILauncherLog log)
  {
    // Registration is skipped until the installed root executable exists.
    if(!File.Exists(paths.RootExe))return;
    // The running version's folder, counted as Setup counts it, so a start does not reset the entry's size to 0.
    long Size()=>Directory.EnumerateFiles(AppContext.BaseDirectory,"*",PathGuard.NoReparse).Sum(f=>new FileInfo(f).Length);
    // Each step is isolated, so a failure in one is logged and the remaining steps still run;
    // other exception types still propagate.
    void Finish(string what,Action act){try{act();}
      catch(Exception e)when(e is IOException or UnauthorizedAccessException
        or ArgumentException or System.Security.SecurityException or
           System.Runtime.InteropServices.COMException)
      {log.Warn("finish."+what+".failed", e);}}
    Finish("registry",()=>registry.RegisterUninstall(paths.Root,Composition.Version,Size()));
    // The scheme and Start-menu entries point at the launcher's executable.
    Finish("protocol",()=>registry.RegisterProtocol(paths.RootExe));
    Finish("shortcuts",()=>LauncherShortcuts.ForCurrentUser().ForLauncher(paths.RootExe));
  }
}
