/*
 * Builds news views in code: two items-panel templates (a one-row grid and a wrapping panel) and
 * two item templates (a compact clickable card and a full article entry). Both item templates
 * accept any object and bind by property name, so an item needs Tag and Title, plus SpokenName and
 * Foot for the card or Date and Body for the full entry. Brushes come from the "muted" and
 * "text-2" resources each time a template is built; if a resource is absent or not a brush,
 * Foreground is set to null.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Layout;

namespace HLauncher.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rows = 1 puts every item in one row of equal-width columns, so three cards each get a third
    /// of the width.
    /// </summary>
    ITemplate<Panel?> CreateSingleRowPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    IDataTemplate CreateNewsCardTemplate() =>
        new FuncDataTemplate<object>((item, _) =>
        {
            var card = new Button();
            card.Classes.Add("newscard");
            // The empty-path binding sets Tag to the item itself, which lets OnNewsCard recover
            // the clicked item from the sender.
            card.Bind(Control.TagProperty, new Binding());
            card.Click += OnNewsCard;
            // The button's content is a grid rather than text, so its accessible name comes from
            // the item's SpokenName.
            card.Bind(AutomationProperties.NameProperty, new Binding("SpokenName"));

            // Auto,*,Auto keeps the tag at the top and the footer at the bottom, with the title
            // taking whatever height is left.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 6
            };
            card.Content = grid;

            // Left alignment sizes the tag to its text instead of stretching it across the card.
            var tag = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            tag.Classes.Add("tag");
            var tagText = new TextBlock();
            tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));
            tag.Child = tagText;
            grid.Children.Add(tag);

            // MaxLines and the ellipsis limit long titles to two lines so cards keep a steady
            // height.
            var title = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var date = new TextBlock
            {
                FontSize = 12,
                Foreground = this.FindResource("muted") as IBrush
            };
            Grid.SetRow(date, 2);
            date.Bind(TextBlock.TextProperty, new Binding("Foot"));
            grid.Children.Add(date);

            return card;
        });

    IDataTemplate CreateNewsItemTemplate() =>
        new FuncDataTemplate<object>((item, _) =>
        {
            // The bottom margin of 12 separates stacked entries.
            var card = new Border { Margin = new Thickness(0, 0, 0, 12) };
            card.Classes.Add("setcard");

            var stack = new StackPanel { Spacing = 8 };
            card.Child = stack;

            // The tag keeps its natural width, and the star column gives the date the rest of the
            // row, where it sits on the right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            stack.Children.Add(header);

            var tag = new Border();
            tag.Classes.Add("tag");
            var tagText = new TextBlock();
            tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));
            tag.Child = tagText;
            header.Children.Add(tag);

            var date = new TextBlock
            {
                FontSize = 12,
                Foreground = this.FindResource("muted") as IBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(date, 1);
            date.Bind(TextBlock.TextProperty, new Binding("Date"));
            header.Children.Add(date);

            var title = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            stack.Children.Add(title);

            var body = new TextBlock
            {
                FontSize = 14,
                Foreground = this.FindResource("text-2") as IBrush,
                TextWrapping = TextWrapping.Wrap
            };
            body.Bind(TextBlock.TextProperty, new Binding("Body"));
            stack.Children.Add(body);

            return card;
        });

    /// <summary>
    /// Items flow left to right and wrap onto new rows when the width runs out.
    /// </summary>
    ITemplate<Panel?> CreateWrapPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());
}
