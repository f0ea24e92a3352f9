/*
 * Builds in code the layout for one incoming friend request: a round avatar, the sender's name,
 * and Accept and Decline buttons. Bindings without a source read the DataContext that the returned
 * control inherits, while the button labels read the view's own DataContext.
 */
namespace HLauncher.App;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class FriendsView : UserControl
{
    /// <summary>
    /// Creates a new control tree on every call, so no controls are shared between requests.
    /// </summary>
    private Control BuildIncomingRequest()
    {
        var initials = new TextBlock { FontSize = 14 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initial"));

        // With a corner radius of 16 inside the 32×32 panel, the border becomes a circle behind
        // the initials.
        var avatarBorder = new Border
        {
            Classes = { "avatar" },
            CornerRadius = new CornerRadius(16, 16, 16, 16),
            Child = initials
        };

        var avatarImage = new Image
        {
            Width = 32,
            Height = 32,
            Clip = new EllipseGeometry { Rect = new Rect(0, 0, 32, 32) }
        };
        avatarImage.Bind(Image.SourceProperty, new Binding("Picture"));
        // When HasPicture is false the picture is hidden, so the initials underneath show.
        avatarImage.Bind(Visual.IsVisibleProperty, new Binding("HasPicture"));

        var frameImage = new Image { Width = 32, Height = 32 };
        frameImage.Bind(Image.SourceProperty, new Binding("FramePicture"));

        // A Panel draws its children on top of each other in the order they are added: initials,
        // then picture, then frame.
        var avatarPanel = new Panel { Width = 32, Height = 32 };
        avatarPanel.Children.Add(avatarBorder);
        avatarPanel.Children.Add(avatarImage);
        avatarPanel.Children.Add(frameImage);

        var nameLabel = new TextBlock
        {
            Classes = { "setlabel" },
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameLabel.Bind(TextBlock.TextProperty, new Binding("Name"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(avatarPanel);
        header.Children.Add(nameLabel);

        var acceptButton = new Button
        {
            Classes = { "nav", "hlaccent" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // Setting Source to this makes the path read the view's DataContext, not the request's, so
        // every request shows the same label text.
        acceptButton.Bind(ContentControl.ContentProperty, new Binding("DataContext.AcceptText") { Source = this });
        acceptButton.Click += OnAccept;

        var declineButton = new Button
        {
            Classes = { "nav" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // The Accept button stays in column 0, and "*,*" gives both buttons equal width.
        Grid.SetColumn(declineButton, 1);
        declineButton.Bind(ContentControl.ContentProperty, new Binding("DataContext.DeclineText") { Source = this });
        declineButton.Click += OnDecline;

        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        buttons.Children.Add(acceptButton);
        buttons.Children.Add(declineButton);

        // The bottom margin of 8 keeps stacked requests apart.
        var root = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        root.Children.Add(header);
        root.Children.Add(buttons);
        return root;
    }
}
