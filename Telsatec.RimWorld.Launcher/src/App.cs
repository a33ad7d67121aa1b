using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Telsatec.RimWorld.Launcher;

internal static class Program
{
    /// <summary>
    /// The exit code is the one given to the desktop lifetime's Shutdown, e.g. 1 for a failed
    /// capture. The arguments reach MainWindow unchanged.
    /// </summary>
    [STAThread]
    static int Main(string[] args) => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace()
        .StartWithClassicDesktopLifetime(args);
}

/// <summary>
/// Fluent in its dark variant plus the Button classes used by Ui.Button.
/// </summary>
internal sealed class App : Application
{
    public override void Initialize()
    {
        // The interface is German, so numbers and dates are formatted German whatever the system culture.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        ButtonClass("nav", "Transparent", "#1AFFFFFF", "#C2CDD3",
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            (TemplatedControl.PaddingProperty, new Thickness(12, 9)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        ButtonClass("nav.selected", "#2B3E4A", "#33495A", "#FFFFFF");
        ButtonClass("blue", "#2F6EA5", "#3A7EB8", "#FFFFFF");
        ButtonClass("primary", "#3B8C5A", "#47A06A", "#FFFFFF");
        ButtonClass("ghost", "Transparent", "#1AFFFFFF", "#E9EEF1",
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        ButtonClass("danger", "#8C3A33", "#A2463E", "#FFFFFF");
        ButtonClass("chrome", "Transparent", "#26FFFFFF", "#E9EEF1",
            (TemplatedControl.PaddingProperty, new Thickness(14, 9)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        ButtonClass("thumbnail", "Transparent", "Transparent", "#E9EEF1",
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        ButtonClass("tab", "Transparent", "#14FFFFFF", "#A7B5BD",
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
            (TemplatedControl.BorderBrushProperty, Brushes.Transparent));
        ButtonClass("tab.selected", "Transparent", "#14FFFFFF", "#FFFFFF",
            (TemplatedControl.BorderBrushProperty, Brush.Parse("#4A9EDB")));
    }

    /// <summary>
    /// Styles Button.{classes} (dot-separated) and its hovered and pressed presenter, which the
    /// Fluent template otherwise paints in its own colours.
    /// </summary>
    void ButtonClass(string classes, string background, string hover, string foreground, params (AvaloniaProperty Property, object Value)[] setters)
    {
        Selector Target(Selector? selector)
        {
            Selector result = selector.OfType<Button>();
            foreach (var name in classes.Split('.')) result = result.Class(name);
            return result;
        }
        var style = new Style(Target);
        style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush.Parse(background)));
        style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush.Parse(foreground)));
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        Styles.Add(style);
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            var presenter = new Style(x => Target(x).Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            presenter.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brush.Parse(hover)));
            presenter.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, Brush.Parse(foreground)));
            Styles.Add(presenter);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // An exception escaping a UI callback becomes a notice instead of ending the process; a
        // running capture then fails through its own checks and still writes capture-error.txt.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            try { Ui.ReportError?.Invoke(e.Exception.Message); }
            catch (Exception) { }
        };
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow(desktop.Args);
            // Shown from the running main loop: a capture that fails before its first await calls
            // Shutdown inside Opened, which Avalonia 11.3 survives there but not while
            // StartWithClassicDesktopLifetime is still showing the main window itself.
            Dispatcher.UIThread.Post(() =>
            {
                desktop.MainWindow = window;
                window.Show();
            });
        }
        base.OnFrameworkInitializationCompleted();
    }
}
