using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using HLauncher.App.ViewModels;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    /// <summary>One selectable look: a square toggle showing its preview,
    /// dimmed while locked; a click goes through <c>OnLookCell</c>.</summary>
    private IDataTemplate LookCellTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var cell = new ToggleButton
        {
            Width = 52,
            Height = 52,
            Padding = new Thickness(2),
            Margin = new Thickness(0, 0, 4, 4),
        };
        // One-way, so clicking does not write IsChecked back; OnLookCell decides the selection,
        // including for locked looks.
        cell.Bind(ToggleButton.IsCheckedProperty, new Binding("Worn", BindingMode.OneWay));
        cell.Bind(Visual.OpacityProperty, new Binding("Open") { Converter = Converters.LockedOpacity });
        cell.Bind(ToolTip.TipProperty, new Binding("Tip"));
        // Every cell built by this template shares the one handler, which finds the look from the
        // sender's DataContext.
        cell.Click += OnLookCell;

        var image = new Image();
        image.Bind(Image.SourceProperty, new Binding("Picture"));
        cell.Content = image;
        // The margin on the right and bottom sides only gives the wrapping grid its spacing and
        // adds nothing on the left or top.
        return cell;
    });

    /// <summary>The look cells flow left to right and wrap.</summary>
    private static ITemplate<Panel?> LookCellPanel() => new FuncTemplate<Panel?>(() => new WrapPanel());
}
