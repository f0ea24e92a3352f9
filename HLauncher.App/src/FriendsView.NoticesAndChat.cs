/*
 * Builds the notice rows and chat message bubbles in code, creating a fresh control tree for each
 * item. Each row binds to fields of its own item (Unread, Text, When and CanAnswer for notices;
 * Mine, Text and TimeText for messages). The accept and decline labels are instead read from the
 * DataContext of the element named "Root". Clicks go to the OnNoticeOpen, OnNoticeAccept and
 * OnNoticeDecline handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace HLauncher.App;

/// <summary>
/// Code-behind for the Friends view.
/// </summary>
public partial class FriendsView : UserControl
{
    /// <summary>
    /// Template for a single notice row.
    /// </summary>
    internal IDataTemplate NoticeTemplate => new FuncDataTemplate<object>((_, _) => BuildNoticeRow());

    /// <summary>
    /// Template for a single chat message.
    /// </summary>
    internal IDataTemplate MessageTemplate => new FuncDataTemplate<object>((_, _) => BuildMessageBubble());

    /// <summary>
    /// The whole row is a button, so a click on it opens the notice, while the accept and decline
    /// buttons sit inside its content.
    /// </summary>
    private Control BuildNoticeRow()
    {
        var row = new Button { Margin = new Thickness(0, 0, 0, 4) };
        row.Classes.Add("row");
        row.Click += OnNoticeOpen;

        var content = new StackPanel { Spacing = 6 };
        row.Content = content;

        // The Auto column fits the 8-pixel dot, and the title takes the remaining width and wraps.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
        };
        content.Children.Add(header);

        var marker = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = this.FindResource("warn") as IBrush,
        };
        // The dot shows only while the item's Unread is true.
        marker.Bind(Visual.IsVisibleProperty, new Binding("Unread"));
        header.Children.Add(marker);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(title, 1);
        title.Classes.Add("setlabel");
        title.Bind(TextBlock.TextProperty, new Binding("Text"));
        header.Children.Add(title);

        var hint = new TextBlock();
        hint.Classes.Add("sethint");
        hint.Bind(TextBlock.TextProperty, new Binding("When"));
        content.Children.Add(hint);

        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
        };
        // The pair is hidden for notices whose CanAnswer is false. The two star columns split the
        // width evenly.
        actions.Bind(Visual.IsVisibleProperty, new Binding("CanAnswer"));
        content.Children.Add(actions);

        var accept = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        accept.Classes.Add("nav");
        accept.Classes.Add("hlaccent");
        // The item's DataContext is the notice itself, so the label is read from the root
        // element's DataContext instead of the item.
        accept.Bind(ContentControl.ContentProperty, CreateRootBinding("AcceptText"));
        accept.Click += OnNoticeAccept;
        actions.Children.Add(accept);

        var decline = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Decline goes to column 1, while accept stays in the default column 0.
        Grid.SetColumn(decline, 1);
        decline.Classes.Add("nav");
        decline.Bind(ContentControl.ContentProperty, CreateRootBinding("DeclineText"));
        decline.Click += OnNoticeDecline;
        actions.Children.Add(decline);

        return row;
    }

    private Control BuildMessageBubble()
    {
        var container = new Panel { Margin = new Thickness(0, 0, 0, 6) };

        // MaxWidth caps the bubble at 220, so long messages wrap inside it rather than widening
        // it.
        var bubble = new Border
        {
            MaxWidth = 220,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(10),
        };
        bubble.Classes.Add("bubble");
        // Adds the "mine" class while Mine is true, so styles can tell the user's own messages
        // apart.
        bubble.BindClass("mine", new Binding("Mine"), null);
        container.Children.Add(bubble);

        var stack = new StackPanel();
        bubble.Child = stack;

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        stack.Children.Add(text);

        var time = new TextBlock
        {
            FontSize = 11,
            Foreground = this.FindResource("muted") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The time text sits under the message text, right-aligned in the bubble.
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        stack.Children.Add(time);

        return container;
    }

    /// <summary>
    /// For "AcceptText" the path becomes "DataContext.AcceptText", resolved on the element named
    /// "Root" in this view's name scope. The scope is held only through a WeakReference.
    /// </summary>
    private Binding CreateRootBinding(string property) => new Binding("DataContext." + property)
    {
        ElementName = "Root",
        NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this)),
    };
}
