namespace HLauncher.App;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

public partial class App : Application
{
    /// <summary>
    /// Runs in order: resources first, because Res() and the aliases below copy the brush object
    /// stored at that moment. Replacing a key after its styles are built changes nothing already
    /// styled.
    /// </summary>
    private static void Populate(App target)
    {
        // Makes the Fluent theme use its dark dictionaries, so controls not restyled here still
        // match the dark palette.
        target.RequestedThemeVariant = ThemeVariant.Dark;

        var resources = target.Resources;
        resources["text-font"] = new FontFamily("avares://LormeRex.App/Assets/Fonts/#Manrope, $Default");
        resources["display-font"] = new FontFamily("avares://LormeRex.App/Assets/Fonts/#Sora, $Default");
        // This and the other capitalised keys below carry names the Fluent theme looks up.
        // Defining them in the application's resources puts these values in place of its own.
        resources["ContentControlThemeFontFamily"] = resources["text-font"];
        resources["bg"] = new ImmutableSolidColorBrush(0xFF09132D);
        resources["surface"] = new ImmutableSolidColorBrush(0xFF161628);
        resources["surface-2"] = new ImmutableSolidColorBrush(0xFF25252B);
        resources["hover"] = new ImmutableSolidColorBrush(0xFF2D353B);
        resources["line"] = new ImmutableSolidColorBrush(0xFF464D75);
        resources["line-2"] = new ImmutableSolidColorBrush(0xFF5C6778);
        resources["line-3"] = new ImmutableSolidColorBrush(0xFFD68AF7);
        resources["accent"] = new ImmutableSolidColorBrush(0xFF7AB4FF);
        resources["accent-hover"] = new ImmutableSolidColorBrush(0xFF8CC0FF);
        resources["accent-2"] = new ImmutableSolidColorBrush(0xFF7B06EC);
        resources["accent-2-hover"] = new ImmutableSolidColorBrush(0xFF94D7EF);
        resources["accent-3"] = new ImmutableSolidColorBrush(0xFFFFB629);
        resources["accent-fill"] = new ImmutableSolidColorBrush(0xFFE826A0);
        resources["accent-fill-hover"] = new ImmutableSolidColorBrush(0xFFF59F4B);
        resources["on-accent"] = new ImmutableSolidColorBrush(0xFF21263C);
        resources["text"] = new ImmutableSolidColorBrush(0xFFF3EEF5);
        resources["text-2"] = new ImmutableSolidColorBrush(0xFFA8CFAF);
        resources["text-3"] = new ImmutableSolidColorBrush(0xFF71CAA5);
        resources["muted"] = new ImmutableSolidColorBrush(0xFF99B4A3);
        resources["success"] = new ImmutableSolidColorBrush(0xFF9FF007);
        resources["warn"] = new ImmutableSolidColorBrush(0xFFD1ABB3);
        resources["danger"] = new ImmutableSolidColorBrush(0xFFF89509);
        resources["error-text"] = new ImmutableSolidColorBrush(0xFFFFA558);
        // Aliases hold the same brush instance as their source, not a link to the key. Reassigning
        // "accent" later leaves "strip-info" on the old brush.
        resources["strip-info"] = resources["accent"];
        resources["strip-warn"] = resources["warn"];
        resources["warn-text"] = resources["error-text"];
        resources["strip-problem"] = new ImmutableSolidColorBrush(0x471BF100);
        resources["card"] = new ImmutableSolidColorBrush(0x0AC10F10);
        resources["glass"] = new ImmutableSolidColorBrush(0x0B67AD18);
        resources["glass-soon"] = new ImmutableSolidColorBrush(0x470BD340);
        resources["glass-hover"] = new ImmutableSolidColorBrush(0x0C1801F0);
        resources["danger-glass"] = new ImmutableSolidColorBrush(0x08333520);
        resources["bg-veil"] = new ImmutableSolidColorBrush(0x91313FE2);
        resources["close-hover"] = new ImmutableSolidColorBrush(0x55000000);
        resources["OverlayCornerRadius"] = new CornerRadius(12, 12, 12, 12);
        resources["MenuFlyoutPresenterBackground"] = new ImmutableSolidColorBrush(0xFF33344F);
        resources["MenuFlyoutPresenterBorderBrush"] = new ImmutableSolidColorBrush(0xFF161628);
        resources["MenuFlyoutItemForeground"] = resources["text"];
        resources["MenuFlyoutItemForegroundPointerOver"] = resources["accent"];
        resources["MenuFlyoutItemForegroundPressed"] = resources["accent"];
        resources["MenuFlyoutItemForegroundDisabled"] = resources["muted"];
        resources["MenuFlyoutItemBackgroundPointerOver"] = resources["danger-glass"];
        resources["MenuFlyoutItemBackgroundPressed"] = resources["danger-glass"];
        resources["ComboBoxDropDownBackground"] = resources["surface-2"];
        resources["ComboBoxDropDownBorderBrush"] = resources["line-3"];
        resources["ToolTipBackground"] = resources["surface-2"];
        resources["ToolTipBorderBrush"] = resources["line-3"];
        resources["ToolTipForeground"] = resources["text"];
        resources["TextControlBorderBrushFocused"] = resources["accent"];
        resources["TextControlBorderBrushPointerOver"] = resources["accent-hover"];
        resources["TextControlBorderBrush"] = resources["line-3"];
        resources["TextControlBackground"] = resources["surface-2"];
        resources["TextControlBackgroundPointerOver"] = resources["hover"];
        resources["TextControlBackgroundFocused"] = resources["hover"];
        resources["TextControlPlaceholderForeground"] = resources["muted"];
        resources["TextControlPlaceholderForegroundPointerOver"] = resources["muted"];
        resources["TextControlPlaceholderForegroundFocused"] = resources["muted"];

        // Reads the value at once, not as a dynamic resource, so a key must be filled above before
        // any rule uses it.
        object? Res(string key) => resources[key];

        var styles = target.Styles;
        // Added first: Avalonia lets later matching styles win, so every rule below can override
        // the Fluent defaults.
        styles.Add(new FluentTheme());

        // Set on Window so TextBlocks and other inheriting text pick up the font without their own
        // setter.
        styles.Add(Rule(Type<Window>(),
            new Setter(TemplatedControl.FontFamilyProperty, Res("text-font"))));
        styles.Add(Rule(Type<TextBlock>().Class("display"),
            new Setter(TextBlock.FontFamilyProperty, Res("display-font")),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold)));

        // Template part names here and below must match the Fluent templates. If one is renamed,
        // the rule matches nothing and fails silently.
        styles.Add(Rule(Type<MenuFlyoutPresenter>().Template().OfType(typeof(Border)).Name("LayoutRoot"),
            new Setter(Decorator.PaddingProperty, new Thickness(4, 4, 4, 4))));
        styles.Add(Rule(Type<MenuFlyoutPresenter>().Template().OfType(typeof(ItemsPresenter)).Name("PART_ItemsPresenter"),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0))));
        styles.Add(Rule(Type<MenuItem>(),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(Layoutable.MinWidthProperty, 200d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
            new Setter(TemplatedControl.BorderBrushProperty, Clear())));
        // A class name starting with ':' is read as a pseudo-class, so this follows keyboard focus
        // rather than a class set in markup.
        styles.Add(Rule(Type<MenuItem>().Class(":focus-visible"),
            new Setter(TemplatedControl.BorderBrushProperty, Res("accent"))));
        styles.Add(Rule(Type<MenuFlyoutPresenter>().Descendant().OfType(typeof(Separator)),
            new Setter(TemplatedControl.BackgroundProperty, Res("line-2")),
            new Setter(Layoutable.MarginProperty, new Thickness(8, 4, 8, 4))));
        // The "danger" rules target the header presenter and layout root. Those template parts are
        // where the Fluent MenuItem paints its text and background.
        styles.Add(Rule(Type<MenuItem>().Class("danger").Template().OfType(typeof(ContentPresenter)).Name("PART_HeaderPresenter"),
            new Setter(ContentPresenter.ForegroundProperty, Res("error-text"))));
        // Selected and pressed share "danger-glass", so the danger colour holds under both pointer
        // and keyboard navigation.
        styles.Add(Rule(Type<MenuItem>().Class("danger").Class(":selected").Template().OfType(typeof(Border)).Name("PART_LayoutRoot"),
            new Setter(Border.BackgroundProperty, Res("danger-glass"))));
        styles.Add(Rule(Type<MenuItem>().Class("danger").Class(":disabled").Template().OfType(typeof(ContentPresenter)).Name("PART_HeaderPresenter"),
            new Setter(ContentPresenter.ForegroundProperty, Res("muted"))));
        styles.Add(Rule(Type<MenuItem>().Class("danger").Class(":pressed").Template().OfType(typeof(Border)).Name("PART_LayoutRoot"),
            new Setter(Border.BackgroundProperty, Res("danger-glass"))));

        // A radius of 999 is clamped to half the control's size and gives a pill at any height.
        // For example, a 52-high button gets 26.
        styles.Add(Rule(Type<Button>().Class("primary"),
            new Setter(TemplatedControl.BackgroundProperty, Res("accent-fill")),
            new Setter(TemplatedControl.ForegroundProperty, Res("on-accent")),
            new Setter(TemplatedControl.FontSizeProperty, 18d),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            new Setter(Layoutable.MinWidthProperty, 260d),
            new Setter(Layoutable.MinHeightProperty, 52d),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999))));
        // Hover and disabled colours go on the template's ContentPresenter, because the Fluent
        // button template sets them there in those states. A setter on the Button itself would
        // lose.
        styles.Add(Rule(Presenter(Type<Button>().Class("primary").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("accent-fill-hover")),
            new Setter(ContentPresenter.ForegroundProperty, Res("on-accent"))));
        // Pressed feedback scales the button itself, not the presenter, so border and content
        // shrink together.
        styles.Add(Rule(Type<Button>().Class("primary").Class(":pressed"),
            new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))));
        styles.Add(Rule(Presenter(Type<Button>().Class("primary").Class(":disabled")),
            new Setter(ContentPresenter.BackgroundProperty, Res("line")),
            new Setter(ContentPresenter.ForegroundProperty, Res("muted"))));

        styles.Add(Rule(Type<Button>().Class("secondary"),
            new Setter(TemplatedControl.BackgroundProperty, Res("glass")),
            new Setter(TemplatedControl.ForegroundProperty, Res("text")),
            new Setter(TemplatedControl.BorderBrushProperty, Res("line-3")),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
            new Setter(Layoutable.MinWidthProperty, 132d),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 8, 18, 8)),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Layoutable.MarginProperty, new Thickness(5, 5, 5, 5))));
        styles.Add(Rule(Presenter(Type<Button>().Class("secondary").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("glass-hover")),
            new Setter(ContentPresenter.BorderBrushProperty, Res("accent")),
            new Setter(ContentPresenter.ForegroundProperty, Res("text"))));
        styles.Add(Rule(Type<Button>().Class("secondary").Class(":pressed"),
            new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))));
        // Must come after the plain "secondary" hover rule. Both match a hovered danger button,
        // and the later one wins.
        styles.Add(Rule(Presenter(Type<Button>().Class("secondary").Class("danger").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("danger-glass")),
            new Setter(ContentPresenter.BorderBrushProperty, Res("danger")),
            new Setter(ContentPresenter.ForegroundProperty, Res("error-text"))));

        styles.Add(Rule(Type<Border>().Class("soon"),
            new Setter(Layoutable.MarginProperty, new Thickness(5, 5, 5, 5)),
            new Setter(Decorator.PaddingProperty, new Thickness(16, 8, 16, 8)),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Border.BorderBrushProperty, Res("line")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
            new Setter(Border.BackgroundProperty, Res("glass-soon"))));

        styles.Add(Rule(Type<Button>().Class("nav"),
            new Setter(TemplatedControl.BackgroundProperty, Res("surface-2")),
            new Setter(TemplatedControl.ForegroundProperty, Res("text")),
            new Setter(TemplatedControl.BorderBrushProperty, Res("line-2")),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 7, 16, 7)),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        styles.Add(Rule(Presenter(Type<Button>().Class("nav").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("hover")),
            new Setter(ContentPresenter.BorderBrushProperty, Res("accent")),
            new Setter(ContentPresenter.ForegroundProperty, Res("text"))));
        styles.Add(Rule(Type<Button>().Class("nav").Class(":pressed"),
            new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))));
        styles.Add(Rule(Presenter(Type<Button>().Class("nav").Class(":disabled")),
            new Setter(ContentPresenter.BackgroundProperty, Res("surface")),
            new Setter(ContentPresenter.BorderBrushProperty, Res("line")),
            new Setter(ContentPresenter.ForegroundProperty, Res("muted"))));
        // Follows the base "nav" rules so its fill replaces theirs. The transparent border hides
        // the "line-2" outline set above.
        styles.Add(Rule(Type<Button>().Class("nav").Class("hlaccent"),
            new Setter(TemplatedControl.BackgroundProperty, Res("accent-fill")),
            new Setter(TemplatedControl.ForegroundProperty, Res("on-accent")),
            new Setter(TemplatedControl.BorderBrushProperty, Clear()),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)));
        // Needed besides the base "nav" hover rule, which would otherwise paint "hover" and an
        // accent border over the accent fill.
        styles.Add(Rule(Presenter(Type<Button>().Class("nav").Class("hlaccent").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("accent-fill-hover")),
            new Setter(ContentPresenter.BorderBrushProperty, Clear()),
            new Setter(ContentPresenter.ForegroundProperty, Res("on-accent"))));
        styles.Add(Rule(Presenter(Type<Button>().Class("nav").Class("hlaccent").Class(":disabled")),
            new Setter(ContentPresenter.BackgroundProperty, Res("line")),
            new Setter(ContentPresenter.BorderBrushProperty, Clear()),
            new Setter(ContentPresenter.ForegroundProperty, Res("muted"))));

        // Transparent background, but still pill-shaped, so the hover fill below shows as a
        // rounded chip.
        styles.Add(Rule(Type<Button>().Class("link"),
            new Setter(TemplatedControl.BackgroundProperty, Clear()),
            new Setter(TemplatedControl.ForegroundProperty, Res("accent")),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
            new Setter(Layoutable.MinHeightProperty, 32d),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
        styles.Add(Rule(Presenter(Type<Button>().Class("link").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("hover")),
            new Setter(ContentPresenter.ForegroundProperty, Res("accent-hover"))));

        styles.Add(Rule(Type<TextBox>(),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
            new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));

        styles.Add(Rule(Type<Border>().Class("tabs"),
            new Setter(Border.BackgroundProperty, Res("bg")),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Decorator.PaddingProperty, new Thickness(4, 4, 4, 4)),
            new Setter(Border.BorderBrushProperty, Res("line-2")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
        // Stretch lets tabs share the "tabs" border's width evenly when their container allows it.
        styles.Add(Rule(Type<Button>().Class("tab"),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(TemplatedControl.BackgroundProperty, Clear()),
            new Setter(TemplatedControl.ForegroundProperty, Res("text-3")),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        styles.Add(Rule(Presenter(Type<Button>().Class("tab").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("hover")),
            new Setter(ContentPresenter.ForegroundProperty, Res("text"))));
        // Selected state is the "on" class set by code, not a pseudo-class. Toggling the class
        // restyles the tab.
        styles.Add(Rule(Type<Button>().Class("tab").Class("on"),
            new Setter(TemplatedControl.BackgroundProperty, Res("accent-fill")),
            new Setter(TemplatedControl.ForegroundProperty, Res("on-accent"))));
        styles.Add(Rule(Presenter(Type<Button>().Class("tab").Class("on").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("accent-fill-hover")),
            new Setter(ContentPresenter.ForegroundProperty, Res("on-accent"))));
        styles.Add(Rule(Type<Button>().Class("tab").Class(":pressed"),
            new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)"))));
        // "top" tabs keep a one-pixel transparent border. This way the accent border of the "on"
        // state below doesn't change their size.
        styles.Add(Rule(Type<Button>().Class("tab").Class("top"),
            new Setter(Layoutable.MinWidthProperty, 128d),
            new Setter(Layoutable.MinHeightProperty, 40d),
            new Setter(TemplatedControl.BorderBrushProperty, Clear()),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
        // Placed after the generic "tab on" rules so these values win over the accent fill for top
        // tabs.
        styles.Add(Rule(Type<Button>().Class("tab").Class("top").Class("on"),
            new Setter(TemplatedControl.BackgroundProperty, Res("hover")),
            new Setter(TemplatedControl.ForegroundProperty, Res("text")),
            new Setter(TemplatedControl.BorderBrushProperty, Res("accent"))));
        // Repeats the "on" colours under hover. Otherwise the generic "tab on" hover rule would
        // apply its fill.
        styles.Add(Rule(Presenter(Type<Button>().Class("tab").Class("top").Class("on").Class(":pointerover")),
            new Setter(ContentPresenter.BackgroundProperty, Res("hover")),
            new Setter(ContentPresenter.ForegroundProperty, Res("text")),
            new Setter(ContentPresenter.BorderBrushProperty, Res("accent"))));

        // SwitchKnobBounds, SwitchKnobOn, NormalRectangle and CheckGlyph are names from the Fluent
        // templates, and the rules depend on them staying the same.
        styles.Add(Rule(Type<ToggleSwitch>().Class(":checked").Template().OfType(typeof(Border)).Name("SwitchKnobBounds"),
            new Setter(Border.BackgroundProperty, Res("accent")),
            new Setter(Border.BorderBrushProperty, Res("accent"))));
        styles.Add(Rule(Type<ToggleSwitch>().Class(":checked").Class(":pointerover").Template().OfType(typeof(Border)).Name("SwitchKnobBounds"),
            new Setter(Border.BackgroundProperty, Res("accent-hover"))));
        styles.Add(Rule(Type<ToggleSwitch>().Class(":checked").Template().OfType(typeof(Ellipse)).Name("SwitchKnobOn"),
            new Setter(Shape.FillProperty, Res("on-accent"))));
        styles.Add(Rule(Type<CheckBox>().Class(":checked").Template().OfType(typeof(Border)).Name("NormalRectangle"),
            new Setter(Border.BackgroundProperty, Res("accent")),
            new Setter(Border.BorderBrushProperty, Res("accent"))));
        styles.Add(Rule(Type<CheckBox>().Class(":checked").Class(":pointerover").Template().OfType(typeof(Border)).Name("NormalRectangle"),
            new Setter(Border.BackgroundProperty, Res("accent-hover")),
            new Setter(Border.BorderBrushProperty, Res("accent-hover"))));
        // Fully qualified because Path alone would clash with System.IO.Path.
        styles.Add(Rule(Type<CheckBox>().Class(":checked").Template().OfType(typeof(Avalonia.Controls.Shapes.Path)).Name("CheckGlyph"),
            new Setter(Shape.FillProperty, Res("on-accent"))));

        styles.Add(Rule(Type<ProgressBar>(),
            new Setter(TemplatedControl.ForegroundProperty, Res("accent")),
            new Setter(TemplatedControl.BackgroundProperty, Res("line")),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999))));

        styles.Add(Rule(Type<Border>().Class("setcard"),
            new Setter(Border.BackgroundProperty, Res("surface-2")),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(16, 16, 16, 16)),
            new Setter(Decorator.PaddingProperty, new Thickness(16, 14, 16, 14)),
            new Setter(Border.BorderBrushProperty, Res("line")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
        styles.Add(Rule(Type<TextBlock>().Class("sethead"),
            new Setter(TextBlock.FontSizeProperty, 11d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.ForegroundProperty, Res("accent")),
            new Setter(TextBlock.LetterSpacingProperty, 1.6)));
        styles.Add(Rule(Type<TextBlock>().Class("field"),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            new Setter(TextBlock.ForegroundProperty, Res("muted"))));
        styles.Add(Rule(Type<TextBlock>().Class("setlabel"),
            new Setter(TextBlock.FontSizeProperty, 14d),
            new Setter(TextBlock.ForegroundProperty, Res("text")),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));
        styles.Add(Rule(Type<TextBlock>().Class("sethint"),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.ForegroundProperty, Res("muted")),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        styles.Add(Rule(Type<Border>().Class("avatar"),
            new Setter(Border.BackgroundProperty, Res("hover")),
            new Setter(Border.BorderBrushProperty, Res("line-3")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
        // Descendant selectors reach any TextBlock placed inside, however deeply it is nested.
        styles.Add(Rule(Type<Border>().Class("avatar").Descendant().OfType(typeof(TextBlock)),
            new Setter(TextBlock.FontFamilyProperty, Res("display-font")),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            new Setter(TextBlock.ForegroundProperty, Res("accent")),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        styles.Add(Rule(Type<Border>().Class("badge"),
            new Setter(Border.BackgroundProperty, Res("accent-fill")),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Decorator.PaddingProperty, new Thickness(5, 1, 5, 1))));
        styles.Add(Rule(Type<Border>().Class("badge").Descendant().OfType(typeof(TextBlock)),
            new Setter(TextBlock.ForegroundProperty, Res("on-accent")),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold)));

        styles.Add(Rule(Type<Border>().Class("tag"),
            new Setter(Border.BackgroundProperty, Res("surface-2")),
            new Setter(Border.BorderBrushProperty, Res("line-3")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999)),
            new Setter(Decorator.PaddingProperty, new Thickness(10, 2, 10, 2))));
        styles.Add(Rule(Type<Border>().Class("tag").Descendant().OfType(typeof(TextBlock)),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.ForegroundProperty, Res("text-2"))));
        styles.Add(Rule(Type<Border>().Class("tag").Class("hero"),
            new Setter(Border.BorderBrushProperty, Res("accent"))));
        styles.Add(Rule(Type<Border>().Class("tag").Class("hero").Descendant().OfType(typeof(TextBlock)),
            new Setter(TextBlock.ForegroundProperty, Res("accent"))));
    }

    /// <summary>
    /// Starts a fresh selector chain matching the exact style key. Subclasses with their own style
    /// key are not matched.
    /// </summary>
    private static Selector Type<T>() => Selectors.OfType(null, typeof(T));

    /// <summary>
    /// Narrows a control selector to the ContentPresenter inside its template.
    /// </summary>
    private static Selector Presenter(Selector owner) => owner.Template().OfType(typeof(ContentPresenter));

    /// <summary>
    /// A new transparent brush on each call. A concrete value, unlike leaving the property unset,
    /// overrides the theme's brush.
    /// </summary>
    private static ImmutableSolidColorBrush Clear() => new ImmutableSolidColorBrush(Colors.Transparent);

    /// <summary>
    /// Builds one style from a selector and its setters, added in the order given.
    /// </summary>
    private static Style Rule(Selector selector, params Setter[] setters)
    {
        var style = new Style { Selector = selector };
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }
}
