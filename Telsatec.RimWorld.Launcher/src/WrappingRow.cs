/*
 * Lays out visible children left to right and wraps to a new line when the next child would pass
 * the available width, with Spacing between items and between lines. Measure and arrange repeat
 * the same wrapping walk, so arranged positions match the measured size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Linq;

namespace Telsatec.RimWorld.Launcher;

internal sealed class WrappingRow : StackPanel
{
    internal WrappingRow()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 10;
        VerticalAlignment = VerticalAlignment.Center;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // All children are measured, hidden ones included, with unlimited height. Only visible
        // ones take part in the wrapping below.
        foreach (var child in Children) child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        double x = 0, y = 0, rowHeight = 0, width = 0;
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            var desired = child.DesiredSize;
            // The x > 0 test keeps an overwide child alone on its own row instead of wrapping
            // forever. Example at width 200: children of width 120 and 90 give 130 + 90 > 200, so
            // the second child wraps.
            if (x > 0 && x + desired.Width > availableSize.Width) { y += rowHeight + Spacing; x = 0; rowHeight = 0; }
            width = Math.Max(width, x + desired.Width);
            x += desired.Width + Spacing;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        return new Size(width, y + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            var desired = child.DesiredSize;
            if (x > 0 && x + desired.Width > finalSize.Width) { y += rowHeight + Spacing; x = 0; rowHeight = 0; }
            // An overwide child is clamped to the panel width.
            child.Arrange(new Rect(x, y, Math.Min(desired.Width, finalSize.Width), desired.Height));
            x += desired.Width + Spacing;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        return finalSize;
    }
}
