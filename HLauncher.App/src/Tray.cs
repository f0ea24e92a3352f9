using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using HLauncher.Core;

namespace HLauncher.App;

/// <summary>The tray icon and the hide-on-close contract. A close that should
/// minimize is cancelled; an explicit quit finishes all background work
/// before the process is allowed to exit.</summary>
internal sealed class Tray
{
    // The app icon, read as an embedded Avalonia resource.
    public const string IconUri = "avares://LormeRex.App/Assets/hlauncher.ico";

    /// <summary>How long the one-time tray notice stays up before it closes itself.</summary>
    private static readonly TimeSpan NoticeFor = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The lifetime that QuitAsync shuts down once background work has finished.
    /// </summary>
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly Window _window;
    private readonly Composition _c;
    private readonly Func<Loc> _loc;
    private readonly ViewModels.MainViewModel _vm;
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _open, _exit;
    /// <summary>
    /// Set once by QuitAsync and never cleared; after that every window close passes through
    /// uncancelled.
    /// </summary>
    private bool _quitting;

    public Tray(Application app, IClassicDesktopStyleApplicationLifetime desktop, Window window,
        Composition c, Func<Loc> loc, ViewModels.MainViewModel vm)
    {
        _desktop = desktop;
        _window = window;
        _c = c;
        _loc = loc;
        _vm = vm;

        _open = new NativeMenuItem();
        // Open can be clicked while the window is already visible; Show just activates it in that
        // case.
        _open.Click += (_, _) => Show();
        _exit = new NativeMenuItem();
        // Async void handler: QuitAsync catches only IO, access and cancellation failures, so
        // anything else escapes to the dispatcher.
        _exit.Click += async (_, _) => await QuitAsync();

        _icon = new TrayIcon
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(IconUri))),
            ToolTipText = "LormeRex",
            Menu = new NativeMenu { _open, _exit },
        };
        // A left click on the icon behaves like the Open menu item.
        _icon.Clicked += (_, _) => Show();
        TrayIcon.SetIcons(app, new TrayIcons { _icon });

        // Hooked after the icon exists, because OnClosing may set the icon visible.
        window.Closing += OnClosing;
        Refresh();
    }

    /// <summary>Follow the language and the pref. Called on a settings change.</summary>
    public void Refresh()
    {
        _open.Header = _loc()["tray.open"];
        _exit.Header = _loc()["tray.exit"];
        // The icon stays hidden unless the preference is on; OnClosing can show it without the
        // preference being set.
        _icon.IsVisible = _c.Settings.Load().KeepInTray;
    }

    public void Show()
    {
        _window.Show();
        // Show alone leaves a minimized window minimized, so its state is restored before it is
        // activated.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>The close rule in one tested place: a preference switched off
    /// mid-session must quit now however the window is closed, and shutdown or
    /// logoff must never be blocked by hiding.</summary>
    public static bool HidesOnClose(bool keepInTray, bool quitting, WindowCloseReason reason) =>
        keepInTray && !quitting
        && reason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown);

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Shutdown reasons and a quit already in progress are never cancelled, so this early
        // return keeps exit unblocked.
        if (_quitting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            return;
        // Cancelled before any decision is made, because QuitAsync ends the process through
        // Shutdown and not by letting this close go ahead.
        e.Cancel = true;

        // Read once: the notice check below must act on the very settings the
        // hide decision used, not whatever a racing save has written since.
        var settings = _c.Settings.Load();
        if (!HidesOnClose(settings.KeepInTray, _quitting, e.CloseReason))
        {
            // Fire and forget: QuitAsync sets _quitting first, so the close it causes later
            // returns early above.
            _ = QuitAsync();
            return;
        }

        // The icon is forced visible so a hidden window can always be reached again.
        _icon.IsVisible = true;
        _window.Hide();

        if (settings.TrayNoticeShown) return;
        // Saved before the notice is shown, so a notice that fails cannot repeat it on every
        // close.
        _c.Settings.Save(settings with { TrayNoticeShown = true });
        ShowNotice(_loc()["tray.notice"]);
    }

    /// <summary>Bottom-right, over the work area: a plain undecorated window.
    /// Dismissed by any click or after a few seconds, whichever comes first, so
    /// a one-time hint never lingers. It neither steals focus nor belongs on the
    /// taskbar, and is placed once its natural size is known (real DPI).</summary>
    private void ShowNotice(string text)
    {
        var notice = new Window
        {
            SystemDecorations = SystemDecorations.None,
            Topmost = true,
            ShowActivated = false,
            ShowInTaskbar = false,
            CanResize = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = (Avalonia.Media.IBrush)Application.Current!.FindResource("surface-2")!,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(16, 12),
                BorderBrush = (Avalonia.Media.IBrush)Application.Current!.FindResource("line-2")!,
                BorderThickness = new Avalonia.Thickness(1),
                Child = new TextBlock
                {
                    Text = text,
                    MaxWidth = 320,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = (Avalonia.Media.IBrush)Application.Current!.FindResource("text")!,
                },
            },
        };
        notice.PointerPressed += (_, _) => notice.Close();
        notice.Opened += (_, _) =>
        {
            // Falls back to any screen when there is no primary one; with no screen at all the
            // notice keeps its default position.
            var screen = notice.Screens.Primary ?? notice.Screens.All.FirstOrDefault();
            if (screen is null) return;
            var area = screen.WorkingArea;
            // Bounds are in device-independent units, so they are scaled to pixels; at 1.5 scaling
            // the 12 unit margin becomes 18 pixels.
            var margin = (int)(12 * screen.Scaling);
            var width = (int)(notice.Bounds.Width * screen.Scaling);
            // Bottom-right of the work area, just over a bottom taskbar.
            notice.Position = new PixelPoint(
                area.Right - width - margin,
                area.Bottom - (int)(notice.Bounds.Height * screen.Scaling) - margin);
        };
        notice.Show();
        // Close on a notice that is already closed, for example one dismissed by a click, is
        // harmless.
        DispatcherTimer.RunOnce(notice.Close, NoticeFor);
    }

    private async Task QuitAsync()
    {
        // Guards against repeated Exit clicks or a close arriving during the await below.
        if (_quitting) return;
        _quitting = true;
        // Hidden right away so the user cannot use the menu while background work finishes.
        _icon.IsVisible = false;

        // Every active download and sync is finished before exit. Only IO
        // failures and cancellations are caught so shutdown cannot be wedged
        // by them, while a genuine crash still surfaces.
        try { await _vm.FinishAllBackgroundAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            _c.Log.Warn("tray.quit.finish.failed", ex);
        }

        // Reached after either success or a caught failure; any other exception skips shutdown.
        _desktop.Shutdown();
    }
}
