/*
 * Styles for the view style classes are built in code rather than markup. The constructor calls
 * Set once per rule, and Set turns a selector and its property-value pairs into one Style appended
 * to this collection, so call order is also application order. The selector helpers Of, Text and
 * Class chain classes onto an exact or derived type, and RailItemPresenter reaches into the rail
 * item's template. R wraps a resource key so that every colour and theme size stays a lookup
 * instead of a fixed value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelvoLor.Desktop;

/// <summary>
/// The styles of the style classes the views set. Colours and sizes come from the theme resources,
/// so they follow the light and dark variants. Later styles win over earlier ones of the same
/// weight, so the specific ones (own bubble, failed) come after the general ones.
/// </summary>
internal sealed class AppStyles : Styles
{
    public AppStyles()
    {
        // Avatars and dots: the fill comes from the view; the initials sit centred in white.
        Set(Of<Border>("avatar").Child().OfType<TextBlock>(), (TextBlock.ForegroundProperty, R("OnAccentBrush")),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // The width and height of 12 with a corner radius of 6 (half of 12) make the dot a circle.
        // Its 2-pixel ring takes the rail background brush, which sets it off from the avatar it
        // sits on at the bottom right.
        Set(Of<Border>("availabilityDot"), (Layoutable.WidthProperty, 12d), (Layoutable.HeightProperty, 12d),
            (Border.CornerRadiusProperty, new CornerRadius(6)), (Border.BorderThicknessProperty, new Thickness(2)),
            (Border.BorderBrushProperty, R("RailBackgroundBrush")), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom));
        // Same shape rule as the availability dot at 10 with radius 5, but filled with the accent,
        // ringed more thinly, and pinned to the top right.
        Set(Of<Border>("updateDot"), (Layoutable.WidthProperty, 10d), (Layoutable.HeightProperty, 10d),
            (Border.CornerRadiusProperty, new CornerRadius(5)), (Border.BackgroundProperty, R("AccentBrush")),
            (Border.BorderThicknessProperty, new Thickness(1.5)), (Border.BorderBrushProperty, R("RailBackgroundBrush")),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top));
        Set(Of<Border>("presence"), (Border.BorderThicknessProperty, new Thickness(2)), (Border.BorderBrushProperty, R("SurfaceBrush")),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom));
        // A minimum width of 16, a height of 16 and a radius of 8 make a one-digit count a circle.
        // A count such as 128 grows wider than 16, and with the 4-pixel side padding the badge
        // becomes a pill instead of clipping.
        Set(Of<Border>("badge"), (Border.BackgroundProperty, R("RailBadgeBrush")), (Border.CornerRadiusProperty, new CornerRadius(8)),
            (Layoutable.MinWidthProperty, 16d), (Layoutable.HeightProperty, 16d), (Border.PaddingProperty, new Thickness(4, 0)));
        // Targets only a TextBlock that is the badge's direct child, so text nested deeper inside
        // a badge keeps its own look.
        Set(Of<Border>("badge").Child().OfType<TextBlock>(), (TextBlock.ForegroundProperty, R("OnAccentBrush")),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // Matches only a badge that carries both classes, and adds to the general badge style
        // above. The negative top and right margins (-6 and -10) push it past the top-right corner
        // of its slot.
        Set(Of<Border>("badge", "onRail"), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top), (Layoutable.MarginProperty, new Thickness(0, -6, -10, 0)));

        // The rail: section items centred, the selected one filled with the accent.
        Set(Of<ListBox>("rail"), (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.PaddingProperty, new Thickness(0)));
        // The zero minimum height replaces the theme's, so the item height comes only from the 2
        // and 8 padding and its content.
        Set(Of<ListBox>("rail").Descendant().OfType<ListBoxItem>(), (Layoutable.MarginProperty, new Thickness(6, 2)),
            (TemplatedControl.PaddingProperty, new Thickness(2, 8)), (Layoutable.MinHeightProperty, 0d),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center), (TextElement.ForegroundProperty, R("RailForegroundBrush")));
        // The base state of the rail item's inner presenter. The transparent background and the
        // 8-pixel radius replace the theme's drawing of the item, and the two state rules below
        // change only the background and foreground.
        Set(RailItemPresenter(null), (ContentPresenter.CornerRadiusProperty, new CornerRadius(8)), (ContentPresenter.BackgroundProperty, Brushes.Transparent),
            (ContentPresenter.ForegroundProperty, R("RailForegroundBrush")));
        Set(RailItemPresenter(":pointerover"), (ContentPresenter.BackgroundProperty, R("RailItemPointerOverBrush")));
        // Comes after the pointer-over rule, so a selected item under the pointer keeps the active
        // brush.
        Set(RailItemPresenter(":selected"), (ContentPresenter.BackgroundProperty, R("RailItemActiveBrush")),
            (ContentPresenter.ForegroundProperty, R("RailForegroundActiveBrush")));
        Set(Of<ListBox>("rail").Descendant().OfType<PathIcon>(), (Layoutable.WidthProperty, 20d), (Layoutable.HeightProperty, 20d));
        // With a maximum width of 60 and character-ellipsis trimming, a label longer than the rail
        // cuts off with an ellipsis instead of widening the rail.
        Set(Text("railLabel"), (TextBlock.FontSizeProperty, 10d), (TextBlock.TextAlignmentProperty, TextAlignment.Center),
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis), (Layoutable.MaxWidthProperty, 60d),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        // Banners and bars.
        Set(Of<Border>("bar"), (Border.PaddingProperty, new Thickness(16, 8)));
        // Only the bottom edge is 1 pixel thick, which draws a single divider line under the
        // banner.
        Set(Of<Border>("errorBanner"), (Border.BackgroundProperty, R("ErrorSubtleBrush")), (Border.BorderBrushProperty, R("ErrorBrush")),
            (Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        Set(Of<Border>("infobar"), (Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        // Adds only colours: a Border needs both infobar and error to match, and its bottom-edge
        // thickness comes from the plain infobar rule above.
        Set(Of<Border>("infobar", "error"), (Border.BackgroundProperty, R("ErrorSubtleBrush")), (Border.BorderBrushProperty, R("ErrorBrush")));
        Set(Of<Border>("infobar", "warn"), (Border.BackgroundProperty, R("WarnSubtleBrush")), (Border.BorderBrushProperty, R("WarnBrush")));
        Set(Of<PathIcon>("error"), (TextElement.ForegroundProperty, R("ErrorBrush")));
        Set(Of<Border>("infoBanner"), (Border.BackgroundProperty, R("InfoSubtleBrush")), (Border.CornerRadiusProperty, new CornerRadius(8)),
            (Border.PaddingProperty, new Thickness(12, 10)));

        // Text.
        Set(Text("title"), (TextBlock.FontSizeProperty, R("FontSizeSubtitle")), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
        Set(Text("large"), (TextBlock.FontSizeProperty, R("FontSizeBodyLarge")), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
        Set(Text("bodyStrong"), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
        Set(Text("itemTitle"), (TextBlock.FontWeightProperty, FontWeight.Medium));
        Set(Text("fileName"), (TextBlock.FontWeightProperty, FontWeight.Medium));
        Set(Text("secondary"), (TextBlock.ForegroundProperty, R("TextSecondaryBrush")));
        Set(Text("kvKey"), (TextBlock.ForegroundProperty, R("TextSecondaryBrush")));
        Set(Text("label"), (TextBlock.ForegroundProperty, R("TextSecondaryBrush")), (TextBlock.FontWeightProperty, FontWeight.Medium),
            (Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)));
        Set(Text("caption"), (TextBlock.FontSizeProperty, R("FontSizeCaption")), (TextBlock.ForegroundProperty, R("TextSecondaryBrush")));
        Set(Text("cannedCategory"), (TextBlock.FontWeightProperty, FontWeight.SemiBold), (Layoutable.MarginProperty, new Thickness(10, 8, 10, 2)));
        Set(Text("senderName"), (TextBlock.FontSizeProperty, R("FontSizeCaption")), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (Layoutable.MarginProperty, new Thickness(2, 0, 0, 2)));
        Set(Text("cardTitle"), (TextBlock.FontSizeProperty, R("FontSizeCaption")), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, R("StatusHandoffBrush")));
        Set(Text("noteBadge"), (TextBlock.FontSizeProperty, R("FontSizeCaption")), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, R("NoteForegroundBrush")), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // meta and noteMeta also mark small icons in the status rows.
        Set(Class("meta"), (TextElement.FontSizeProperty, 11d), (TextElement.ForegroundProperty, R("TextSecondaryBrush")));
        // Class-only selectors carry no type, so these match TextBlocks and icons alike; the icon
        // sizes follow in the PathIcon rules below.
        Set(Class("noteMeta"), (TextElement.FontSizeProperty, R("FontSizeCaption")), (TextElement.ForegroundProperty, R("NoteForegroundBrush")));
        // A PathIcon with meta gets this 12 by 12 size on top of the font size and colour from the
        // untyped meta rule.
        Set(Of<PathIcon>("meta"), (Layoutable.WidthProperty, 12d), (Layoutable.HeightProperty, 12d));
        Set(Of<PathIcon>("noteMeta"), (Layoutable.WidthProperty, 12d), (Layoutable.HeightProperty, 12d));
        Set(Text("failed"), (TextBlock.ForegroundProperty, R("ErrorBrush")));
        Set(Text("fieldError"), (TextBlock.FontSizeProperty, R("FontSizeCaption")), (TextBlock.ForegroundProperty, R("ErrorBrush")));

        // Cards, chips and key-value rows.
        Set(Of<Border>("detailCard"), (Border.BackgroundProperty, R("SurfaceBrush")), (Border.BorderBrushProperty, R("DividerBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(10)), (Border.PaddingProperty, new Thickness(16)));
        Set(Of<Border>("copilotCard"), (Border.BackgroundProperty, R("SurfaceBrush")), (Border.BorderBrushProperty, R("DividerBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(10)), (Border.PaddingProperty, new Thickness(12)));
        Set(Of<StackPanel>("kv"), (StackPanel.SpacingProperty, 8d));
        Set(Of<Border>("ticketValue"), (Border.BackgroundProperty, R("InsetBrush")), (Border.CornerRadiusProperty, new CornerRadius(4)),
            (Border.PaddingProperty, new Thickness(6, 1)), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        Set(Of<Border>("ticketValue").Child().OfType<TextBlock>(), (TextBlock.FontSizeProperty, R("FontSizeCaption")),
            (TextBlock.ForegroundProperty, R("TextSecondaryBrush")));
        Set(Of<Border>("uploadChip"), (Border.BackgroundProperty, R("AttachmentBrush")), (Border.BorderBrushProperty, R("DividerBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(8)), (Border.PaddingProperty, new Thickness(8, 6)));
        Set(Of<Border>("uploadChip", "failed"), (Border.BackgroundProperty, R("ErrorSubtleBrush")), (Border.BorderBrushProperty, R("ErrorBrush")));
        // The marked button gets the subtle accent fill with an accent border. The same marked
        // class on a listRow Border is handled separately below.
        Set(Of<Button>("marked"), (TemplatedControl.BackgroundProperty, R("AccentSubtleBrush")), (TemplatedControl.BorderBrushProperty, R("AccentBrush")));

        // List rows: the button stretches over the row and the row carries the padding.
        Set(Of<Button>("rowButton"), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch), (Button.PaddingProperty, new Thickness(0)),
            (Layoutable.MinHeightProperty, 0d));
        // A transparent background, not none, gives the later marked variant a value to replace.
        Set(Of<Border>("listRow"), (Border.PaddingProperty, new Thickness(10, 8)), (Border.CornerRadiusProperty, new CornerRadius(6)),
            (Border.BackgroundProperty, Brushes.Transparent));
        // Placed after the plain listRow rule, so a marked row's accent brush replaces the
        // transparent background.
        Set(Of<Border>("listRow", "marked"), (Border.BackgroundProperty, R("AccentSubtleBrush")));
        Set(Of<Button>("link"), (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

        // Messages: incoming bubbles on the left, own ones on the right in the accent.
        Set(Of<StackPanel>("message"), (Layoutable.MarginProperty, new Thickness(0, 1)));
        // The last message of a run keeps the 1-pixel top margin but takes 10 at the bottom
        // instead of 1, leaving a gap before the next run.
        Set(Of<StackPanel>("message", "last"), (Layoutable.MarginProperty, new Thickness(0, 1, 0, 10)));
        // Bodies cap at 560 pixels and lean left. The own variant right after overrides only the
        // alignment.
        Set(Of<StackPanel>("messageBody"), (Layoutable.MaxWidthProperty, 560d), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            (StackPanel.SpacingProperty, 2d));
        Set(Of<StackPanel>("messageBody", "own"), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right));
        Set(Of<Border>("bubble"), (Border.BackgroundProperty, R("BubbleOtherBrush")), (Border.CornerRadiusProperty, new CornerRadius(12)),
            (Border.PaddingProperty, new Thickness(12, 8)), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        Set(Of<Border>("bubble", "bot"), (Border.BackgroundProperty, R("AccentSubtleBrush")));
        Set(Of<Border>("bubble", "mention"), (Border.BackgroundProperty, R("AccentSubtleBrush")), (Border.BorderBrushProperty, R("AccentBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)));
        // The own bubble's foreground is set on the Border and inherits down. The descendant
        // TextBlock rule below is still needed, because a TextBlock with its own class colour,
        // such as secondary, would not take the inherited value.
        Set(Of<Border>("bubble", "own"), (Border.BackgroundProperty, R("BubbleOwnBrush")), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            (TextElement.ForegroundProperty, R("BubbleOwnForegroundBrush")));
        // TextBlock's foreground and TextElement's foreground are the same Avalonia property. The
        // later meta and failed rules therefore replace this one for TextBlocks that carry those
        // classes.
        Set(Of<Border>("bubble", "own").Descendant().Is<TextBlock>(), (TextBlock.ForegroundProperty, R("BubbleOwnForegroundBrush")));
        Set(Of<Border>("bubble", "own").Descendant().Class("meta"), (TextElement.ForegroundProperty, R("BubbleOwnMetaBrush")));
        Set(Of<Border>("bubble", "own").Descendant().Class("failed"), (TextElement.ForegroundProperty, R("BubbleOwnForegroundBrush")),
            (TextElement.FontWeightProperty, FontWeight.SemiBold));
        // A removed message stays in the list but dims to 60 percent opacity and turns italic.
        Set(Of<Border>("bubble", "removed"), (Visual.OpacityProperty, 0.6), (TextElement.FontStyleProperty, FontStyle.Italic));
        Set(Of<Border>("dayChip"), (Border.BackgroundProperty, R("InsetBrush")), (Border.CornerRadiusProperty, new CornerRadius(10)),
            (Border.PaddingProperty, new Thickness(10, 2)));
        Set(Of<Border>("note"), (Border.BackgroundProperty, R("NoteBackgroundBrush")), (Border.BorderBrushProperty, R("NoteBorderBrush")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(10)),
            (Border.PaddingProperty, new Thickness(12, 8)), (Layoutable.MarginProperty, new Thickness(0, 4)));
        Set(Of<Border>("handoffCard"), (Border.BackgroundProperty, R("HandoffCardBrush")), (Border.BorderBrushProperty, R("StatusHandoffBrush")),
            (Border.BorderThicknessProperty, new Thickness(3, 0, 0, 0)), (Border.CornerRadiusProperty, new CornerRadius(6)),
            (Border.PaddingProperty, new Thickness(12, 8)), (Layoutable.MarginProperty, new Thickness(0, 6)));
        // The actions of an own message show while the pointer is over it or the button has focus.
        Set(Of<Grid>("ownMessage").Descendant().OfType<Button>().Class("messageActions"), (Visual.OpacityProperty, 0d));
        // Comes after the hidden rule, so hovering anywhere over the own message's Grid raises its
        // action buttons to full opacity. Opacity, unlike IsVisible, keeps the buttons' space, so
        // the row does not shift when they appear.
        Set(Of<Grid>("ownMessage").Class(":pointerover").Descendant().OfType<Button>().Class("messageActions"), (Visual.OpacityProperty, 1d));
        // A button at zero opacity can still take keyboard focus, and this rule shows it while
        // focused even with the pointer elsewhere.
        Set(Of<Button>("messageActions").Class(":focus"), (Visual.OpacityProperty, 1d));

        // The side pane as an overlay over a narrow conversation, and a drop target under a drag.
        Set(Of<Border>("overlay"), (Layoutable.WidthProperty, 360d), (Border.BackgroundProperty, R("SurfaceBrush")),
            (Border.BorderBrushProperty, R("DividerBrush")), (Border.BorderThicknessProperty, new Thickness(1, 0, 0, 0)),
            (Border.BoxShadowProperty, R("CopilotOverlayShadow")));
        Set(Class("dragOver"), (Border.BackgroundProperty, R("AccentSubtleBrush")));
        // The untyped dragOver rule fills any drop target. A Border target also gets the accent
        // edge.
        Set(Of<Border>("dragOver"), (Border.BorderBrushProperty, R("AccentBrush")));
    }

    /// <summary>
    /// Builds one Style per call. The factory ignores the selector it is handed and returns the
    /// given one, the setters are added in the order passed, and Add appends the style after every
    /// earlier one.
    /// </summary>
    private void Set(Selector selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(_ => selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        Add(style);
    }

    /// <summary>
    /// The key is looked up where the style applies, not here, so the value changes when the
    /// resource it names changes.
    /// </summary>
    private static DynamicResourceExtension R(string key) => new(key);

    /// <summary>
    /// Starting from a null selector gives no type test, so any element with the class matches.
    /// </summary>
    private static Selector Class(string name) => ((Selector?)null).Class(name);

    /// <summary>
    /// Is matches TextBlock and any type derived from it. Of uses OfType, which matches the exact
    /// type only.
    /// </summary>
    private static Selector Text(string name) => ((Selector?)null).Is<TextBlock>().Class(name);

    /// <summary>
    /// Each class narrows the selector further, so Of&lt;Border&gt;("infobar", "warn") matches only
    /// an exact Border that carries both classes.
    /// </summary>
    private static Selector Of<T>(params string[] classes) where T : StyledElement
    {
        var selector = ((Selector?)null).OfType<T>();
        foreach (var name in classes)
            selector = selector.Class(name);
        return selector;
    }

    /// <summary>
    /// The pseudo class is tested on the ListBoxItem. Template() then crosses into that item's
    /// control template to its presenter named PART_ContentPresenter, so the rail restyles what the
    /// template draws. A null pseudo class gives the base state.
    /// </summary>
    private static Selector RailItemPresenter(string? pseudoClass)
    {
        var item = Of<ListBox>("rail").Descendant().OfType<ListBoxItem>();
        return (pseudoClass is null ? item : item.Class(pseudoClass)).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");
    }
}
