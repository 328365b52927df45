/*
 * Packs cards into rows of one or two columns, giving each visible card a rectangle and returning
 * the total height. Columns picks the column count from the width, and CardWidth gives the width a
 * card is measured at. Arrange walks the cards in order, closing a row when it is full and also
 * around any card whose span covers all columns.
 */
using System;
using System.Collections.Generic;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The column packing policy, kept free of UI types.
/// </summary>
internal static class CardGridLayout
{
    public const double Gap = 24;
    public const double MinValueWidth = 160;
    public const double CardChrome = 158;
    /// <summary>
    /// (158 + 160) * 2 + 24 = 660, so widths of 660 or more give two columns.
    /// </summary>
    public const double TwoColumnWidth = (CardChrome + MinValueWidth) * 2 + Gap;

    /// <summary>
    /// A NaN or infinite width always gives one column.
    /// </summary>
    public static int Columns(double width) =>
        !double.IsNaN(width) && !double.IsInfinity(width) && width >= TwoColumnWidth ? 2 : 1;

    public static double CardWidth(double width, int span)
    {
        var columns = Columns(width);
        // Example: at width 700 there are two columns, so a span-1 card gets (700 - 24) / 2 = 338.
        return columns == 1 || span >= columns ? Math.Max(0, width) : Math.Max(0, (width - Gap) / 2);
    }

    public static (IReadOnlyList<CardSlot?> Slots, double Height) Arrange(IReadOnlyList<CardInput> cards, double width)
    {
        var columns = Columns(width);
        var slots = new CardSlot?[cards.Count];
        var row = new List<int>();
        double y = 0;
        var rows = 0;

        void CloseRow()
        {
            // An empty row adds no gap, so closing twice in a row does nothing.
            if (row.Count == 0)
            {
                return;
            }

            if (rows > 0)
            {
                y += Gap;
            }

            var rowHeight = 0.0;
            foreach (var index in row)
            {
                // Every card in a row takes the height of the row's tallest card.
                rowHeight = Math.Max(rowHeight, cards[index].Height);
            }

            double x = 0;
            foreach (var index in row)
            {
                // Only a card that spans all columns, alone in its row, takes the full width.
                var cardWidth = row.Count != 1 || cards[index].Span < columns && columns != 1
                    ? CardWidth(width, 1)
                    : Math.Max(0, width);
                slots[index] = new CardSlot(x, y, cardWidth, rowHeight);
                x += cardWidth + Gap;
            }

            y += rowHeight;
            rows++;
            row.Clear();
        }

        for (var index = 0; index < cards.Count; index++)
        {
            var card = cards[index];
            if (!card.Visible)
            {
                continue;
            }

            // A spanning card first flushes a half-filled row, which leaves that row with one
            // half-width card.
            if (card.Span >= columns)
            {
                CloseRow();
                row.Add(index);
                CloseRow();
                continue;
            }

            row.Add(index);
            if (row.Count == columns)
            {
                CloseRow();
            }
        }

        // Flushes the last row; hidden cards keep a null slot.
        CloseRow();
        return (slots, y);
    }
}

/// <summary>One card as the packing sees it: its measured height, how many columns it asks for,
/// and whether it is shown.</summary>
internal readonly record struct CardInput(double Height, int Span, bool Visible);

/// <summary>Where a card goes.</summary>
internal readonly record struct CardSlot(double X, double Y, double Width, double Height);
