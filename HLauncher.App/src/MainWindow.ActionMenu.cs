using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using HLauncher.App.ViewModels;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    // ─── Card action menu ─────────────────────────────────────────────

    /// <summary>
    /// One entry of the play cluster's action menu, as wide as the cluster less the menu chrome.
    /// Toggle actions show a check; actions with a detail line get a two-line header.
    /// </summary>
    private MenuItem BuildActionItem(CardAction action, Control cluster)
    {
        // Width follows the cluster's current layout bounds, so the item is sized when it is
        // built; if the cluster has not been measured yet, Bounds.Width is zero and the width goes
        // negative.
        var item = new MenuItem
        {
            Header = action.Label,
            IsEnabled = action.Enabled,
            Width = cluster.Bounds.Width - MenuChrome,
            Tag = action,
        };

        if (action.IsOn is { } isOn)
        {
            item.ToggleType = MenuItemToggleType.CheckBox;
            // isOn is read once here, so the check shows the state at build time and is not
            // refreshed while the menu stays open.
            item.IsChecked = isOn();
        }

        if (action.Detail is { } detail)
        {
            var header = new StackPanel { Margin = new Thickness(0, 6) };
            header.Children.Add(new TextBlock { Text = action.Label, TextWrapping = TextWrapping.Wrap });
            header.Children.Add(new TextBlock
            {
                Text = detail(),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (IBrush?)this.FindResource("muted"),
            });
            item.Header = header;
            // The header is now a panel rather than text, so the label is set as the accessible
            // name for screen readers.
            AutomationProperties.SetName(item, action.Label);
        }

        item.Classes.Set("danger", action.Danger);
        item.Click += async (_, _) =>
        {
            // Enabled is checked again at click time, not only through IsEnabled, so an action
            // disabled after the menu was built does not run.
            if (action.Enabled)
            {
                await action.Run();
            }
        };
        return item;
    }
}
