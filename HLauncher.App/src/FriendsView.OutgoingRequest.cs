/*
 * Builds, in code, the row shown for one outgoing friend request: a 32-pixel round avatar, the
 * person's name and a cancel button, laid out in a three-column grid. The avatar and name bind by
 * path to whatever data context the row receives (Initial, Picture, HasPicture, FramePicture,
 * Name). The button's label comes through CreateRootBinding, and its click is routed to OnCancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace HLauncher.App;

public partial class FriendsView : UserControl
{
    private Control BuildOutgoingRequest()
    {
        // The two Auto columns size to the avatar and the button, so the star column in the middle
        // takes all remaining width. That lets a long name trim with an ellipsis instead of
        // pushing the button out of view.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, 6),
        };

        var glyph = new TextBlock { FontSize = 14 };
        glyph.Bind(TextBlock.TextProperty, new Binding("Initial"));

        var avatarBackground = new Border
        {
            CornerRadius = new CornerRadius(16),
            Child = glyph,
        };
        avatarBackground.Classes.Add("avatar");

        var avatar = new Image
        {
            Width = 32,
            Height = 32,
            Clip = new EllipseGeometry { Rect = new Rect(0, 0, 32, 32) },
        };
        avatar.Bind(Image.SourceProperty, new Binding("Picture"));
        avatar.Bind(Visual.IsVisibleProperty, new Binding("HasPicture"));

        var overlay = new Image
        {
            Width = 32,
            Height = 32,
        };
        // The overlay has no visibility binding, so it is drawn over the avatar whenever
        // FramePicture yields an image.
        overlay.Bind(Image.SourceProperty, new Binding("FramePicture"));

        // Children are drawn in order, later ones on top: the letter background first, then the
        // picture over it when HasPicture is true, then the overlay.
        var avatarPanel = new Panel
        {
            Width = 32,
            Height = 32,
            Children = { avatarBackground, avatar, overlay },
        };
        row.Children.Add(avatarPanel);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Classes.Add("setlabel");
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var cancel = new Button();
        cancel.Classes.Add("nav");
        Grid.SetColumn(cancel, 2);
        cancel.Bind(ContentControl.ContentProperty, CreateRootBinding("CancelText"));
        cancel.Click += OnCancel;
        row.Children.Add(cancel);

        return row;
    }
}
