/*
 * Runs the enabled CardAction held in a clicked button's Tag, keeping the button disabled until
 * the action completes.
 */
using HLauncher.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    private async void OnPrimaryAction(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not CardAction action) return;
        if (!action.Enabled) return;
        // Blocks repeat clicks while Run is awaited; finally re-enables the button even if Run
        // throws.
        b.IsEnabled = false;
        try { await action.Run(); }
        finally { b.IsEnabled = true; }
    }
}
