/*
 * Builds the control tree for one game row entirely in code. No binding names a source, so every
 * binding resolves against the row's DataContext through the properties SpokenName, Title, Icon,
 * HasIcon, HasUnseenNews, BadgeText and Dot. Brushes are looked up once from the application's
 * theme resources when Build runs. Style classes such as bar, narrow, gname, gwide, badge and dot
 * are attached so that stylesheets can switch between the narrow and wide layouts.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    // One entry of the game list. In the narrow layout the icon carries the badge
    // and the status dot; in the wide layout they sit after the name.
    private static class GameRowTemplate
    {
        /// <summary>
        /// Each call creates new controls and registers two names in the given scope. Avalonia's
        /// NameScope throws when a name is registered twice, so each built row needs its own scope.
        /// </summary>
        public static Control Build(INameScope nameScope)
        {
            // The 56-pixel first column holds the icon, the star column gives the name all
            // leftover width, and the Auto column is exactly as wide as the wide badge and dot
            // panel.
            var row = new Grid
            {
                Height = 56,
                ColumnDefinitions = new ColumnDefinitions("56,*,Auto"),
            };
            // Tooltip and accessible name use SpokenName while the visible text uses Title, so the
            // full label stays reachable when the name column is narrow or hidden.
            row.Bind(ToolTip.TipProperty, new Binding("SpokenName"));
            row.Bind(AutomationProperties.NameProperty, new Binding("SpokenName"));

            // It spans all three columns but is left-aligned and 3 pixels wide, so it draws as a
            // thin strip at the row's left edge. The 10-pixel top and bottom margins leave it 36
            // pixels tall inside the 56-pixel row.
            var bar = new Border
            {
                Width = 3,
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Resource("accent-fill"),
                CornerRadius = new CornerRadius(2),
            };
            bar.Classes.Add("bar");
            Grid.SetColumnSpan(bar, 3);
            // It is added before the other children, so in the Grid it draws beneath everything
            // added later.
            row.Children.Add(bar);

            var iconCell = new Panel { Width = 56, Height = 56 };
            Grid.SetColumn(iconCell, 0);
            row.Children.Add(iconCell);

            // Its fixed 40 by 40 size is centred in the 56 by 56 cell, leaving 8 pixels on each
            // side.
            var iconFrame = new Panel { Width = 40, Height = 40 };
            iconCell.Children.Add(iconFrame);

            var placeholder = new Border
            {
                Name = "IconPlaceholder",
                Background = Resource("surface-2"),
                BorderBrush = Resource("line-2"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
            };
            nameScope.Register("IconPlaceholder", placeholder);
            // The "!" prefix negates HasIcon, so the placeholder and the image bound below are
            // never visible together.
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasIcon"));
            iconFrame.Children.Add(placeholder);

            var icon = new Image
            {
                Name = "IconImage",
                Width = 40,
                Height = 40,
                Stretch = Stretch.Uniform,
            };
            nameScope.Register("IconImage", icon);
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            // Nearest-neighbour sampling keeps hard pixel edges when Uniform stretch scales an
            // icon up or down to 40 pixels.
            RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.None);
            icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
            iconFrame.Children.Add(icon);

            // Top-centre alignment makes the badge sit over the upper edge of the icon frame.
            var narrowBadgeHost = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The "narrow" class is left for styles to show or hide this copy of the badge; the
            // wide layout has its own copy bound to the same HasUnseenNews and BadgeText.
            narrowBadgeHost.Classes.Add("narrow");
            iconCell.Children.Add(narrowBadgeHost);

            var narrowBadge = new Border();
            narrowBadge.Classes.Add("badge");
            narrowBadge.Bind(Visual.IsVisibleProperty, new Binding("HasUnseenNews"));
            narrowBadgeHost.Child = narrowBadge;

            var narrowBadgeText = new TextBlock { FontSize = 9 };
            narrowBadgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            narrowBadge.Child = narrowBadgeText;

            // With a 6-pixel right margin in the 56-pixel cell, the dot spans x 40 to 50. It
            // therefore overlaps the frame, which ends at 48, at its lower-right corner.
            var narrowDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 6, 6),
            };
            narrowDot.Classes.Add("dot");
            narrowDot.Classes.Add("narrow");
            BindStatusClasses(narrowDot);
            iconCell.Children.Add(narrowDot);

            // The star column holds the title. The 8-pixel right margin keeps it clear of the wide
            // panel.
            var name = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(4, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            name.Classes.Add("gname");
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Title"));
            row.Children.Add(name);

            // If styles hide this panel, the Auto column shrinks to zero width and the name column
            // takes that space.
            var wide = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            wide.Classes.Add("gwide");
            Grid.SetColumn(wide, 2);
            row.Children.Add(wide);

            var wideBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
            wideBadge.Classes.Add("badge");
            wideBadge.Bind(Visual.IsVisibleProperty, new Binding("HasUnseenNews"));
            wide.Children.Add(wideBadge);

            var wideBadgeText = new TextBlock { FontSize = 10 };
            wideBadgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            wideBadge.Child = wideBadgeText;

            var wideDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            wideDot.Classes.Add("dot");
            BindStatusClasses(wideDot);
            wide.Children.Add(wideDot);

            // Nothing shows real data until the caller sets the row's DataContext.
            return row;
        }

        private static void BindStatusClasses(StyledElement dot)
        {
            // Both classes are bound from the same Dot value, so styles choose the dot colour
            // per status; a status matching neither converter leaves the dot with only its base
            // "dot" class.
            dot.BindClass("installed", new Binding("Dot") { Converter = ViewModels.Converters.IsInstalled }, null);
            dot.BindClass("update", new Binding("Dot") { Converter = ViewModels.Converters.IsUpdate }, null);
        }

        /// <summary>
        /// Returns null when there is no running application, when the key is missing for the
        /// current theme variant, or when the found value is not a brush. A null brush leaves that
        /// fill empty. The brush is read once and is not tracked afterwards.
        /// </summary>
        private static IBrush? Resource(string key) =>
            Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
                ? value as IBrush
                : null;
    }
}
