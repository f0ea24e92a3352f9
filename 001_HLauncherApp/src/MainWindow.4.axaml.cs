using HLauncher.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Not awaited so opening isn't blocked; refresh failures are swallowed inside.
        _ = BackgroundRefreshAsync();
    }

    private async Task BackgroundRefreshAsync()
    {
        try
        {
            if (DataContext is MainWindowViewModel vm)
                await vm.RefreshAsync();
        }
        catch { }
    }

    /// <summary>
    /// async void because it is an event handler.
    /// </summary>
    private async void OnPackCardClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not CardAction card) return;
        if (!card.Enabled) return;
        // Disabling the button blocks repeat clicks while the action runs; finally re-enables it
        // even if Run throws.
        b.IsEnabled = false;
        try { await card.Run(); }
        finally { b.IsEnabled = true; }
    }
}
