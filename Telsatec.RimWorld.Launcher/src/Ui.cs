/*
 * Supplies static factories for the launcher's code-built controls, such as text, stacks, rows,
 * panels, buttons, icons, tabs, artwork cards and formatted sizes, taking colours from
 * LauncherTheme. Each button and menu factory wraps its action so that an exception, including an
 * awaited one, is passed as a message to ReportError rather than left to the click handler.
 * Embedded PNG artwork is decoded into a locked cache that Hero, ApplicationIcon and Wallpaper
 * read from. Icons are drawn by Icon from a table of path data.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Telsatec.RimWorld.Runtime;
using Shapes = Avalonia.Controls.Shapes;

namespace Telsatec.RimWorld.Launcher;

/// <summary>
/// Small builders for the launcher's code-built UI. Button styles are classes ("blue", "primary",
/// "ghost", "danger", "chrome", "nav", "thumbnail", "tab") styled in App.
/// </summary>
internal static class Ui
{
    /// <summary>Receives the message of an exception thrown by a button or menu action.</summary>
    internal static Action<string>? ReportError { get; set; }

    /// <summary>
    /// These alias theme colours. Accent is the same blue that App uses for the selected tab's
    /// border.
    /// </summary>
    internal static IBrush Primary => LauncherTheme.Text;
    internal static IBrush Inactive => LauncherTheme.Muted;
    internal static IBrush Accent { get; } = new ImmutableSolidColorBrush(Color.Parse("#4A9EDB"));
    internal static IBrush Separator => LauncherTheme.Line;

    /// <summary>
    /// A fallback list, so the first installed family is used on each platform.
    /// </summary>
    static readonly FontFamily Monospace = new("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");
    /// <summary>
    /// Built by hand rather than taken from a culture, so Bytes formats the same whatever culture
    /// the thread has.
    /// </summary>
    static readonly NumberFormatInfo German = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    /// <summary>
    /// Keyed by asset name with ordinal comparison. A null result is cached too, so a missing asset
    /// is looked up only once.
    /// </summary>
    static readonly Dictionary<string, Bitmap?> artwork = new(StringComparer.Ordinal);
    static WindowIcon? applicationIcon;

    internal static TextBlock Text(string? text, double size = 14, bool bold = false, IBrush? color = null, bool wrap = true, bool monospace = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        // Without a colour, the foreground is inherited from the parent, for example from a
        // button's foreground style.
        if (color is not null) block.Foreground = color;
        if (monospace) block.FontFamily = Monospace;
        return block;
    }

    internal static TextBlock Body(string text, IBrush? color = null) => Text(text, 13, color: color ?? LauncherTheme.SecondaryText);

    internal static StackPanel Stack(params Control[] children) => Stack(12, children);

    internal static StackPanel Stack(double spacing, params Control[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        stack.Children.AddRange(children);
        return stack;
    }

    internal static WrappingRow Row(params Control[] children)
    {
        var row = new WrappingRow();
        row.Children.AddRange(children);
        return row;
    }

    internal static WrappingRow RightActions(params Control[] children)
    {
        var row = Row(children);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return row;
    }

    /// <summary>The left control takes the remaining width, the right one its own.</summary>
    internal static Grid Split(Control left, Control right)
    {
        // The left control stays in the default column 0 and gets the star column; the right
        // control gets the Auto column.
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
        right.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Sets the child's column and adds it; its row stays the default 0.
    /// </summary>
    internal static void InGrid(Grid grid, Control child, int column)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    internal static Border Panel(Control child) => new()
    {
        Child = child,
        Padding = new Thickness(18),
        Background = LauncherTheme.Surface,
        BorderBrush = LauncherTheme.Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8)
    };

    /// <summary>
    /// Left and centre alignment keep the badge at its text's size instead of stretching it across
    /// its parent.
    /// </summary>
    internal static Border Badge(string text) => new()
    {
        Child = Text(text, 11, true, LauncherTheme.Text, false),
        Background = LauncherTheme.Raised,
        BorderBrush = LauncherTheme.Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(7, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center
    };

    internal static Control Header(string title, string subtitle)
        => Stack(4, Text(title, 28, true), Text(subtitle, 13, color: LauncherTheme.SecondaryText));

    internal static Control Empty(string title, string text = "", Control? action = null)
    {
        var stack = Stack(8, Text(title, 17, true));
        // An empty text adds no second line, so a title-only panel has no gap below its title.
        if (text.Length > 0) stack.Children.Add(Text(text, 13, color: LauncherTheme.SecondaryText));
        if (action is not null) stack.Children.Add(action);
        return Panel(stack);
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so the content is measured against the viewport width and
    /// wrapping text breaks instead of widening the page.
    /// </summary>
    internal static ScrollViewer Scroll(Control content) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>Scrolls sideways, e.g. an action row that does not fit a narrow dialogue.</summary>
    internal static Control ScrollArea(Control content) => new ScrollViewer
    {
        Content = content,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    /// <summary>
    /// A string label becomes a TextBlock content, so lookups by button text find it. An exception
    /// from the action goes to ReportError.
    /// </summary>
    internal static Button Button(object content, Action action, string? style = null, bool enabled = true, bool fill = false, bool primary = false)
    {
        var button = NewButton(content, style, enabled, fill, primary);
        // Exceptions from the action are caught and reported here rather than left to the
        // dispatcher.
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error) { Report(error); }
        };
        return button;
    }

    internal static Button Button(object content, Func<Task> action, string? style = null, bool enabled = true, bool fill = false, bool primary = false)
    {
        var button = NewButton(content, style, enabled, fill, primary);
        // The handler is async void. Awaiting inside the try also catches faults that occur after
        // the first await.
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { Report(error); }
        };
        return button;
    }

    static Button NewButton(object content, string? style, bool enabled, bool fill, bool primary)
    {
        // A string is wrapped in a TextBlock; any other content, such as an icon grid, is used as
        // is.
        var button = new Button
        {
            Content = content is string label ? new TextBlock { Text = label } : content,
            IsEnabled = enabled
        };
        if (style is not null) button.Classes.Add(style);
        // The primary flag adds its class alongside any style class, so a button can carry two
        // style classes at once.
        if (primary) button.Classes.Add("primary");
        if (fill)
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        return button;
    }

    /// <summary>
    /// OperationCanceledException, and with it TaskCanceledException, gives one fixed cancellation
    /// message instead of the exception text.
    /// </summary>
    static void Report(Exception error)
        => ReportError?.Invoke(error is OperationCanceledException ? "Vorgang abgebrochen." : error.Message);

    /// <summary>
    /// The label is the accessible name and tooltip, and is also carried as a hidden TextBlock so
    /// that looking a button up by its text finds it.
    /// </summary>
    internal static Button IconButton(string icon, string label, Action action) => Labelled(Button(IconContent(icon, label), action, "ghost"), label);

    internal static Button IconButton(string icon, string label, Func<Task> action) => Labelled(Button(IconContent(icon, label), action, "ghost"), label);

    /// <summary>
    /// The hidden TextBlock takes no layout space, and the Grid places it over the icon in the same
    /// cell.
    /// </summary>
    static Grid IconContent(string icon, string label) => new() { Children = { Icon(icon), new TextBlock { Text = label, IsVisible = false } } };

    static Button Labelled(Button button, string label)
    {
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        return button;
    }

    /// <summary>
    /// Path data in a 24-unit square. Icon parses an entry on each call, so a new name needs only a
    /// new entry here.
    /// </summary>
    static readonly Dictionary<string, string> icons = new(StringComparer.Ordinal)
    {
        ["home"] = "M3 11 L12 3 L21 11 M5 9 V21 H19 V9",
        ["box"] = "M3 7 L12 3 L21 7 V17 L12 21 L3 17 Z M3 7 L12 11 L21 7 M12 11 V21",
        ["archive"] = "M3 4 H21 V8 H3 Z M5 8 V20 H19 V8 M10 12 H14",
        ["grid"] = "M4 4 H10 V10 H4 Z M14 4 H20 V10 H14 Z M4 14 H10 V20 H4 Z M14 14 H20 V20 H14 Z",
        ["download"] = "M12 3 V15 M7 10 L12 15 L17 10 M4 20 H20",
        ["backup"] = "M4 12 A8 8 0 1 0 6.3 6.3 M3 3 V8 H8 M12 8 V12 L15 15",
        ["settings"] = "M4 6 H20 M4 12 H20 M4 18 H20 M8 4 V8 M16 10 V14 M10 16 V20",
        ["minimize"] = "M6 12 H18",
        ["maximize"] = "M6 6 H18 V18 H6 Z",
        ["close"] = "M6 6 L18 18 M18 6 L6 18",
        ["plus"] = "M12 5 V19 M5 12 H19",
        ["more"] = "M4 12 A1.5 1.5 0 1 0 7 12 A1.5 1.5 0 1 0 4 12 M10.5 12 A1.5 1.5 0 1 0 13.5 12 A1.5 1.5 0 1 0 10.5 12 M17 12 A1.5 1.5 0 1 0 20 12 A1.5 1.5 0 1 0 17 12",
        ["back"] = "M15 5 L8 12 L15 19",
        ["play"] = "M7 4 L20 12 L7 20 Z",
        ["people"] = "M5 10 A4 4 0 1 0 13 10 A4 4 0 1 0 5 10 M2 21 C2 15 16 15 16 21 M15 6 A4 4 0 0 1 17 14 M18 16 C21 17 22 19 22 21",
        ["snow"] = "M12 2 V22 M3.3 7 L20.7 17 M3.3 17 L20.7 7",
        ["shield"] = "M12 3 L20 6 V12 C20 17 16 20 12 21 C8 20 4 17 4 12 V6 Z",
        ["folder"] = "M3 6 H10 L12 8 H21 V19 H3 Z",
        ["warning"] = "M12 3 L22 20 H2 Z M12 9 V14 M12 17 V17.1",
        ["chevron"] = "M6 9 L12 15 L18 9",
        ["info"] = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 M12 11 V17 M12 7.5 V7.6",
        ["copy"] = "M8 8 H20 V20 H8 Z M4 16 V4 H16",
        ["refresh"] = "M20 12 A8 8 0 1 1 17.7 6.3 M20 3 V7 H16",
        ["filter"] = "M3 5 H21 L14 13 V20 L10 18 V13 Z",
        ["trash"] = "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 20 H17 L18 7",
    };

    /// <summary>
    /// A stroked 24×24 line icon scaled to the control's size (16 by default). It draws in the
    /// inherited text colour and contains no TextBlock, so it adds nothing to a button's text.
    /// Unknown names draw the info icon.
    /// </summary>
    internal static Control Icon(string name)
    {
        // The 1.8 stroke and the round caps and joins are drawn in the 24-unit space and scale
        // together with the path.
        var path = new Shapes.Path
        {
            Data = StreamGeometry.Parse(icons.GetValueOrDefault(name) ?? icons["info"]),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        // The stroke follows the inherited foreground, so the icon recolours with its button,
        // including the hover foreground that App sets on the content presenter.
        path.Bind(Shapes.Shape.StrokeProperty, path.GetObservable(TextElement.ForegroundProperty));
        // The Viewbox scales the fixed 24-unit canvas down to its own 16 pixels.
        return new Viewbox
        {
            Width = 16,
            Height = 16,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Artwork card. Child is a Grid: [0] base colour, [1] the Image (fallback artwork until a
    /// caller replaces its Source), then an optional caption; callers add overlays on top.
    /// </summary>
    internal static Border Hero(string title, string subtitle, double height, string fallbackAsset)
    {
        var grid = new Grid();
        grid.Children.Add(new Border { Background = LauncherTheme.Raised });
        grid.Children.Add(new Image { Source = ArtworkBitmap(fallbackAsset), Stretch = Stretch.UniformToFill });
        // The readability gradient and caption are added only when there is some text, so a bare
        // artwork card stays undimmed.
        if (title.Length > 0 || subtitle.Length > 0)
        {
            grid.Children.Add(new Border { Background = LauncherTheme.CardReadability, IsHitTestVisible = false });
            var caption = Stack(4, Text(title, 22, true, LauncherTheme.Text), Text(subtitle, 12, color: LauncherTheme.SecondaryText));
            caption.VerticalAlignment = VerticalAlignment.Bottom;
            caption.Margin = new Thickness(16, 12);
            grid.Children.Add(caption);
        }
        // ClipToBounds together with the corner radius keeps the image inside the rounded corners.
        return new Border
        {
            Height = height,
            Child = grid,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(8),
            BorderBrush = LauncherTheme.Line,
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// A row of tab buttons above the selected tab's content. A tab's content is built when it is
    /// shown; selectionChanged is told of each click.
    /// </summary>
    internal static Control Tabs(IReadOnlyList<(string Title, Func<Control> Build)> tabs, int selected, Action<int>? selectionChanged = null)
    {
        var content = new ContentControl();
        var header = Row();
        header.Spacing = 2;
        void Show(int index)
        {
            for (int i = 0; i < header.Children.Count; i++) header.Children[i].Classes.Set("selected", i == index);
            // Build runs on every selection, so a revisited tab is built afresh and keeps no state
            // from before.
            content.Content = tabs[index].Build();
        }
        for (int i = 0; i < tabs.Count; i++)
        {
            int index = i;
            // The new tab is shown before the callback runs, so the callback sees it in place.
            header.Children.Add(Button(tabs[i].Title, () => { Show(index); selectionChanged?.Invoke(index); }, "tab"));
        }
        // The guard skips an empty list, where Clamp would get a maximum below its minimum. An
        // index out of range, such as 7 with 3 tabs, shows the last tab.
        if (tabs.Count > 0) Show(Math.Clamp(selected, 0, tabs.Count - 1));
        return Stack(16, header, content);
    }

    internal static TextBlock PathText(string path) => Text(path, 12, color: LauncherTheme.SecondaryText, monospace: true);

    internal static MenuItem MenuItem(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        // Uses the same error handling as the async Button overload, applied to a menu entry's
        // click.
        item.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { Report(error); }
        };
        return item;
    }

    /// <summary>"label: value"; its ToString gives the same text, so it also reads inside a string.</summary>
    internal static Control ProfileStat(string label, string value)
        => new StatText { Text = $"{label}: {value}", FontSize = 12, Foreground = LauncherTheme.SecondaryText, TextWrapping = TextWrapping.Wrap };

    sealed class StatText : TextBlock
    {
        /// <summary>
        /// A null Text gives an empty string, not the type name.
        /// </summary>
        public override string ToString() => Text ?? "";
    }

    /// <summary>
    /// Selectable, so the user can mark and copy the text, which is shown in the monospace family.
    /// </summary>
    internal static Control Copyable(string text) => new SelectableTextBlock
    {
        Text = text,
        FontSize = 12,
        FontFamily = Monospace,
        Foreground = LauncherTheme.SecondaryText,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Binary units with a German decimal comma: 12 B, 512 KB, 1,5 GB.</summary>
    internal static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        int unit = 0;
        // Divides by 1024 until the value is under 1024 or the unit reaches PB. Math.Abs lets
        // negative sizes scale too, so -2048 gives -2 KB.
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // Whole bytes keep the integer form. Larger units show at most one decimal, so 1536 gives
        // 1,5 KB and 1048576 gives 1 MB.
        return (unit == 0 ? bytes.ToString(German) : value.ToString("0.#", German)) + " " + units[unit];
    }

    /// <summary>
    /// The embedded "Telsatec.Launcher.Assets.&lt;name&gt;.png", decoded once and shared; null when
    /// the build has no such asset.
    /// </summary>
    internal static Bitmap? ArtworkBitmap(string name)
    {
        // The lock covers lookup, decoding and insertion, so two threads asking for the same name
        // decode it once.
        lock (artwork)
        {
            if (artwork.TryGetValue(name, out var cached)) return cached;
            // The stream is disposed once the bitmap has been constructed from it.
            using var stream = typeof(Ui).Assembly.GetManifestResourceStream("Telsatec.Launcher.Assets." + name + ".png");
            var bitmap = stream is null ? null : new Bitmap(stream);
            artwork[name] = bitmap;
            return bitmap;
        }
    }

    /// <summary>
    /// The ??= operator keeps a created icon. Without the asset, the null is recomputed on each
    /// access from the cached null entry.
    /// </summary>
    internal static WindowIcon? ApplicationIcon
        => applicationIcon ??= ArtworkBitmap("app-icon") is { } bitmap ? new WindowIcon(bitmap) : null;

    /// <summary>
    /// The decorative backdrop behind the whole window: a Border named "ScenicWallpaper" whose
    /// Background is the artwork brush. It takes no input.
    /// </summary>
    internal static Control Wallpaper() => new Border
    {
        Name = "ScenicWallpaper",
        IsHitTestVisible = false,
        Focusable = false,
        Background = ArtworkBitmap("wallpaper") is { } bitmap
            ? new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Top }
            : LauncherTheme.Background
    };
}
