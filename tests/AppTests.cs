/*
 * Drives the headless launcher's window, tray and settings sheet, plus the pure sizing, side-panel
 * and tray rules, each test over a composition rooted in its own temp folder that reaches no
 * network. Window assembles MainWindow from view models that share that composition and the L text
 * loader, so a change made through one view model shows up in the stored settings and in the
 * others. Settle runs the dispatcher's queued jobs, so layout and bindings are current before any
 * control is checked. The root folder is deleted recursively on Dispose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using Xunit;
using LauncherApp = HLauncher.App.App;

namespace HLauncher.Tests;

public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh root and fresh stored
    /// settings.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("hl-app-").FullName;
    readonly Composition c;

    public AppTests() => c = AppTestApp.Compose(root);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>The texts follow the stored language, as App's do.</summary>
    Loc L() => Loc.Load(c.Settings.Load().Language);

    /// <summary>
    /// Hands out the same SettingsViewModel the window's sheet binds to, so a test can drive it and
    /// then read the controls.
    /// </summary>
    MainWindow Window(out SettingsViewModel settings)
    {
        var vm = AppTestApp.Main(c);
        settings = new SettingsViewModel(c, L, () => { });
        return new MainWindow(vm, settings, new SignInViewModel(c, L, () => Task.CompletedTask), null,
            new AccountViewModel(c, L), new FriendsViewModel(c, L, vm.GameName));
    }

    static void Settle() => Dispatcher.UIThread.RunJobs();

    [AvaloniaFact]
    public void AppBuildsTheMainWindowWithItsViewModels()
    {
        // Start reads this static composition, so the app runs over the temp root rather than its
        // own folder.
        LauncherApp._composition = c;
        // The lifetime is only constructed, never run, so what Start sets on it can be read back
        // directly.
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        ((LauncherApp)Application.Current!).Start(desktop);
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        Assert.IsType<MainViewModel>(window.DataContext);
        Assert.IsType<SettingsViewModel>(window.FindControl<DockPanel>("SettingsSheet")!.DataContext);
        Assert.IsType<AccountViewModel>(window.FindControl<DockPanel>("AccountSheet")!.DataContext);
        Assert.IsType<SignInViewModel>(window.FindControl<Border>("SignInCard")!.DataContext);
        Assert.IsType<FriendsViewModel>(window.FindControl<FriendsView>("FriendsWide")!.DataContext);
        Assert.IsType<FriendsViewModel>(window.FindControl<FriendsView>("FriendsOverlay")!.DataContext);
        // The window closing must not end the app: the tray decides.
        Assert.Equal(ShutdownMode.OnExplicitShutdown, desktop.ShutdownMode);
    }

    [AvaloniaFact]
    public void NarrowAndWideLayoutsFollowTheWidth()
    {
        var window = Window(out _);
        var vm = (MainViewModel)window.DataContext!;
        // The card and news item are added straight to the collections, with no catalog load.
        vm.Cards.Add(new GameCardViewModel { GameId = "cogito", Title = "Cogito" });
        vm.NewsCards.Add(new NewsCard("n1", "News", "First news", "01.05"));
        window.Width = 1300;
        window.Height = 800;
        window.Show();
        Settle();
        // The code-built templates are hooked up: a game row and a news card.
        Assert.Contains(window.FindControl<ListBox>("CardList")!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Cogito");
        Assert.Contains(window.FindControl<ItemsControl>("NewsCardList")!.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("newscard"));
        var body = window.FindControl<Grid>("Body")!;
        // At 1300 wide the window is in its narrow layout: the friends panel sits behind a button,
        // and the bottom row has three columns instead of four.
        Assert.Equal(MainWindow.NarrowSide, body.ColumnDefinitions[0].Width.Value);
        Assert.True(window.FindControl<Button>("FriendsButton")!.IsVisible);
        Assert.False(window.FindControl<FriendsView>("FriendsWide")!.IsVisible);
        Assert.Equal(3, window.FindControl<Grid>("BottomRow")!.ColumnDefinitions.Count);

        window.Width = 1920;
        Settle();
        Assert.Equal(MainWindow.WideSide, body.ColumnDefinitions[0].Width.Value);
        Assert.False(window.FindControl<Button>("FriendsButton")!.IsVisible);
        Assert.True(window.FindControl<FriendsView>("FriendsWide")!.IsVisible);
        Assert.Equal(4, window.FindControl<Grid>("BottomRow")!.ColumnDefinitions.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void ClosingHidesToTheTrayWhileKeepInTrayIsOnAndMarksItsNoticeShown()
    {
        var window = Window(out _);
        var vm = (MainViewModel)window.DataContext!;
        // The tray hooks the window's closing, so Close below hides the window; this relies on the
        // fresh settings keeping the launcher in the tray.
        _ = new Tray(Application.Current!, new ClassicDesktopStyleApplicationLifetime(), window, c, L, vm);
        window.Show();
        window.Close();
        Assert.False(window.IsVisible);
        Assert.True(c.Settings.Load().TrayNoticeShown);
    }

    /// <summary>
    /// All three rows expect no hide: not kept, kept but quitting, and kept during an application
    /// shutdown.
    /// </summary>
    [Theory]
    [InlineData(false, false, WindowCloseReason.WindowClosing, false)]
    [InlineData(true, true, WindowCloseReason.WindowClosing, false)]
    [InlineData(true, false, WindowCloseReason.ApplicationShutdown, false)]
    public void TrayHidesOnCloseOnlyWhenKeptAndNotQuitting(bool keep, bool quitting, WindowCloseReason reason, bool hides)
        => Assert.Equal(hides, Tray.HidesOnClose(keep, quitting, reason));

    [AvaloniaFact]
    public void SettingsChangeTheLanguageAndTheSpeedCap()
    {
        var changed = 0;
        var settings = new SettingsViewModel(c, L, () => changed++);
        settings.LanguageIndex = Languages.Supported.ToList().IndexOf("en");
        Assert.Equal("en", c.Settings.Load().Language);
        // Of the three assignments only the first calls the change callback; re-setting the same
        // index and an index one past the end of the list do not.
        settings.LanguageIndex = settings.LanguageIndex;
        settings.LanguageIndex = Languages.Supported.Count;
        Assert.Equal(1, changed);

        // Index 2 stores 5 × 1024 × 1024 = 5,242,880 bytes per second; index 0 stores no cap at
        // all.
        settings.SpeedIndex = 2;
        Assert.Equal(5L * 1024 * 1024, c.Settings.Load().BytesPerSecond);
        settings.SpeedIndex = 0;
        Assert.Null(c.Settings.Load().BytesPerSecond);
        // A 3 MiB cap written straight to the store reads back as index 0, the same index as no
        // cap.
        c.Settings.Save(c.Settings.Load() with { BytesPerSecond = 3L * 1024 * 1024 });
        Assert.Equal(0, settings.SpeedIndex);
    }

    [AvaloniaFact]
    public void ARefusedLibraryFolderKeepsTheOldOneAndSaysWhy()
    {
        var settings = new SettingsViewModel(c, L, () => { });
        // A folder inside the launcher's own cache is refused: a message is set and the library
        // stays at Paths.Games.
        settings.ChooseLibrary(Path.Combine(c.Paths.Root, "cache"));
        Assert.NotEqual("", settings.Message);
        Assert.Equal(c.Paths.Games, settings.LibraryRoot);

        var chosen = Path.Combine(Path.GetTempPath(), "hl-library-" + Guid.NewGuid().ToString("N"));
        // A fresh folder outside the root is accepted, clears the message and is saved.
        settings.ChooseLibrary(chosen);
        Assert.Equal("", settings.Message);
        Assert.Equal(chosen, c.Settings.Load().LibraryRoot);
    }

    [AvaloniaFact]
    public void TheOpenSettingsSheetKeepsTheSpeedCapWhenAnotherSwitchChanges()
    {
        var window = Window(out var settings);
        window.Show();
        // The panel is opened by hand so that the sheet's controls are realised and can be found.
        window.FindControl<Border>("SettingsPanel")!.IsVisible = true;
        Settle();
        settings.SpeedIndex = 2;
        settings.KeepInTray = false;
        Settle();
        Assert.Equal(2, settings.SpeedIndex);
        // The speed box is taken to be the last ComboBox in the sheet, so this depends on the
        // order of the sheet's controls.
        var speed = window.FindControl<DockPanel>("SettingsSheet")!.GetVisualDescendants().OfType<ComboBox>().Last();
        Assert.Equal(2, speed.SelectedIndex);
        // A new language relabels the list and keeps the pick.
        settings.SpeedIndex = 0;
        settings.LanguageIndex = Languages.Supported.ToList().IndexOf("de");
        Settle();
        Assert.Equal(0, speed.SelectedIndex);
        Assert.Null(c.Settings.Load().BytesPerSecond);
        // The closed box shows the pick's label in the new language.
        var shown = speed.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(Loc.Load("de")["settings.speedNone"], shown);
        window.Close();
    }

    /// <summary>
    /// When roomy, the panel is open unless collapsed; when not roomy, it is open only while the
    /// overlay is shown.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, true)]
    [InlineData(true, true, true, false)]
    [InlineData(false, false, false, false)]
    [InlineData(false, true, true, true)]
    public void SidePanelIsOpenByPreferenceWhenRoomyElseByOverlay(bool roomy, bool collapsed, bool overlay, bool expanded)
        => Assert.Equal(expanded, SidePanel.Expanded(roomy, collapsed, overlay));

    /// <summary>
    /// The results read as (collapsed, overlay): roomy flips collapsed, not roomy opens the
    /// overlay, and closing the overlay leaves collapsed as it was.
    /// </summary>
    [Fact]
    public void SideTogglePersistsOnlyWhenRoomy()
    {
        Assert.Equal((true, false), SidePanel.Toggle(roomy: true, collapsed: false, overlay: false));
        Assert.Equal((false, true), SidePanel.Toggle(roomy: false, collapsed: false, overlay: false));
        Assert.Equal((true, false), SidePanel.Toggle(roomy: false, collapsed: true, overlay: true));
        Assert.Equal("side.collapse", SidePanel.Key(true));
        Assert.Equal("side.expand", SidePanel.Key(false));
    }

    /// <summary>
    /// Worked row two: three quarters of 1040 is 780, and 780 × 16 / 9 ≈ 1386.7, which rounds to
    /// 1387. Row three falls below the 1024 × 600 floor, so the floor is used.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, 1440, 810)]   // three quarters each side, 16:9
    [InlineData(1920, 1040, 1387, 780)]   // the height holds
    [InlineData(1200, 1900, 1024, 600)]   // the floor
    [InlineData(900, 500, 900, 500)]      // under the floor: the whole area
    public void WindowSizeIsAShareOfTheArea(double w, double h, double width, double height)
        => Assert.Equal(new Size(width, height), WindowSizing.For(w, h));

    [Fact]
    public void WindowPlaceStaysWhileItFitsAndCentresOtherwise()
    {
        var area = new PixelRect(0, 0, 1920, 1080);
        // Centred: (1920 − 1440) / 2 = 240 and (1080 − 810) / 2 = 135. At x = 1000 the window
        // would end at 2440, past 1920, so it is centred again.
        Assert.Equal(new PixelRect(240, 135, 1440, 810), WindowSizing.Place(area, 1));
        Assert.Equal(new PixelRect(10, 20, 1440, 810), WindowSizing.Place(area, 1, new PixelPoint(10, 20)));
        Assert.Equal(new PixelRect(240, 135, 1440, 810), WindowSizing.Place(area, 1, new PixelPoint(1000, 20)));
        // A 2880-wide area at 1.5 is sized as 1920 wide.
        Assert.Equal(new PixelRect(360, 202, 2160, 1215), WindowSizing.Place(new PixelRect(0, 0, 2880, 1620), 1.5));
    }
}
