/*
 * Places children left to right and starts a new row when the next child would overflow the width,
 * with configurable gaps between items and between rows. MeasureOverride and ArrangeOverride apply
 * the same wrapping rule: measure uses the available width, arrange uses the final width. Arrange
 * positions each child at the DesiredSize found during measure. Changing either spacing
 * invalidates measure so layout runs again.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace windows_clementine.Controls;

public sealed class WrapPanel : Panel
{
    public static readonly DependencyProperty HorizontalSpacingProperty = DependencyProperty.Register(
        nameof(HorizontalSpacing),
        typeof(double),
        typeof(WrapPanel),
        new PropertyMetadata(0.0, OnLayoutPropertyChanged));

    public static readonly DependencyProperty VerticalSpacingProperty = DependencyProperty.Register(
        nameof(VerticalSpacing),
        typeof(double),
        typeof(WrapPanel),
        new PropertyMetadata(0.0, OnLayoutPropertyChanged));

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    private static void OnLayoutPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        (sender as WrapPanel)?.InvalidateMeasure();
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        double rowWidth = 0;
        double rowHeight = 0;
        double width = 0;
        double height = 0;

        foreach (var child in Children)
        {
            // Each child is offered the whole available size; with an infinite width, nothing ever
            // wraps.
            child.Measure(new Windows.Foundation.Size(availableSize.Width, availableSize.Height));

            var childSize = child.DesiredSize;
            var nextRowWidth = rowWidth == 0
                ? childSize.Width
                : rowWidth + HorizontalSpacing + childSize.Width;

            // Only a non-empty row can wrap, so a child wider than the width still sits alone on
            // its row. Example: width 100, spacing 10 and children of 40, 40 and 40 give rows of
            // 90 and 40.
            if (rowWidth > 0 && nextRowWidth > availableSize.Width)
            {
                width = Math.Max(width, rowWidth);
                // Adds the closed row's height plus the row gap. The last row's height is added
                // after the loop, with no trailing gap.
                height += rowHeight + VerticalSpacing;
                rowWidth = childSize.Width;
                rowHeight = childSize.Height;
                continue;
            }

            rowWidth = nextRowWidth;
            rowHeight = Math.Max(rowHeight, childSize.Height);
        }

        width = Math.Max(width, rowWidth);
        height += rowHeight;
        return new Windows.Foundation.Size(width, height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double x = 0;
        double y = 0;
        double rowHeight = 0;

        foreach (var child in Children)
        {
            var childSize = child.DesiredSize;
            // Uses the same test as measure, so rows match when finalSize has the measured width.
            if (x > 0 && x + HorizontalSpacing + childSize.Width > finalSize.Width)
            {
                x = 0;
                y += rowHeight + VerticalSpacing;
                rowHeight = 0;
            }

            // The gap goes only before items that are not first in their row.
            var left = x == 0 ? 0 : x + HorizontalSpacing;
            child.Arrange(new Windows.Foundation.Rect(left, y, childSize.Width, childSize.Height));
            x = left + childSize.Width;
            rowHeight = Math.Max(rowHeight, childSize.Height);
        }

        // Reports the full final size, not just the space the rows occupy.
        return finalSize;
    }
}
