/*
 * Paints a night landscape behind other content: a diagonal gradient sky, small dot stars, a large
 * shaded disc, a jagged dark terrain outline and a row of dark blocks, each with a small
 * warm-coloured rectangle. Every shape is placed from the control's current bounds in one Render
 * pass, so the scene rescales with the control and keeps no state between frames.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsatec.RimWorld.Launcher;

internal sealed class ColonyBackdrop : Control
{
    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        context.FillRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#0B1724"), 0), new GradientStop(Color.Parse("#294655"), .65), new GradientStop(Color.Parse("#7A6C52"), 1) }
        }, Bounds);
        // Star positions wrap by modulo. Stars stay within the width and the top 75% of the
        // height. Math.Max(..., 1) stops a zero-sized control from taking a modulo by zero.
        // Example at width 800: star 1 sits at x = (117.3 + 25) % 800 = 142.3. Every third star
        // (index 0, 3, 6 and so on) gets the lighter brush.
        for (var index = 0; index < 42; index++) context.DrawEllipse(Brush.Parse(index % 3 == 0 ? "#98AEC0" : "#526E83"), null, new Point((index * 117.3 + 25) % Math.Max(width, 1), (index * 37.7 + 9) % Math.Max(height * .75, 1)), .8, .8);
        var planetSize = height * .68;
        // DrawEllipse takes radii, so a radius of 68% of the height makes the disc wider than the
        // control is tall.
        context.DrawEllipse(new RadialGradientBrush { GradientStops = { new GradientStop(Color.Parse("#879FAB"), 0), new GradientStop(Color.Parse("#486274"), .75), new GradientStop(Color.Parse("#243A4D"), 1) } }, new Pen(Brush.Parse("#7798AA"), 1), new Point(width * .77, height * .42), planetSize, planetSize);

        var terrain = new StreamGeometry();
        using (var path = terrain.Open())
        {
            // The closed figure runs from the bottom-left corner along the ridge points to the
            // bottom-right corner. It is drawn after the disc, so it covers the disc's lower part.
            path.BeginFigure(new Point(0, height), true);
            path.LineTo(new Point(width * .26, height * .80));
            path.LineTo(new Point(width * .48, height * .90));
            path.LineTo(new Point(width * .63, height * .59));
            path.LineTo(new Point(width * .74, height * .78));
            path.LineTo(new Point(width * .87, height * .51));
            path.LineTo(new Point(width, height * .76));
            path.LineTo(new Point(width, height));
            path.EndFigure(true);
        }
        context.DrawGeometry(Brush.Parse("#152933"), null, terrain);
        for (var index = 0; index < 8; index++)
        {
            // Each block is 3.8% of the width wide on a 4.8% step, which leaves a 1% gap between
            // blocks. The tops rise by 3.5% of the height in a cycle of three. Example: block 4
            // sits at x = 0.782w, y = 0.775h.
            var x = width * .59 + index * width * .048;
            var y = height * .81 - index % 3 * height * .035;
            context.FillRectangle(Brush.Parse("#172026"), new Rect(x, y, width * .038, height * .19));
            // The small rectangle has a fixed 4×6 size and a fixed offset, so it does not scale
            // with the control.
            context.FillRectangle(Brush.Parse("#C99553"), new Rect(x + 5, y + 7, 4, 6));
        }
    }
}
