/*
 * Lays out exactly two children, either side by side with their widths split by the ratio and a
 * 16-pixel gap, or stacked in a column when the offered width is under 640. MeasureOverride and
 * ArrangeOverride apply the same Stacked test and Widths split, so both passes agree on the mode.
 */
using Avalonia;
using Avalonia.Controls;

namespace Telsatec.RimWorld.Launcher;

/// <summary>
/// Two controls side by side, the first ratio times as wide as the second (1.42 gives about
/// 59 % and 41 %), both as tall as the taller one. Below 640 pixels of width they stack instead.
/// </summary>
internal sealed class ResponsivePair : Panel
{
    const double Gap = 16;
    const double StackBelow = 640;
    readonly double ratio;

    internal ResponsivePair(Control first, Control second, double ratio)
    {
        // A zero, negative or NaN ratio falls back to equal halves.
        this.ratio = ratio > 0 ? ratio : 1;
        Children.Add(first);
        Children.Add(second);
    }

    static bool Stacked(double width) => width < StackBelow;

    (double First, double Second) Widths(double width)
    {
        // The gap is taken off first. For example, 1016 pixels at ratio 1.42 give 586.8 to the
        // first child and 413.2 to the second.
        double first = Math.Max(0, width - Gap) * ratio / (ratio + 1);
        return (first, Math.Max(0, width - Gap - first));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        Control first = Children[0], second = Children[1];
        // With unbounded width, as inside a horizontal scroller, there is nothing to split, so
        // both children report their natural widths side by side.
        if (double.IsInfinity(availableSize.Width))
        {
            first.Measure(availableSize);
            second.Measure(availableSize);
            return new Size(first.DesiredSize.Width + Gap + second.DesiredSize.Width, Math.Max(first.DesiredSize.Height, second.DesiredSize.Height));
        }
        if (Stacked(availableSize.Width))
        {
            var column = new Size(availableSize.Width, double.PositiveInfinity);
            first.Measure(column);
            second.Measure(column);
            return new Size(Math.Max(first.DesiredSize.Width, second.DesiredSize.Width), first.DesiredSize.Height + Gap + second.DesiredSize.Height);
        }
        var (left, right) = Widths(availableSize.Width);
        first.Measure(new Size(left, availableSize.Height));
        second.Measure(new Size(right, availableSize.Height));
        return new Size(availableSize.Width, Math.Max(first.DesiredSize.Height, second.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Control first = Children[0], second = Children[1];
        if (Stacked(finalSize.Width))
        {
            // Stacked children keep their measured heights, with the second starting one gap below
            // the first.
            first.Arrange(new Rect(0, 0, finalSize.Width, first.DesiredSize.Height));
            second.Arrange(new Rect(0, first.DesiredSize.Height + Gap, finalSize.Width, second.DesiredSize.Height));
            return finalSize;
        }
        var (left, right) = Widths(finalSize.Width);
        first.Arrange(new Rect(0, 0, left, finalSize.Height));
        second.Arrange(new Rect(left + Gap, 0, right, finalSize.Height));
        return finalSize;
    }
}
