/*
 * Shows a modal, fixed-size yes/no prompt centred on its owner and reports whether yes was
 * pressed. The result lives in a local captured by both click handlers. Closing the window any
 * other way leaves it false.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;

namespace HLauncher.App;

public static class ConfirmDialog
{
    public static async System.Threading.Tasks.Task<bool> AskAsync(Window owner, string text, string yes, string no)
    {
        var answer = false;
        var dialog = new Window
        {
            Title = "LormeRex", Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Icon = owner.Icon
        };
        // The background comes from the application's "surface" resource only when it exists and
        // is a brush; otherwise the window keeps its default.
        if (Avalonia.Application.Current?.TryGetResource("surface", null, out var surface) == true && surface is IBrush surfaceBrush)
        {
            dialog.Background = surfaceBrush;
        }
        var yesButton = new Button { Content = yes, MinWidth = 140, HorizontalContentAlignment = HorizontalAlignment.Center, Classes = { "nav" } };
        // No is both default and cancel, so Enter and Escape both close the dialog with a false
        // answer.
        var noButton = new Button
        {
            Content = no, MinWidth = 140, HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = true, IsCancel = true, Classes = { "nav", "hlaccent" }
        };
        // Only this handler sets the answer; it must be set before Close so the awaited result
        // sees it.
        yesButton.Click += (_, _) => { answer = true; dialog.Close(); };
        noButton.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24), Spacing = 20,
            Children =
            {
                new TextBlock { Text = text, FontSize = 15, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { yesButton, noButton } }
            }
        };
        // ShowDialog completes when the window closes, by whichever button or route.
        await dialog.ShowDialog(owner);
        return answer;
    }
}
