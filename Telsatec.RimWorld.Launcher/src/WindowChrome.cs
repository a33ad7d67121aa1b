/*
 * Wraps content in a bordered, rounded frame on a transparent window and returns that frame. A
 * local UpdateWindowFrame recomputes the corner radius and clip, and on newer Windows builds it
 * sets a DWM window attribute. It reruns when the frame resizes, when the window state changes and
 * when the window opens. When resize is false, opening caps the maximum size to the screen's
 * working area. When resize is true and content is a Panel, transparent edge and corner handles
 * are added that start native resize drags.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsatec.RimWorld.Launcher;

internal static class WindowChrome
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);

    internal static Border Attach(Window window, Control content, bool resize)
    {
        window.Background = Brushes.Transparent;
        // With a transparent window, the area outside the frame's rounded corners shows through
        // instead of being filled.
        window.TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        var frame = new Border { Child = content, Background = LauncherTheme.Background, BorderBrush = LauncherTheme.Line, BorderThickness = new Thickness(1) };
        void UpdateWindowFrame()
        {
            // A maximized window gets square corners so the frame meets the screen edges.
            var radius = window.WindowState == WindowState.Maximized ? 0 : 10;
            frame.CornerRadius = new CornerRadius(radius);
            // The clip geometry has a fixed size, so it must be rebuilt from the current bounds on
            // every resize. Otherwise children could paint over the rounded corners.
            frame.Clip = new RectangleGeometry(new Rect(frame.Bounds.Size), radius, radius);
            // If no platform handle is available yet, the DWM call is skipped. The Opened handler
            // runs this update again.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0) && window.TryGetPlatformHandle() is { } handle)
            {
                int preference = radius == 0 ? 1 : 2;
                DwmSetWindowAttribute(handle.Handle, 33, ref preference, sizeof(int));
            }
        }
        frame.SizeChanged += (_, _) => UpdateWindowFrame();
        window.PropertyChanged += (_, eventArgs) =>
        {
            if (eventArgs.Property == Window.WindowStateProperty) UpdateWindowFrame();
        };
        window.Opened += (_, _) =>
        {
            // Falls back to the primary screen. If neither screen is found, no size cap is
            // applied.
            var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
            if (screen is not null && !resize)
            {
                // The working area is in physical pixels, so dividing by Scaling converts it to
                // layout units, minus a 24-unit margin. Example: a 1080 working height at scaling
                // 1.5 gives 720 − 24 = 696. Math.Min keeps any smaller existing maximum, and the
                // width cap never drops below MinWidth.
                window.MaxHeight = Math.Min(window.MaxHeight, screen.WorkingArea.Height / screen.Scaling - 24);
                window.MaxWidth = Math.Min(window.MaxWidth, Math.Max(window.MinWidth, screen.WorkingArea.Width / screen.Scaling - 24));
            }
            UpdateWindowFrame();
        };
        if (resize && content is Panel panel)
        {
            var edges = new[] { (WindowEdge.North, HorizontalAlignment.Stretch, VerticalAlignment.Top, StandardCursorType.TopSide), (WindowEdge.South, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, StandardCursorType.BottomSide), (WindowEdge.West, HorizontalAlignment.Left, VerticalAlignment.Stretch, StandardCursorType.LeftSide), (WindowEdge.East, HorizontalAlignment.Right, VerticalAlignment.Stretch, StandardCursorType.RightSide), (WindowEdge.NorthWest, HorizontalAlignment.Left, VerticalAlignment.Top, StandardCursorType.TopLeftCorner), (WindowEdge.NorthEast, HorizontalAlignment.Right, VerticalAlignment.Top, StandardCursorType.TopRightCorner), (WindowEdge.SouthWest, HorizontalAlignment.Left, VerticalAlignment.Bottom, StandardCursorType.BottomLeftCorner), (WindowEdge.SouthEast, HorizontalAlignment.Right, VerticalAlignment.Bottom, StandardCursorType.BottomRightCorner) };
            foreach (var (edge, hAlign, vAlign, cursor) in edges)
            {
                // A corner handle is fixed in both directions and is 12 units square. An edge
                // handle is 5 units thick and stretches along its edge.
                var corner = hAlign != HorizontalAlignment.Stretch && vAlign != VerticalAlignment.Stretch;
                var handle = new Border { Name = "Resize" + edge, Background = Brushes.Transparent, HorizontalAlignment = hAlign, VerticalAlignment = vAlign, Cursor = new Cursor(cursor), ZIndex = 40 };
                if (hAlign != HorizontalAlignment.Stretch) handle.Width = corner ? 12 : 5;
                if (vAlign != VerticalAlignment.Stretch) handle.Height = corner ? 12 : 5;
                handle.PointerPressed += (_, e) =>
                {
                    // Dragging only starts from a normal window with the left button pressed, so
                    // maximized or minimized windows cannot be resized here.
                    if (window.WindowState == WindowState.Normal && e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) window.BeginResizeDrag(edge, e);
                };
                panel.Children.Add(handle);
            }
        }
        return frame;
    }
}
