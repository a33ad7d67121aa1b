/*
 * Handles the main window's own events: restoring and saving window placement, the periodic
 * maintenance tick, cleanup on close, transfer progress, template file drops, and the cards that
 * show jobs in the activity list. RestoreWindowPlacement reads the saved preferences once and
 * attaches handlers that track the unmaximized geometry and write it back on Closing. The
 * maintenance tick refreshes the job view and only then, if startup allows background work,
 * maintains the download cache and starts deferred jobs whose profile has stopped. Each
 * ActivityCard is kept in owner.activityCards by job id and refreshed in place by Update, building
 * its detail section only on first expansion.
 */
using Microsoft.Win32;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    // Restores position and size. An invalid saved position (the window would
    // land on no attached screen) falls back to the primary screen, or to the
    // first one where no screen is marked primary.
    private void RestoreWindowPlacement()
    {
        // With a load warning nothing is restored and no Closing handler is attached, so the
        // preferences are not written back when the window closes.
        if (state.LoadWarning is not null) return;
        LauncherPreferences p = state.Preferences;
        // Missing coordinates become 0 here only to pick a screen; the position itself is applied
        // only when both are set.
        PixelPoint saved = new(p.WindowX.GetValueOrDefault(), p.WindowY.GetValueOrDefault());
        Screen? screen = Screens.All.FirstOrDefault(s => s.WorkingArea.Contains(saved))
            ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;
        PixelRect area = screen.WorkingArea;
        double scaling = screen.Scaling;
        // Sizes are in device-independent units while WorkingArea is in pixels. For example, a
        // 1920-pixel-wide area at scaling 1.5 is 1280 wide, so the default 1360 is clamped to
        // 1280, but never below MinWidth.
        Width = Math.Clamp(double.IsFinite(p.WindowWidth) ? p.WindowWidth : 1360, MinWidth,
            Math.Max(MinWidth, area.Width / scaling));
        Height = Math.Clamp(double.IsFinite(p.WindowHeight) ? p.WindowHeight : 860, MinHeight,
            Math.Max(MinHeight, area.Height / scaling));
        if (p.WindowX is not null && p.WindowY is not null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The clamp keeps the whole window inside the area in pixels. A window 1280 wide at
            // scaling 1.5 is 1920 pixels, so on an area from 0 to 1920 the only allowed X is 0.
            Position = new(Math.Clamp(saved.X, area.X,
                    Math.Max(area.X, area.Right - (int)(Width * scaling))),
                Math.Clamp(saved.Y, area.Y, Math.Max(area.Y, area.Bottom - (int)(Height * scaling))));
        }
        // Remember the restored (pre-maximize) geometry for maximized sessions.
        Size normalSize = new(Width, Height);
        // Without a saved position this starts as the window's current Position and is then
        // updated by PositionChanged.
        PixelPoint normalPosition = Position;
        // A maximized window reports its full size, not the restored size;
        // remember the geometry the user last chose.
        SizeChanged += (_, _) =>
        {
            if (WindowState == WindowState.Normal) normalSize = new Size(Width, Height);
        };
        PositionChanged += (_, _) =>
        {
            if (WindowState == WindowState.Normal) normalPosition = Position;
        };
        // Maximized state must be applied after the window is shown, not while the
        // saved geometry is being set.
        Opened += (_, _) =>
        {
            if (p.WindowMaximized) WindowState = WindowState.Maximized;
        };
        // Stores the tracked normal geometry plus the maximized flag, so the next start restores
        // the unmaximized size and then maximizes on Opened.
        Closing += (_, _) => state.UpdatePreferences(p =>
        {
            p.WindowWidth = normalSize.Width;
            p.WindowHeight = normalSize.Height;
            p.WindowX = normalPosition.X;
            p.WindowY = normalPosition.Y;
            p.WindowMaximized = WindowState == WindowState.Maximized;
        });
    }
    /// <summary>
    /// True when no job has the id, including when jobs is empty.
    /// </summary>
    private bool HasNoJob(Guid id) => jobs.All(j => j.Id != id);
    /// <summary>
    /// True only for jobs that pass the activity filter, are finished, and are in the state
    /// "Abgeschlossen" or "Abgebrochen".
    /// </summary>
    private bool IsVisibleFinishedJob(LauncherJob j)
    { bool visible = MatchesActivityFilter(j) && j.Finished; if (visible) { string activityState = j.ActivityState; bool done; if (activityState == "Abgeschlossen" || activityState == "Abgebrochen") { done = true; } else { done = false; } visible = done; } return visible; }
    /// <summary>
    /// Throws InvalidOperationException carrying the reason when the condition is false.
    /// </summary>
    internal static void RequireTrue(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
    private async void OnRefreshRequested(object? sender, EventArgs e)
    {
        await RefreshCatalog();
    }
    private async void OnMaintenanceTick(object? sender, EventArgs e)
    {
        // The job list and banner refresh, and a waiting launcher update resumes, even when
        // background work is not allowed.
        RefreshJobs(); RefreshUpdateBanner();
        await ResumeWaitingLauncherUpdate();
        if (!startupUpdate.AllowsBackgroundWork) return;
        await MaintainDownloadCache(false);
        ScheduleCompactMigration();
        // Iterates a copy, so changes to jobs while a run is awaited do not disturb the
        // enumeration.
        foreach (LauncherJob job in jobs.Where(x => x.Deferred && x.WaitForProfile is not null).ToList())
        {
            try
            {
                // Deferred is cleared before the run, so a later tick does not start the same job
                // again.
                if (!runtime.IsProfileRunning(job.WaitForProfile!))
                {
                    job.Deferred = false;
                    await RunJob(job);
                }
            }
            catch (RuntimeException)
            {
            }
        }
    }
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // The timers stop first, so no later tick starts work after the HTTP client and cached
        // bitmaps are disposed.
        refreshTimer.Stop();
        deferredTimer.Stop();
        http.Dispose();
        foreach (Bitmap bitmap in artworkCache.Values)
        {
            bitmap.Dispose();
        }
    }
    /// <summary>
    /// Matches only buttons whose content is a TextBlock with exactly this text; Single throws
    /// unless exactly one matches.
    /// </summary>
    private Button FindButtonByText(string text) => page.GetVisualDescendants().OfType<Button>().Single(b => b.Content is TextBlock t && t.Text == text);
    private void OnTransferProgress(DownloadProgress progress)
    {
        // Posting keeps the write to transfers and the refresh on the UI thread, whichever thread
        // reports progress.
        Dispatcher.UIThread.Post(() => { transfers[progress.ArtifactPath] = progress; RefreshJobs(); });
    }
    /// <summary>
    /// Tracked means unfinished and not the self-update activity.
    /// </summary>
    private bool IsTrackedJob(LauncherJob job) => !job.Finished && job != selfUpdateActivity;
    /// <summary>
    /// Same contract as RequireTrue.
    /// </summary>
    internal static void RequireValid(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
    /// <summary>
    /// Same contract as RequireTrue.
    /// </summary>
    internal static void RequireState(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
    private async void OnTemplateFileDropped(object? sender, DragEventArgs e)
    {
        IStorageItem[] items = e.DataTransfer.TryGetFiles()?.ToArray() ?? [];
        // Only a drop of exactly one item with a template import name and a local path is
        // accepted; anything else is left unhandled.
        if (items.Length != 1 || !IsTemplateImportPath(items[0].Name)
            || items[0].TryGetLocalPath() is not { } path) return;
        // Marked handled before the await, since the handler returns to the caller at the first
        // await.
        e.Handled = true;
        try { await ShowTemplateImport(path, selectedProfile); }
        catch (Exception ex) { SetNotice("Vorlagenimport nicht möglich: " + ex.Message); }
    }
    /// <summary>
    /// One card of the activity list. Unlike an ItemsControl template it keeps
    /// its identity across refreshes, so a button press and the expander's open
    /// state survive.
    /// </summary>
    private sealed class ActivityCard
    {
        private readonly MainWindow owner;
        private readonly LauncherJob job;
        internal Control Root { get; }
        internal Expander Details { get; }
        private readonly TextBlock title, phase = Ui.Text(""),
            clock = Ui.Text(""), counters = Ui.Text("");
        private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 4 };
        private readonly Button cancel, retry, activate, error, hide;
        private readonly StackPanel body, detailBody = Ui.Stack();
        /// <summary>
        /// Stays null until BuildDetails runs; Update checks for null before writing to it.
        /// </summary>
        private TextBox detailText = null!;
        /// <summary>
        /// Keyed by step Id, so each step keeps one row across updates.
        /// </summary>
        private readonly Dictionary<string, TextBlock> stepRows = [];
        /// <summary>
        /// Details are built lazily on the first expansion, and only once.
        /// </summary>
        private bool builtDetails;
        internal ActivityCard(MainWindow owner, LauncherJob job)
        {
            this.owner = owner; this.job = job;
            title = Ui.Text(job.Name, 14, true);
            title.MaxLines = 1; title.TextTrimming = TextTrimming.CharacterEllipsis;
            phase.MaxLines = 1; phase.TextTrimming = TextTrimming.CharacterEllipsis;
            counters.MaxLines = 1; counters.TextTrimming = TextTrimming.CharacterEllipsis;
            Details = new Expander
            {
                Header = "Unteraufträge und technische Details",
                Content = detailBody,
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The expander is shown only while expanded, so it stays hidden until the chevron
            // opens it.
            Details.PropertyChanged += (_, args) =>
            {
                if (args.Property != Expander.IsExpandedProperty) return;
                Details.IsVisible = Details.IsExpanded;
                if (Details.IsExpanded) BuildDetails();
            };
            Button expander = Ui.IconButton("chevron", "Unteraufträge und Details anzeigen",
                () => Details.IsExpanded = !Details.IsExpanded);
            cancel = Ui.IconButton("close", "Abbrechen", () => owner.CancelActivity(job));
            retry = Ui.Button("Erneut versuchen", () => owner.RetryActivity(job));
            activate = Ui.Button("Aktivierung erneut versuchen", () =>
            {
                // ActivationRetry is cleared before completing, so a second click finds nothing
                // and does nothing.
                if (job.ActivationRetry is not { } pending) return;
                job.ActivationRetry = null;
                job.Status = "Aktivierung wird erneut versucht";
                job.LastProgressUtc = DateTimeOffset.UtcNow;
                pending.TrySetResult();
                owner.RefreshJobs();
            });
            error = Ui.IconButton("info", "Fehlerdetails anzeigen",
                async () => await owner.ShowPathReportText(job.ErrorDetails + "\n" + job.PreviousErrors, "Fehlerdetails"));
            hide = Ui.IconButton("close", "Ausblenden", () =>
            {
                job.Hidden = true; owner.RefreshJobs();
            });
            WrappingRow controls = Ui.Row(cancel, retry, activate, error, hide, expander);
            controls.Spacing = 3;
            Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10 };
            header.Children.Add(title);
            Grid.SetColumn(clock, 1); header.Children.Add(clock);
            Grid.SetColumn(controls, 2); header.Children.Add(controls);
            body = Ui.Stack(header, phase, progress, counters, Details);
            body.Spacing = 3;
            Root = new Border
            {
                Child = body,
                Padding = new Thickness(10, 5),
                Background = LauncherTheme.Raised,
                BorderBrush = LauncherTheme.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
            // Fills every text and button state before the card is first shown.
            Update();
        }
        private void BuildDetails()
        {
            if (builtDetails) return;
            builtDetails = true;
            foreach (LauncherJob child in job.Children)
            {
                // Child cards are reused by id, so a child keeps its expander state; new ones are
                // registered with the owner.
                if (!owner.activityCards.TryGetValue(child.Id, out ActivityCard? card))
                {
                    card = new ActivityCard(owner, child);
                    owner.activityCards.Add(child.Id, card);
                }
                detailBody.Children.Add(card.Root);
            }
            detailText = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 140 };
            detailBody.Children.Add(detailText);
            detailBody.Children.Add(Ui.IconButton("copy", "Details kopieren", async () =>
            { if (owner.Clipboard is not null) await owner.Clipboard.SetTextAsync(job.ProgressText + "\n" + job.ErrorDetails + "\n" + job.PathWarning + "\n" + job.PreviousErrors); }));
            // Runs again so the new text box and the step rows get filled right away.
            Update();
        }
        internal void Update()
        {
            // A finished job that completed or was cancelled hides its phase, progress bar and
            // counters.
            bool terminal = job.Finished && job.ActivityState is "Abgeschlossen" or "Abgebrochen";
            phase.IsVisible = progress.IsVisible = !terminal; counters.IsVisible = !terminal;
            phase.Text = ActivityPhase(job);
            // The percent is floored: 42.7 gives "Gesamt 42% · " followed by the counters.
            counters.Text = (job.Percent is { } percent ? $"Gesamt {Math.Floor(percent):0}% · " : "")
                + job.Counters;
            // Elapsed time runs to FinishedUtc when it is set, otherwise to now. 1 h 2 min 5 s
            // shows as 01:02:05; whole days are not shown.
            clock.Text = job.Status == "Geplant" ? "Geplant" : terminal ? job.ActivityState
                : ((job.FinishedUtc ?? DateTimeOffset.UtcNow) - job.StartedUtc).ToString(@"hh\:mm\:ss");
            // Spins only for a running, unscheduled job without a known percent.
            progress.IsIndeterminate = job.Status != "Geplant" && job.ActivityState == "Läuft" && job.Percent is null;
            progress.Value = job.Percent ?? 0;
            // Skipped while the box has focus, so a selection or caret the user is working with is
            // not reset.
            if (Details.IsExpanded && detailText is not null && !detailText.IsFocused)
            {
                detailText.Text = (job.ProgressText + "\n" + job.ErrorDetails + "\n" + job.PathWarning + "\n" + job.PreviousErrors).Trim();
                detailText.IsVisible = !string.IsNullOrWhiteSpace(detailText.Text);
            }
            // Set again after the text is known, so an empty counters line stays hidden.
            counters.IsVisible = !terminal && !string.IsNullOrWhiteSpace(counters.Text);
            if (Details.IsExpanded) foreach (OperationStepView operation in job.Work.Steps)
            {
                if (!stepRows.TryGetValue(operation.Id, out TextBlock? row))
                {
                    row = Ui.Text(""); stepRows.Add(operation.Id, row);
                    // Inserting at Count - 1 keeps the step rows in first-seen order ahead of the
                    // child cards and the text box: the first step goes to index 0, the second to
                    // 1.
                    detailBody.Children.Insert(stepRows.Count - 1, row);
                }
                // A completed step shows seconds, such as 2500 ms as "2.5 s". A running one shows
                // a floored percent, 0.375 as "37%". A fraction of 0 shows "ausstehend".
                row.Text = (operation.Completed ? "✓ " : "· ") + operation.Label
                    + (operation.Completed ? $" · {operation.ElapsedMilliseconds / 1000.0:0.0} s"
                        : operation.Fraction > 0 ? $" · {Math.Floor(operation.Fraction * 100):0}%" : " · ausstehend");
            }
            cancel.IsVisible = !job.Finished && job.CanCancel;
            cancel.IsEnabled = !job.Cancellation.IsCancellationRequested;
            // Retry is offered only for finished jobs whose status is not "Abgeschlossen" and that
            // allow retrying.
            retry.IsVisible = job.Finished && job.Status != "Abgeschlossen" && job.CanRetry;
            activate.IsVisible = job.ActivationRetry is not null;
            activate.IsEnabled = !job.Cancellation.IsCancellationRequested;
            error.IsVisible = job.ErrorDetails.Length > 0 || job.PreviousErrors.Length > 0;
            // Only finished top-level jobs can be hidden; child cards have no hide button.
            hide.IsVisible = job.Finished && job.Parent is null;
        }
    }
    private sealed record ModRow(
        string Folder,
        string Name,
        string PackageId,
        string Version);
    private sealed partial record
        LauncherUpdateSource(LauncherUpdate Update, Uri Uri, DistributionConfiguration Config);
}
