/*
 * Constructor wiring and event handlers for the launcher's main window, most of which forward to
 * view models kept in fields that may be null. The constructor gives each sheet, card and friends
 * view its own view model before the window takes the main one, then starts a friends heartbeat
 * and, when a restart action is given, an idle-restart timer. Side-panel state is worked out by
 * SidePanel from the window width, the collapsed flag and the friends panel's visibility, then
 * applied and laid out. Handlers that change settings or sign-in state reload the main view model
 * afterwards.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Linq;
using Avalonia.Threading;
using HLauncher.App.ViewModels;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both Expanded and ToggleSides use this same width test, so they agree on whether the window
    /// is in wide mode.
    /// </summary>
    private bool Roomy => Bounds.Width >= WideFrom;

    /// <summary>
    /// If the DataContext is not a MainViewModel, the collapsed flag counts as false. The
    /// FriendsPanel control must exist, or reading IsVisible throws.
    /// </summary>
    internal bool Expanded => SidePanel.Expanded(
        Roomy,
        (DataContext as MainViewModel)?.SidesCollapsed ?? false,
        this.FindControl<Border>("FriendsPanel")!.IsVisible);

    /// <summary>
    /// The friends button and the side toggle run the same toggle logic.
    /// </summary>
    private void OnFriends(object? sender, RoutedEventArgs e) => ToggleSides();

    private void OnSideToggle(object? sender, RoutedEventArgs e) => ToggleSides();

    internal void ToggleSides()
    {
        var panel = this.FindControl<Border>("FriendsPanel")!;
        var model = DataContext as MainViewModel;
        // SidePanel.Toggle takes the current width mode, collapsed flag and panel visibility, and
        // returns the new flag and visibility. The model flag is only assigned when it actually
        // differs.
        var (collapsed, open) = SidePanel.Toggle(
            Roomy,
            model?.SidesCollapsed ?? false,
            panel.IsVisible);
        panel.IsVisible = open;
        if (model != null && model.SidesCollapsed != collapsed)
            model.SidesCollapsed = collapsed;
        // Friends are reloaded on every open. ApplyLayout runs last so it sees both the new
        // visibility and the new flag.
        if (open)
            LoadFriends();
        ApplyLayout();
    }

    private void LoadFriends()
    {
        // The load only starts when a friends view model exists and the user is signed in. Its
        // task is discarded, so nothing here waits for it or sees its errors.
        if (_friends != null && DataContext is MainViewModel vm && vm.SignedIn)
            _ = _friends.LoadAsync();
    }

    /// <summary>
    /// The parameterless constructor runs first, so the named controls looked up below are found
    /// after it has finished.
    /// </summary>
    public MainWindow(MainViewModel vm, SettingsViewModel settings, SignInViewModel signIn,
        Action? restart = null, AccountViewModel? account = null, FriendsViewModel? friends = null)
        : this()
    {
        _restart = restart;
        _account = account;
        _friends = friends;
        // The overlay and wide friends views share one view model.
        if (friends != null)
            foreach (var name in new[] { "FriendsOverlay", "FriendsWide" })
                this.FindControl<FriendsView>(name)!.DataContext = friends;
        // The badge and toast are bound even when friends is null, which leaves them with a null
        // context.
        this.FindControl<Border>("FriendsBadge")!.DataContext = friends;
        this.FindControl<Border>("NoticeToast")!.DataContext = friends;
        if (friends != null)
        {
            // The timer ticks every FriendsViewModel.TickEvery. The extra call below gives a first
            // tick straight away instead of after one interval.
            var beat = new DispatcherTimer { Interval = FriendsViewModel.TickEvery };
            beat.Tick += async (_, _) => await friends.TickAsync();
            beat.Start();
            _ = friends.TickAsync();
        }
        if (account != null)
            this.FindControl<DockPanel>("AccountSheet")!.DataContext = account;
        this.FindControl<DockPanel>("SettingsSheet")!.DataContext = settings;
        this.FindControl<Border>("SignInCard")!.DataContext = signIn;
        // Set after the friends, account, settings and sign-in views are bound, so those controls
        // keep their own contexts rather than taking the main view model.
        DataContext = vm;
        // Coming back to the window re-reads the account, e.g. after the e-mail was verified in the browser.
        Activated += async (_, _) => await vm.RefreshAccountAsync();
        _settings = settings;
        _signIn = signIn;
        if (restart != null)
        {
            // quiet counts consecutive one-minute ticks in which the window is inactive and the
            // view model allows a quiet restart; any other tick resets it to 0. For example,
            // inactive at minutes 1 and 2 gives 1, then 2, and the restart fires. Activating at
            // minute 2 resets the count to 0.
            var quiet = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            timer.Tick += (_, _) =>
            {
                quiet = !IsActive && vm.CanRestartQuietly() ? quiet + 1 : 0;
                if (quiet >= 2)
                {
                    // The timer is stopped before restart runs, so the restart cannot fire twice.
                    timer.Stop();
                    restart();
                }
            };
            timer.Start();
        }
    }

    private void OnSubscription(object? sender, RoutedEventArgs e) => (DataContext as MainViewModel)?.OpenSubscription();

    private void OnRestart(object? sender, RoutedEventArgs e) => _restart?.Invoke();

    private void OnTabNews(object? sender, RoutedEventArgs e)
    {
        // This only switches to news; it never switches away.
        if (DataContext is MainViewModel vm) vm.ShowNews = true;
    }

    private void OnTabLogin(object? sender, RoutedEventArgs e)
    {
        if (_signIn != null) _signIn.Registering = false;
    }

    private void OnTabRegister(object? sender, RoutedEventArgs e)
    {
        if (_signIn != null) _signIn.Registering = true;
    }

    private void OnForgot(object? sender, RoutedEventArgs e) => _signIn?.OpenForgot();

    private void OnTerms(object? sender, RoutedEventArgs e) => _signIn?.OpenTerms();

    private void OnOpenSite(object? sender, RoutedEventArgs e) => _settings?.OpenSite();

    private void OnOpenTerms(object? sender, RoutedEventArgs e) => _settings?.OpenTerms();

    private void OnOpenSupport(object? sender, RoutedEventArgs e) => _settings?.OpenSupport();

    private void OnDetails(object? sender, RoutedEventArgs e) => OpenNews((DataContext as MainViewModel)?.HeroId);

    private void OnNewsCard(object? sender, RoutedEventArgs e)
    {
        // Cards carry their NewsCard in Tag. A card with a Url opens its notes, and any other card
        // scrolls to its entry in the news list.
        if (sender is not Button { Tag: NewsCard card } || DataContext is not MainViewModel vm)
            return;
        if (card.Url is { } url)
            vm.OpenNotes(url);
        else
            OpenNews(card.Id);
    }

    private void OnOpenNotes(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.SelectedCard?.NotesUrl is { } url)
            vm.OpenNotes(url);
    }

    private void OpenNews(string? id)
    {
        if (DataContext is not MainViewModel vm)
            return;
        vm.ShowNews = true;
        // When no item has a matching Id, news is still shown but nothing is scrolled.
        var index = vm.NewsItems.ToList().FindIndex(i => i.Id == id);
        if (index < 0)
            return;
        // Scrolling is posted at Loaded priority so the list has had a chance to create containers
        // after ShowNews changes. A container that still does not exist is skipped.
        Dispatcher.UIThread.Post(() =>
        {
            var list = this.FindControl<ItemsControl>("NewsList")!;
            if (list.ContainerFromIndex(index) is Control card)
                card.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private async void OnRetryLoad(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not Button button)
            return;
        // The button is re-enabled in finally, even if LoadAsync throws.
        button.IsEnabled = false;
        try { await vm.LoadAsync(); }
        finally { button.IsEnabled = true; }
    }

    private void OnMore(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.SelectedCard is not { } card)
            return;
        var cluster = this.FindControl<Grid>("PlayCluster");
        var flyout = new MenuFlyout
        {
            Placement = PlacementMode.TopEdgeAlignedLeft,
            VerticalOffset = -4,
        };
        // Ordinary actions come first, then dangerous ones. For example, 2 ordinary and 1
        // dangerous action give 4 items with a separator. With only dangerous actions, no
        // separator is added.
        foreach (var action in card.Secondary.Where(a => !a.Danger))
            flyout.Items.Add(BuildActionItem(action, cluster!));
        var danger = card.Secondary.Where(a => a.Danger).ToList();
        if (danger.Count > 0 && flyout.Items.Count > 0)
            flyout.Items.Add(new Separator());
        foreach (var action in danger)
            flyout.Items.Add(BuildActionItem(action, cluster!));
        flyout.ShowAt(cluster!);
    }
    private void OnPasswordKey(object? sender, KeyEventArgs e)
    {
        // Pressing Enter in a password box submits just as the button does.
        if (e.Key == Key.Enter)
            OnSubmit(sender, e);
    }

    private async void OnSubmit(object? sender, RoutedEventArgs e)
    {
        if (_signIn == null)
            return;
        var password = this.FindControl<TextBox>("PasswordBox")!;
        var repeat = this.FindControl<TextBox>("Password2Box")!;
        var pw = password.Text ?? "";
        var rpt = repeat.Text ?? "";
        // Both boxes are cleared before the await, so they stay empty during and after submission
        // whatever the result.
        password.Text = "";
        repeat.Text = "";
        await _signIn.SubmitAsync(pw, rpt);
    }

    private async void OnSignOutMain(object? sender, RoutedEventArgs e)
    {
        this.FindControl<Border>("AccountPanel")!.IsVisible = false;
        if (DataContext is MainViewModel vm)
            await vm.SignOutAsync();
    }

    private async void OnResendVerify(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            await vm.ResendVerificationAsync();
    }

    /// <summary>
    /// Settings are refreshed on both open and close. Opening settings hides the account panel.
    /// </summary>
    private void OnSettings(object? sender, RoutedEventArgs e)
    {
        var panel = this.FindControl<Border>("SettingsPanel")!;
        panel.IsVisible = !panel.IsVisible;
        _settings?.Refresh();
        if (panel.IsVisible)
            this.FindControl<Border>("AccountPanel")!.IsVisible = false;
    }

    private async void OnAccount(object? sender, RoutedEventArgs e)
    {
        var panel = this.FindControl<Border>("AccountPanel")!;
        panel.IsVisible = !panel.IsVisible;
        // Closing returns early. Opening hides settings, updates language-dependent text on
        // account and friends, then loads the account.
        if (!panel.IsVisible)
            return;
        this.FindControl<Border>("SettingsPanel")!.IsVisible = false;
        _account?.LanguageChanged();
        _friends?.LanguageChanged();
        if (_account != null)
            await _account.LoadAsync();
    }

    private void OnAccountPage(object? sender, RoutedEventArgs e) => _account?.OpenAccountPage();

    private async void OnLookCell(object? sender, RoutedEventArgs e)
    {
        // The look to wear comes from the sender's DataContext.
        if (_account == null || (sender as Control)?.DataContext is not LookCell cell)
            return;
        await _account.WearAsync(cell);
    }

    private async void OnToast(object? sender, RoutedEventArgs e)
    {
        if (_friends == null)
            return;
        // ToggleSides is called only when neither the wide friends view nor the friends panel is
        // visible.
        if (!this.FindControl<FriendsView>("FriendsWide")!.IsVisible && !this.FindControl<Border>("FriendsPanel")!.IsVisible)
            ToggleSides();
        await _friends.OpenToastAsync();
    }

    private void OnToastClose(object? sender, RoutedEventArgs e) => _friends?.CloseToast();

    private async void OnChooseLibrary(object? sender, RoutedEventArgs e)
    {
        if (_settings == null)
            return;
        if (await PickFolderAsync() is { } path)
            _settings.ChooseLibrary(path);
    }

    public async Task<string?> PickFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { AllowMultiple = false });
        // This returns null when the picker is cancelled or the chosen folder has no local path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    private async void OnSignIn(object? sender, RoutedEventArgs e)
    {
        // After the settings sign-in, the main view model reloads to reflect the new state.
        if (_settings != null)
            await _settings.SignInAsync();
        if (DataContext is MainViewModel vm)
            await vm.LoadAsync();
    }

    private async void OnSignOut(object? sender, RoutedEventArgs e)
    {
        if (_settings != null)
            await _settings.SignOutAsync();
        if (DataContext is MainViewModel vm)
            await vm.LoadAsync();
    }

    private async void OnResetTrust(object? sender, RoutedEventArgs e)
    {
        // The reset itself is synchronous. Only the reload that follows is awaited.
        _settings?.ResetTrust();
        if (DataContext is MainViewModel vm)
            await vm.LoadAsync();
    }
}
