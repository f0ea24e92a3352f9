/*
 * Builds the row shown for one blocked user: an avatar stack, the user's name and an unblock
 * button, arranged in a three-column grid. Every visible value comes from a binding rather than
 * being set directly. The button's click is handled by OnUnblock.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia;

namespace HLauncher.App;

public partial class FriendsView : UserControl
{
    private Control BuildBlockedUserItem()
    {
        // The avatar column is auto-sized, the name takes the remaining width, and the button
        // column fits its content. The bottom margin separates stacked rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var avatar = new Panel { Width = 32, Height = 32 };

        // A corner radius of 16 on a 32-pixel box makes the initials background a circle.
        var initialsBorder = new Border { CornerRadius = new CornerRadius(16) };
        initialsBorder.Classes.Add("avatar");
        var initials = new TextBlock { FontSize = 14 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initial"));
        initialsBorder.Child = initials;
        avatar.Children.Add(initialsBorder);

        // The ellipse clip at 0,0,32,32 crops the photo to the same circle.
        var photo = new Image
        {
            Width = 32,
            Height = 32,
            Clip = new EllipseGeometry { Rect = new Rect(0, 0, 32, 32) }
        };
        photo.Bind(Image.SourceProperty, new Binding("Picture"));
        photo.Bind(Visual.IsVisibleProperty, new Binding("HasPicture"));
        // Panel children draw in the order added: the photo covers the initials only while
        // HasPicture is true, and the frame always sits on top.
        avatar.Children.Add(photo);

        var frame = new Image { Width = 32, Height = 32 };
        frame.Bind(Image.SourceProperty, new Binding("FramePicture"));
        avatar.Children.Add(frame);

        grid.Children.Add(avatar);

        // NoWrap with CharacterEllipsis keeps a long name on one line and trims it inside the star
        // column.
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Classes.Add("setlabel");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var unblock = new Button();
        Grid.SetColumn(unblock, 2);
        unblock.Classes.Add("nav");
        // The button text uses CreateRootBinding, while the item fields use a plain Binding.
        unblock.Bind(ContentControl.ContentProperty, CreateRootBinding("UnblockText"));
        unblock.Click += OnUnblock;
        grid.Children.Add(unblock);

        // The grid sets no data context of its own, so Initial, Picture, HasPicture, FramePicture
        // and Name resolve against whatever context it receives.
        return grid;
    }
}
