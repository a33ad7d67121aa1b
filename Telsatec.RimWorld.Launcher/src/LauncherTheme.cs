using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Telsatec.RimWorld.Launcher;

/// <summary>
/// The launcher's dark palette. Brushes are immutable, so they can be shared by every window and
/// created before the UI thread exists.
/// </summary>
internal static class LauncherTheme
{
    internal static IBrush Background { get; } = Solid("#10161A");
    internal static IBrush Surface { get; } = Solid("#E6182229");
    internal static IBrush Raised { get; } = Solid("#223039");
    internal static IBrush Line { get; } = Solid("#3C4B55");
    internal static IBrush Text { get; } = Solid("#E9EEF1");
    internal static IBrush SecondaryText { get; } = Solid("#A7B5BD");
    internal static IBrush Muted { get; } = Solid("#7A8A93");
    /// <summary>Darkens the wallpaper most behind the sidebar on the left.</summary>
    internal static IBrush WallpaperReadability { get; } = Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(1, 0, RelativeUnit.Relative), "#F010161A", "#B810161A");
    /// <summary>Darkens artwork behind a card's text, strongest at the left edge.</summary>
    internal static IBrush CardReadability { get; } = Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(1, 0, RelativeUnit.Relative), "#E010161A", "#5010161A");

    static IBrush Solid(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

    static IBrush Gradient(RelativePoint start, RelativePoint end, string from, string to)
        => new ImmutableLinearGradientBrush(
            [new ImmutableGradientStop(0, Color.Parse(from)), new ImmutableGradientStop(1, Color.Parse(to))],
            startPoint: start, endPoint: end);
}
