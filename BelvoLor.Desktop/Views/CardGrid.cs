using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// A one- or two-column card layout that keeps the children's order on screen.
/// </summary>
public sealed class CardGrid : Panel
{
    /// <summary>
    /// Default span is 1. A span of 2 or more fills a whole row when two columns are in use.
    /// </summary>
    public static readonly AttachedProperty<int> SpanProperty =
        AvaloniaProperty.RegisterAttached<CardGrid, Control, int>("Span", 1);

    static CardGrid()
    {
        // A card's span changes how the row packing works out, so the panel must be measured again.
        AffectsParentMeasure<CardGrid>(SpanProperty);
    }

    public static int GetSpan(Control control) => control.GetValue(SpanProperty);

    public static void SetSpan(Control control, int value) => control.SetValue(SpanProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = availableSize.Width;

        // Hidden cards are not measured and take no place in the rows.
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            child.Measure(new Size(CardGridLayout.CardWidth(width, GetSpan(child)), double.PositiveInfinity));
        }

        // With unbounded width, the panel takes the widest visible card's desired width. With no
        // visible cards, it takes 0.
        if (double.IsInfinity(width))
        {
            width = Children.Where(c => c.IsVisible).Select(c => c.DesiredSize.Width).DefaultIfEmpty(0).Max();
        }

        // The measured height comes from the same packing used in arrange, so desired size and
        // final layout agree.
        var (_, height) = CardGridLayout.Arrange(Inputs(), width);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Measure the cards again when the final width gives a different column count than the measured one.
        if (CardGridLayout.Columns(finalSize.Width) != CardGridLayout.Columns(DesiredSize.Width))
        {
            foreach (var child in Children.Where(c => c.IsVisible))
            {
                child.Measure(new Size(CardGridLayout.CardWidth(finalSize.Width, GetSpan(child)), double.PositiveInfinity));
            }
        }

        var (slots, height) = CardGridLayout.Arrange(Inputs(), finalSize.Width);
        for (var i = 0; i < Children.Count; i++)
        {
            // Hidden cards get no slot and are left unarranged.
            if (slots[i] is { } slot)
            {
                Children[i].Arrange(new Rect(slot.X, slot.Y, slot.Width, slot.Height));
            }
        }

        // Reports at least the offered height so the panel fills its slot. Rows still start at the
        // top.
        return new Size(finalSize.Width, Math.Max(height, finalSize.Height));
    }

    private CardInput[] Inputs() => Children.Select(c =>
        new CardInput(c.DesiredSize.Height, GetSpan(c), c.IsVisible)).ToArray();
}
