/*
 * Builds the launcher's modal dialogues and a folder-path field used inside them. LauncherDialog
 * closes with true or false and runs each action button under one actionRunning flag. While the
 * flag is set, the buttons and body are disabled, and the close button, Escape, dragging and the
 * Closing event are all refused. An action that throws shows its message in Error and leaves the
 * dialogue open. StoragePathField recomputes the free space of the typed path's drive after every
 * edit, and every two seconds while it is in the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Telsatec.RimWorld.Launcher;

sealed class LauncherDialog : Window
{
    /// <summary>
    /// Set only while an AddAction callback is awaiting.
    /// </summary>
    bool actionRunning;
    readonly StackPanel buttons = Ui.Row();
    internal StackPanel Body { get; } = Ui.Stack();
    /// <summary>
    /// Hidden until an action throws; AddAction clears and hides it again before each run.
    /// </summary>
    internal TextBlock Error { get; } = Ui.Text("", 13, false);

    internal LauncherDialog(string title, double width = 640)
    {
        Title = title;
        Width = width;
        // The dialogue fits to its content (SizeToContent below); a very tall one is capped and scrolled.
        MaxHeight = 740;
        MinWidth = 460;
        Icon = Ui.ApplicationIcon;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Background = LauncherTheme.Background;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Error.Foreground = Brush.Parse("#F0A08A");
        Error.IsVisible = false;

        var heading = Ui.Text(title, 23, true);
        var close = Ui.Button(Ui.Icon("close"), () => { if (!actionRunning) Close(false); }, "chrome");
        ToolTip.SetTip(close, "Schließen");
        var titleBar = Ui.Split(heading, close);
        // Without system decorations the heading is the only drag handle, so only a left-button
        // press on it starts a move.
        if (OperatingSystem.IsWindows())
        {
            SystemDecorations = SystemDecorations.None;
            heading.PointerPressed += (_, e) =>
            {
                if (!actionRunning && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
            };
        }
        var page = Ui.Stack(titleBar, Body, Error, buttons);
        page.Spacing = 14;
        Body.Spacing = 12;
        page.Margin = new Thickness(24);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        Content = WindowChrome.Attach(this, Ui.Scroll(page), false);
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !actionRunning) Close(false); };
        // Also covers close requests that bypass the close button and Escape, such as a system
        // close where decorations remain.
        Closing += (_, e) => { if (actionRunning) e.Cancel = true; };
    }

    /// <summary>
    /// Closes with false. Close requests made while an action runs are still cancelled by the
    /// Closing handler.
    /// </summary>
    internal void AddCancel(string label = "Abbrechen")
        => buttons.Children.Add(Ui.Button(label, () => Close(false)));

    /// <summary>
    /// closeWhen is asked only after the action succeeds, so it can depend on state the action
    /// changed.
    /// </summary>
    internal void AddAction(
        string label,
        Func<Task> action,
        string style = "blue",
        bool closeOnSuccess = true,
        Func<bool>? closeWhen = null)
    {
        buttons.Children.Add(Ui.Button(label, async () =>
        {
            // Guards against a second click arriving before the disabled buttons take effect.
            if (actionRunning) return;
            actionRunning = true;
            buttons.IsEnabled = false;
            Body.IsEnabled = false;
            Error.Text = "";
            Error.IsVisible = false;
            var succeeded = false;
            try
            {
                await action();
                succeeded = true;
            }
            catch (OperationCanceledException) { Error.Text = "Vorgang abgebrochen."; Error.IsVisible = true; }
            catch (Exception error) { Error.Text = error.Message; Error.IsVisible = true; }
            finally
            {
                // Must be reset before the Close call below, otherwise the Closing handler would
                // cancel that close.
                actionRunning = false;
                buttons.IsEnabled = true;
                Body.IsEnabled = true;
            }
            // With closeOnSuccess true and closeWhen null, the dialogue closes with true. If
            // closeWhen returns false, it stays open with its controls enabled again.
            if (succeeded && closeOnSuccess && (closeWhen?.Invoke() ?? true))
                Close(true);
        }, style));
    }

    /// <summary>
    /// Closes with true without running anything.
    /// </summary>
    internal void AddClose(string label = "Schließen")
        => buttons.Children.Add(Ui.Button(label, () => Close(true)));
}

// A storage path with folder picking and a live free-space indicator.
sealed class StoragePathField : StackPanel
{
    internal TextBox Input { get; }
    readonly TextBlock capacity = Ui.Text("", 12, false);
    readonly TextBlock fieldError = Ui.Text("", 12, false);
    /// <summary>
    /// Polling picks up a drive that is connected or fills up while the text stays unchanged.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };

    internal StoragePathField(string label, string initial, Func<Task<string?>> picker)
    {
        Spacing = 8;
        Children.Add(Ui.Text(label, 14, true));
        Input = new TextBox { Text = initial, Watermark = "Vollständiger Ordnerpfad" };
        var choose = Ui.Button("Auswählen …", async () =>
        {
            var path = await picker();
            // A null from the picker leaves the typed text as it was.
            if (path is not null) Input.Text = path;
        });
        fieldError.Foreground = Brush.Parse("#F0A08A");
        fieldError.IsVisible = false;
        Children.Add(Ui.Split(Input, choose));
        Children.Add(capacity);
        Children.Add(fieldError);
        // Any error set by ShowError belonged to the old text, so an edit clears it.
        Input.TextChanged += (_, _) => { ClearError(); UpdateCapacity(); };
        timer.Tick += (_, _) => UpdateCapacity();
        // The timer runs only while the field is shown, so a closed dialogue stops polling.
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
        UpdateCapacity();
    }

    internal void ShowError(string message)
    {
        fieldError.Text = message;
        fieldError.IsVisible = true;
        // Focuses the input so the user can correct the path straight away.
        Input.Focus();
    }

    internal void ClearError()
    {
        fieldError.Text = "";
        fieldError.IsVisible = false;
    }

    /// <summary>
    /// Resolves the text to a full path, takes its root and asks DriveInfo about that drive. For
    /// example, "D:\Games" gives root "D:\" and reads "D:\ · &lt;size&gt; frei". Empty text makes
    /// GetFullPath throw ArgumentException, which shows the fallback message.
    /// </summary>
    void UpdateCapacity()
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(Input.Text ?? ""));
            var drive = new DriveInfo(root!);
            capacity.Text = drive.IsReady
                ? root + " · " + Ui.Bytes(drive.AvailableFreeSpace) + " frei"
                : "Laufwerk nicht verbunden";
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            capacity.Text = "Speicherort noch nicht verfügbar";
        }
    }
}
