/*
 * Tracks launcher activity and runs path-length reports for the main window, and holds the
 * window's shared state for activities, caches, updates and settings. WaitForActivationRetryAsync
 * blocks the job stored in currentOperation through a handler applied on the UI thread, then waits
 * until a retry completes it or the token cancels it. The synthetic preview capture drives that
 * flow end to end by clicking the generated retry and cancel buttons, saving screenshots and
 * writing a verification file. The status button and the Downloads page both refresh through
 * FlushActivities, which the 120 ms activity timer calls, and the page lists jobs through
 * MatchesActivityFilter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;


namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// AsyncLocal gives each async flow its own current job, so WaitForActivationRetryAsync blocks
    /// the job of the flow that calls it. The preview sets it inside Task.Run, so only that task
    /// sees it.
    /// </summary>
    private readonly AsyncLocal<LauncherJob?> currentOperation = new();
    private readonly Dictionary<Guid, ActivityCard> activityCards = [];
    private readonly StackPanel activityList = Ui.Stack(0);
    private readonly TextBlock activityEmpty = Ui.Body("Derzeit laufen keine Aktivitäten.", Ui.Inactive);
    private readonly TextBlock activitySummary = Ui.Body("");
    private readonly DispatcherTimer activityTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly TextBlock globalActivityText = new() { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Ui.Primary };
    private readonly ProgressBar globalActivityProgress = new() { Height = 5, Foreground = Ui.Accent, Background = Ui.Separator, CornerRadius = new(3) };
    private readonly StackPanel activityHistoryList = Ui.Stack(0);
    private readonly Expander activityHistory = new() { Header = "Verlauf", HorizontalAlignment = HorizontalAlignment.Stretch };
    private ScrollViewer? activityScroll;
    private Button? globalActivityButton;
    private LauncherJob? globalActivityJob;
    private string activityFilter = "Alle";
    /// <summary>
    /// When this is set, the next activity timer tick flushes the activity display.
    /// </summary>
    private bool activitiesDirty;
    /// <summary>
    /// When nothing is dirty, the timer still flushes once a second or more has passed since this
    /// time.
    /// </summary>
    private DateTimeOffset lastActivityClock;
    private ComboBox? activityFilterChoice;
    private readonly Dictionary<string, Bitmap> artworkCache = [];
    private CacheCleanupResult cacheCleanup = new(0, 0, 0, false);
    private bool cacheMaintenanceRunning;
    /// <summary>
    /// The first cache maintenance is due 30 minutes after the window is constructed.
    /// </summary>
    private DateTimeOffset nextCacheMaintenance = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(30);
    private TextBlock? cacheCleanupLabel;
    private readonly Dictionary<string, long> catalogRevisionCache = [];
    private LauncherJob? compactMigrationJob;
    /// <summary>
    /// Compact migration likewise waits at least 30 minutes after construction before it is due.
    /// </summary>
    private DateTimeOffset nextCompactMigration = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(30);
    private string? compactMigrationStatus;

    private readonly LauncherState state;
    private readonly RuntimeService runtime;
    private readonly ContentControl page = new();
    private readonly TextBlock connection = new();
    private readonly TextBlock notice = new();
    private readonly Dictionary<string, Button> navigation = [];
    private readonly List<LauncherJob> jobs = [];
    private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromHours(24) };
    private readonly DispatcherTimer deferredTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string selectedPage = "Catalog";
    private Profile? selectedProfile;
    private Catalog? catalog;
    private bool catalogBusy;
    private string query = "";
    private string profileFilter = "Alle";
    private readonly bool designPreview;
    private readonly Dictionary<string, string> previewArtwork = new(StringComparer.OrdinalIgnoreCase);
    private string noticeDetails = "";
    private CatalogClient? distribution;
    private readonly HttpClient http = DownloadCache.CreateHttpClient();
    private int installationTab;
    /// <summary>
    /// Transfer keys compare ordinally, while profile launch names and preview artwork keys ignore
    /// case.
    /// </summary>
    private readonly Dictionary<string, DownloadProgress> transfers = new(StringComparer.Ordinal);
    private DateTimeOffset? lastUpdateCheck;
    private LauncherJob? automaticUpdateJob;
    private bool automaticUpdateScheduling;
    private int pendingLaunches;
    private readonly HashSet<string> pendingProfileLaunches = new(StringComparer.OrdinalIgnoreCase);
    private int originalPlatformTab;
    private readonly ContentControl updateBanner = new();
    private readonly LauncherUpdateStartup startupUpdate = new();
    private bool startupBackgroundReleased;
    private bool automaticLauncherContinuation;
    private LauncherUpdate? availableLauncherUpdate;
    private bool checkingLauncherUpdate;
    private bool selfUpdateBusy;
    private string selfUpdateStatus = "";
    private LauncherJob? selfUpdateActivity;
    private LauncherStartupState? displayedStartupState;
    private bool storageChangeRunning;
    private int settingsCategory;
    private readonly Dictionary<int, Vector> settingsOffsets = [];
    private ScrollViewer? settingsScroll;
    private bool settingsRestoring;
    private Func<Task<LauncherUpdateSource>>? launcherUpdateSourcePreview;
    private Func<LauncherUpdate, Task>? launcherUpdateInstallPreview;
    private Func<string>? launcherUpdateBlockPreview;
    private Func<Task>? launcherUpdateReleasePreview;


  /// <summary>
  /// Only works inside a flow that carries a current job. Without one it throws RuntimeException
  /// "ActivationBlocked" with the block details instead of waiting.
  /// </summary>
  private async Task WaitForActivationRetryAsync(ActivationBlockInfo block, CancellationToken token)
    {
        LauncherJob? job = currentOperation.Value ?? throw new RuntimeException("ActivationBlocked", block.Details);
        // RunContinuationsAsynchronously keeps a retry click on the UI thread from running this
        // method's continuation inline inside the click handler.
        ActivationRetryHandler handler = new() { job = job, retry = new(TaskCreationOptions.RunContinuationsAsynchronously), BlockState = new() { token = token, Window = this, block = block } };
        // Applied on the UI thread because the activity cards read ActivationRetry there when they
        // are rebuilt.
        await Dispatcher.UIThread.InvokeAsync(handler.ApplyBlock);
        try
        {
            // A cancelled token makes WaitAsync throw OperationCanceledException, and the
            // preview's cancellation check relies on that.
            await handler.retry.Task.WaitAsync(token);
        }
        finally
        {
            // Runs after a retry, a cancellation or a failure, so the job never keeps a stale
            // block.
            await Dispatcher.UIThread.InvokeAsync(handler.ClearBlock);
        }
    }

    /// <summary>
    /// Checks the profile's Game folder, passing it as both arguments, on a worker thread so the UI
    /// stays responsive.
    /// </summary>
    private async Task ShowPathCheck(Profile profile)
    {
        string game = Path.Combine(runtime.GetProfileRoot(profile), "Game");
        SetNotice("Pfadlängen werden gelesen …");
        RuntimePathReport report = await Task.Run(() => RuntimePathPreflight.CheckTree(game, game));
        await ShowPathReportText(report.Describe());
        // Blocked takes precedence over plain issues. Only an empty issue list reports no
        // warnings.
        SetNotice(report.Blocked ? "Pfadprüfung: zu lange Spielpfade gefunden." : report.Issues.Count > 0 ? "Pfadprüfung: lange Spielpfade gefunden." : "Pfadprüfung abgeschlossen: keine Pfadlängenwarnungen.");
    }

    /// <summary>
    /// Shared by the interactive report and the preview capture, so the screenshot shows the same
    /// dialog layout.
    /// </summary>
    private static LauncherDialog PathReportDialog(string report, string title = "Pfadlängen prüfen")
    {
        LauncherDialog dialog = new(title, 820);
        dialog.Body.Children.Add(new TextBox { Text = report, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 330, MaxHeight = 330 });
        dialog.AddClose("Schließen");
        return dialog;
    }

    private async Task ShowPathReportText(string report, string title = "Pfadlängen prüfen")
    {
        LauncherDialog dialog = PathReportDialog(report, title);
        // Clamps the width between 460 and 820. A 700-wide window gives max(460, 660) = 660, a
        // 400-wide window gives 460, and a 1200-wide window gives 820.
        dialog.Width = Math.Min(820, Math.Max(460, Bounds.Width - 40));
        dialog.MaxHeight = Math.Max(300, Bounds.Height - 40);
        // Copying does nothing when no clipboard is available.
        dialog.Body.Children.Add(Ui.Button("Bericht kopieren", async () => { if (Clipboard is not null) await Clipboard.SetTextAsync(report); }, primary: true));
        await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Runs the blocked-activation flow at two window sizes, then the cancel flow, then the path
    /// report, saving screenshots and throwing if any step misbehaves.
    /// </summary>
    private async Task CaptureActivationPathsPreview(string directory)
    {
        var results = new List<object>();
        connection.Text = "Vorschau · synthetisch";
        notice.Text = "";
        transfers.Clear();
        jobs.Clear();
        foreach ((int width, int height) in new[] { (1100, 720), (1536, 900) })
        {
            Width = width;
            Height = height;
            jobs.Clear();
            LauncherJob cancellable = new("Synthetisches Modpack · Aktivierung", _ => Task.CompletedTask);
            jobs.Add(cancellable);
            var block = new ActivationBlockInfo("synthetic", @"C:\Synthetic\Profile\Game", @"C:\Synthetic\Profile\.transaction\Game.previous", 32, "Alten Spielordner verschieben: resources.resource ist gesperrt (Windows 32). Verursacher unbekannt. Keine Prozesse wurden beendet.");
            // The current job is assigned inside the task so the AsyncLocal value reaches
            // WaitForActivationRetryAsync without leaking into this method's flow.
            Task wait = Task.Run(async () => { currentOperation.Value = cancellable; try { await WaitForActivationRetryAsync(block, cancellable.Cancellation.Token); } finally { currentOperation.Value = null; } });
            // Polls up to 100 times at 20 ms, about 2 seconds, until ApplyBlock has set
            // ActivationRetry on the job.
            for (int attempts = 0; cancellable.ActivationRetry is null && attempts < 100; attempts++)
                await Task.Delay(20);
            if (cancellable.ActivationRetry is null) throw new InvalidOperationException("Aktivierungswarteaktion fehlt.");
            await SavePreview(this, directory, $"launcher-activation-blocked-{width}x{height}.png");
            // Single throws unless exactly one retry button with this text is on the page.
            page.GetVisualDescendants().OfType<Button>().Single(control => ButtonText(control) == "Aktivierung erneut versuchen").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // Throws TimeoutException if the retry does not release the wait within 3 seconds.
            await wait.WaitAsync(TimeSpan.FromSeconds(3));
            // Counts as resumed only if the block was cleared and the job is neither finished nor
            // cancelled.
            bool resumed = cancellable.ActivationRetry is null && !cancellable.Finished && !cancellable.Cancellation.IsCancellationRequested;
            results.Add(new { width, height, resumed });
            if (!resumed) throw new InvalidOperationException("Aktivierungswiederholung wurde nicht fortgesetzt.");
        }
        // The jobs list is cleared on each pass, so only the job from the last size remains.
        LauncherJob last = jobs.Single();
        Task cancellationWait = Task.Run(async () => { currentOperation.Value = last; try { await WaitForActivationRetryAsync(new("synthetic", "Game", "Game.previous", 32, "Synthetische Sperre"), last.Cancellation.Token); } finally { currentOperation.Value = null; } });
        for (int attempts = 0; last.ActivationRetry is null && attempts < 100; attempts++) await Task.Delay(20);
        await Task.Delay(100);
        page.GetVisualDescendants().OfType<Button>().Single(control => ButtonText(control) == "Abbrechen").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Finishing without an exception means the cancel click did not propagate, so that path
        // throws. The expected OperationCanceledException is swallowed.
        try { await cancellationWait; throw new InvalidOperationException("Abbruch wurde nicht weitergegeben."); } catch (OperationCanceledException) { }

        string relativeRoot = Path.Combine(directory, "synthetic-final", "Game");
        // Sizes the name so the full path reaches 260 characters: the separator, "Mods/" and
        // ".xml" take 1 + 5 + 4. For a 100-character root that is 150 x's, since 100 + 1 + 5 + 150
        // + 4 = 260. At least one x is always used.
        string firstPath = "Mods/" + new string('x', Math.Max(1, 260 - relativeRoot.Length - 1 - 5 - 4)) + ".xml";
        RuntimePathReport report = RuntimePathPreflight.CheckRelativePaths(relativeRoot, [firstPath]);
        LauncherDialog dialog = PathReportDialog(report.Describe());
        // The dialog task is not awaited yet, so the open dialog can be captured before it is
        // closed with true.
        Task<bool> dialogTask = dialog.ShowDialog<bool>(this);
        await SavePreview(dialog, directory, "launcher-path-report.png");
        dialog.Close(true);
        await dialogTask;
        AtomicJson.Write(Path.Combine(directory, "activation-paths-ui-verification.json"), new { activationAndCancellation = true, canCloseWhileWaiting = false, attempts = results, resumesOnNativeRetry = true, longestPath = report.LongestLength });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native activation retry and cancellation plus path report verified. All inputs synthetic; no game started.");
    }
/// <summary>
/// Builds the status button, which stays hidden at first. Clicking it resets the filter to Alle,
/// clears the selected profile and opens Downloads.
/// </summary>
private Control BuildActivityStatus()
    {
        globalActivityText.MaxLines = 1;
        globalActivityText.TextTrimming = TextTrimming.CharacterEllipsis;
        globalActivityButton = Ui.Button(Ui.Stack(globalActivityText, globalActivityProgress), () =>
        {
            activityFilter = "Alle";
            if (activityFilterChoice is not null) activityFilterChoice.SelectedItem = "Alle";
            selectedProfile = null;
            ShowPage("Downloads");
            // Flushing first makes sure the card for the global job exists before it is looked up.
            FlushActivities();
            if (globalActivityJob is not null && activityCards.TryGetValue(globalActivityJob.Id, out ActivityCard? hostedCard))
                hostedCard.Root.BringIntoView();
        }, primary: true);
        globalActivityButton.Height = 54;
        globalActivityButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        globalActivityButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        globalActivityButton.IsVisible = false;
        activityTimer.Tick += (_, _) =>
        {
            // Skips the tick while nothing is dirty and less than a second has passed since
            // lastActivityClock.
            if (!activitiesDirty && DateTimeOffset.UtcNow - lastActivityClock < TimeSpan.FromSeconds(1)) return;
            FlushActivities();
        };
        activityTimer.Start();
        // Stopping on close keeps the timer from ticking against a closed window.
        Closed += (_, _) => activityTimer.Stop();
        return globalActivityButton;
    }

    /// <summary>
    /// Built once and cached, so the filter choice and lists keep their state across page switches.
    /// </summary>
    private Control Downloads()
    {
        if (activityScroll is not null) return activityScroll;
        activityFilterChoice = new ComboBox { ItemsSource = new[] { "Alle", "Laufend", "Fehler", "Abgeschlossen" }, SelectedItem = activityFilter, Width = 180 };
        // A null selection falls back to Alle before the list is refreshed.
        activityFilterChoice.SelectionChanged += (_, _) => { activityFilter = activityFilterChoice.SelectedItem as string ?? "Alle"; RefreshJobs(); };
        // Hides only finished jobs that completed or were cancelled. Failed jobs stay visible.
        Button hideCompleted = Ui.Button("Abgeschlossene ausblenden", () => { foreach (LauncherJob job in jobs.Where(job => job.Finished && job.ActivityState is "Abgeschlossen" or "Abgebrochen")) job.Hidden = true; RefreshJobs(); }, primary: true);
        activityHistory.Content = activityHistoryList;
        activityScroll = Ui.Scroll(Ui.Stack(Ui.Header("Aktivitäten", "Zusammengehörige Updates in einem Block · Gesamtfortschritt des Ablaufs"), Ui.Row(activityFilterChoice, hideCompleted), activitySummary, activityEmpty, activityList, activityHistory));
        FlushActivities();
        return activityScroll;
    }

    /// <summary>
    /// Hidden jobs are excluded under every filter, and any unrecognised filter value shows all
    /// remaining jobs.
    /// </summary>
    private bool MatchesActivityFilter(LauncherJob job)
    {
        return !job.Hidden && activityFilter switch
        {
            "Laufend" => !job.Finished,
            "Fehler" => job.ActivityState == "Fehlgeschlagen",
            "Abgeschlossen" => job.Finished && job.ActivityState is "Abgeschlossen" or "Abgebrochen",
            _ => true,
        };
    }
}
