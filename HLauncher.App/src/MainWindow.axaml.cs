using System;
using System.Linq;
using System.Runtime;
using HLauncher.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace HLauncher.App;

/// <summary>Chromeless window: the top-bar strip is the drag handle. From <see cref="WideFrom"/> the side rails
/// widen and the friends list sits in the right rail; below it the list opens from a button.</summary>
public partial class MainWindow : Window
{
    private SettingsViewModel? _settings;
    private SignInViewModel? _signIn;
    private Action? _restart;
    private AccountViewModel? _account;
    private FriendsViewModel? _friends;

    public MainWindow()
    {
        InitializeComponent();
        NewsCardList.ItemsPanel = CreateSingleRowPanelTemplate();
        NewsCardList.ItemTemplate = CreateNewsCardTemplate();
        NewsList.ItemTemplate = CreateNewsItemTemplate();
        CardList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, scope) => GameRowTemplate.Build(scope));
        foreach (var cells in new[] { AvatarCellList, FrameCellList })
        {
            cells.ItemsPanel = LookCellPanel();
            cells.ItemTemplate = LookCellTemplate();
        }
        SizeChanged += (_, _) => ApplyLayout();
        // The hero shows only if the overview leaves at least HeroRoom above the bottom row. At a
        // height of 450, 450 - 120 = 330, so it shows; at 400, 280 is too little and it hides.
        Overview.SizeChanged += (_, e) => Hero.IsVisible = e.NewSize.Height - BottomRowHeight >= HeroRoom;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    // A collapse toggle changes Wide without a size change, and a new language the
                    // side toggle's caption, so the layout is reapplied here.
                    if (e.PropertyName is nameof(MainViewModel.SidesCollapsed) or nameof(MainViewModel.T)) { ApplyLayout(); return; }
                    if (e.PropertyName != nameof(MainViewModel.SignedIn)) return;
                    _settings?.AccountChanged();
                    if (!vm.SignedIn) _friends?.StopStream(); else _friends?.StartStream();
                    // In the narrow layout the friends list stays unloaded until the rails widen.
                    if (Wide) LoadFriends();
                };
        };
    }

    /// <inheritdoc/>
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // The size always comes from Fit, so maximized and full-screen states are turned back into
        // Normal.
        if (change.Property == WindowStateProperty && WindowState is WindowState.Maximized or WindowState.FullScreen)
            WindowState = WindowState.Normal;
        // Runs when the window is minimized or hidden.
        if (change.Property == WindowStateProperty && WindowState == WindowState.Minimized
            || change.Property == IsVisibleProperty && !IsVisible)
            WorkingSet.Trim();
    }

    /// <summary>Fits the window to its monitor once, and again whenever the monitor under it, its scaling or
    /// the set of screens changes.</summary>
    public void FitToScreen()
    {
        Fit(center: true);
        var last = ScreenUnderWindow();
        PositionChanged += (_, _) =>
        {
            var now = ScreenUnderWindow();
            // A position with no screen under it keeps the last known screen and does not refit.
            if (now is null || Equals(now, last)) return;
            last = now;
            Fit(center: false);
        };
        // Moving to a monitor with a different DPI need not change the position or the screen seen above,
        // so the scaling change refits too, posted so the new bounds are in place first.
        ScalingChanged += (_, _) => RefitAfterDpiChange();
        Screens.Changed += (_, _) => Fit(center: false);
    }

    internal void RefitAfterDpiChange() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Fit(center: false));

    private Avalonia.Platform.Screen? ScreenUnderWindow()
    {
        // The monitor under the window's centre; failing that, the one Avalonia picks for the window.
        var probe = new PixelPoint(Position.X + (int)(Bounds.Width * DesktopScaling / 2),
            Position.Y + (int)(Bounds.Height * DesktopScaling / 2));
        return Screens.ScreenFromPoint(probe) ?? Screens.ScreenFromWindow(this);
    }

    private bool _fitting;

    private void Fit(bool center)
    {
        // Re-entrancy guard: the writes below fire handlers that call back here.
        if (_fitting) return;
        if ((ScreenUnderWindow() ?? Screens.Primary) is not { } screen) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        var place = WindowSizing.Place(area, scale, center ? null : Position);
        // MinWidth caps at the screen so a small monitor still fits the window.
        var s = DesktopScaling;
        _fitting = true;
        try
        {
            // With a 1800 px wide placement at scale 1.5, the width is 1200 and MinWidth stays
            // 1024. With 1200 px, the width is 800 and MinWidth drops to 800.
            MinWidth = Math.Min(WindowSizing.MinWidth, place.Width / s);
            MinHeight = Math.Min(WindowSizing.MinHeight, place.Height / s);
            Width = place.Width / s;
            Height = place.Height / s;
            Position = place.Position;
        }
        finally
        {
            _fitting = false;
        }
    }

    private bool _wasWide;

    /// <summary>The width from which the side rails widen, unless the user collapsed them.</summary>
    public const double WideFrom = 1440;
    public const double NarrowSide = 72;
    public const double WideSide = 280;

    /// <summary>From this width between the rails the bottom row has four columns; below it three.</summary>
    public const double FourColumnsFrom = 1200;

    private const double BottomRowHeight = 120;
    private const double HeroRoom = 300;
    private const double MenuChrome = 10;

    /// <summary>
    /// With no MainViewModel the rails count as not collapsed, so width alone decides.
    /// </summary>
    private bool Wide => Bounds.Width >= WideFrom && !((DataContext as MainViewModel)?.SidesCollapsed ?? false);

    private void ApplyLayout()
    {
        var wide = Wide;
        var side = wide ? WideSide : NarrowSide;
        foreach (var grid in new[] { this.FindControl<Grid>("TopBar")!, this.FindControl<Grid>("Body")! })
        {
            grid.ColumnDefinitions[0].Width = new GridLength(side);
            grid.ColumnDefinitions[2].Width = new GridLength(side);
        }
        this.FindControl<ListBox>("CardList")!.Classes.Set("wide", wide);
        this.FindControl<TextBlock>("SettingsLabel")!.IsVisible = wide;
        this.FindControl<StackPanel>("AvatarText")!.IsVisible = wide;
        this.FindControl<FriendsView>("FriendsWide")!.IsVisible = wide;
        // Friends load only on the switch from narrow to wide, not on every resize.
        if (wide && !_wasWide) LoadFriends();
        _wasWide = wide;
        this.FindControl<Button>("FriendsButton")!.IsVisible = !wide;
        // In the wide layout the list sits in the rail, so the pop-out panel is closed.
        if (wide) this.FindControl<Border>("FriendsPanel")!.IsVisible = false;
        var expanded = Expanded;
        var label = (DataContext as MainViewModel)?.T?[SidePanel.Key(expanded)] ?? "";
        var toggle = this.FindControl<Button>("SideToggle")!;
        AutomationProperties.SetName(toggle, label);
        ToolTip.SetTip(toggle, label);
        // The toggle's caption shows only when the rails are wide.
        var caption = this.FindControl<TextBlock>("SideToggleLabel")!;
        caption.Text = label;
        caption.IsVisible = wide;
        this.FindControl<Avalonia.Controls.Shapes.Path>("SideGlyph")!.Data = Avalonia.Media.Geometry.Parse(expanded ? "M0,0 L5,5 L0,10" : "M5,0 L0,5 L5,10");
        // Four columns need the width; below 1200 the row goes back to three.
        var slots = Bounds.Width - 2 * side >= FourColumnsFrom ? 3 : 2;
        var bottom = this.FindControl<Grid>("BottomRow")!;
        // The columns are rebuilt only when their count changes, not on every resize.
        if (bottom.ColumnDefinitions.Count != slots + 1)
        {
            // For example, 3 slots gives "*,*,*,*".
            bottom.ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", slots + 1)));
            // The news list spans every column but the last.
            Grid.SetColumnSpan(this.FindControl<ItemsControl>("NewsCardList")!, slots);
        }
        if (DataContext is MainViewModel vm) vm.NewsSlots = slots;
        this.FindControl<TextBlock>("DetailTitle")!.FontSize = Bounds.Height >= 900 ? 44 : 36;
    }

    private void OnTopBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a single left click starts a drag, so double clicks on the bar never start one.
        if (e.ClickCount == 1 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnWindowKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        var friends = this.FindControl<Border>("FriendsPanel")!;
        if (friends.IsVisible)
        {
            friends.IsVisible = false;
            this.FindControl<Button>("FriendsButton")!.Focus();
            e.Handled = true;
            return;
        }
        // Escape closes only the friends panel when it is open. Otherwise it closes both the
        // settings and the account panel if they are open.
        foreach (var name in new[] { "SettingsPanel", "AccountPanel" })
        {
            var panel = this.FindControl<Border>(name);
            if (panel is { IsVisible: true })
            {
                panel.IsVisible = false;
                e.Handled = true;
            }
        }
    }

    private void OnTabOverview(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ShowNews = false;
    }
}
