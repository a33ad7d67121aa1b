/*
 * Builds and runs the launcher's main window. The constructor reads the command line:
 * "--capture-ui" switches to an isolated design-preview mode whose state lives under the capture
 * folder, and "--state-root" picks the state folder otherwise. It then creates the state and
 * runtime objects, builds the visual shell, wires two timers for catalog refresh and deferred
 * background work, and opens the overview page. BuildShell lays out the sidebar navigation, notice
 * bar, page host and, on Windows, a custom caption bar; ShowPage swaps the page host's content by
 * page name. CaptureCompactUi scripts an end-to-end check of compact profile migration, writing
 * screenshots and a JSON result.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Net.Http;
using System.Security.Cryptography;

namespace Telsatec.RimWorld.Launcher;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs once per window size: creates a profile, moves its folder to a legacy
    /// "Profiles/&lt;id&gt;" location, runs the migration while the folder is locked, then runs it
    /// again unlocked. Any failed check throws InvalidOperationException, so the result files at
    /// the end are written only when both sizes pass.
    /// </summary>
    async Task CaptureCompactUi(string directory, Library library)
    {
        var results = new List<object>();
        // Two sizes, 1100x720 and 1536x900; the width goes into every screenshot file name, e.g.
        // "migration-deferred-1100.png".
        foreach (var size in new[] { (1100, 720), (1536, 900) })
        {
            Width = size.Item1;
            Height = size.Item2;
            var profile = runtime.CreateProfile(library, "Synthetische Profilmigration", "personal", "1.6", "win-x64");
            var oldRoot = runtime.GetProfileRoot(profile);
            // Rewrites the profile to a legacy relative root, moves the folder there and saves
            // profile.json inside it, so the stored profile points at the moved folder.
            profile.Paths.Root = "Profiles/" + profile.Id;
            var legacyRoot = Path.Combine(library.RootPath, profile.Paths.Root);
            Directory.Move(oldRoot, legacyRoot);
            AtomicJson.Write(Path.Combine(legacyRoot, "profile.json"), profile);
            // Called for its effect only; the returned list is discarded.
            runtime.ListProfiles();
            // Clears jobs and the selected profile so the Downloads page shows only the migration
            // job.
            jobs.Clear();
            selectedProfile = null;
            ShowPage("Downloads");
            // The constructor's action does nothing; the migration itself runs in ProgressAction.
            compactMigrationJob = new("Profilordner automatisch verkürzen", _ => Task.CompletedTask);
            compactMigrationJob.ProgressAction = async (token, progress) =>
            {
                var migration = await runtime.MigrateCompactProfilesAsync(token, progress);
                // Any incomplete result yields the deferred status. ErrorDetails joins the
                // messages of incomplete results with newlines and is empty when all completed.
                compactMigrationStatus = migration.Any(r => !r.Completed)
                    ? "Zurückgestellt · Profil wird verwendet" : "Abgeschlossen";
                compactMigrationJob.ErrorDetails = string.Join("\n", migration.Where(r => !r.Completed).Select(r => r.Message));
            };
            jobs.Add(compactMigrationJob);
            // FileShare.None holds an exclusive lock file inside the legacy folder for the whole
            // first run, so migration of this profile is expected to be deferred.
            using (new FileStream(Path.Combine(legacyRoot, ".profile.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                await RunJob(compactMigrationJob);
                // The first run passes only if the job status starts with "Zurückgestellt" and the
                // legacy folder still exists.
                if (!compactMigrationJob.Status.StartsWith("Zurückgestellt") ||
                    !Directory.Exists(legacyRoot))
                    throw new InvalidOperationException("Sperre wurde nicht zurückgestellt.");
                await SavePreview(this, directory, $"migration-deferred-{size.Item1}.png");
                // The details task is kept, not awaited yet; the 100 ms delay lets its dialog open
                // so it can be captured. Single throws unless exactly one LauncherDialog is owned.
                var details = ShowPathReportText(compactMigrationJob.ErrorDetails!, "Migrationsdetails");
                await Task.Delay(100);
                var dialog = OwnedWindows.OfType<LauncherDialog>().Single();
                await SavePreview(dialog, directory, $"migration-details-{size.Item1}.png");
                dialog.Close(true);
                await details;
            }
            // Reached after the lock stream is disposed; Finished is reset so the same job object
            // runs a second time.
            compactMigrationJob.Finished = false;
            await RunJob(compactMigrationJob);
            // The migration passes only if the reloaded profile's root differs from the legacy
            // root and the legacy folder is gone.
            var current = runtime.ListProfiles().Single(p => p.Id == profile.Id);
            if (current.Paths.Root == profile.Paths.Root || Directory.Exists(legacyRoot))
                throw new InvalidOperationException("Migration nicht abgeschlossen.");
            await SavePreview(this, directory, $"migration-complete-{size.Item1}.png");
            ShowProfile(current);
            await SavePreview(this, directory, $"migration-profile-{size.Item1}.png");
            // Confirms the opened profile page shows the profile name in some TextBlock.
            if (!this.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(current.Name) == true))
                throw new InvalidOperationException("Migriertes Profil nicht geöffnet.");
            results.Add(new { width = size.Item1, height = size.Item2, profileId = current.Id, current.Paths.Root, completed = true, profileOpened = true, deferred = true });
        }
        // Written after both sizes pass; capture-complete.txt is written last.
        AtomicJson.Write(Path.Combine(directory, "compact-ui-verification.json"),
            new { succeeded = true, mutatedAutomatically = false, captures = results });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"),
            "Compact migration native verification succeeded.");
    }

    /// <summary>
    /// arguments may be null; "arguments ?? []" lets both flag lookups treat it as empty.
    /// </summary>
    internal MainWindow(string[]? arguments = null)
    {
        // The folder is the argument after the flag, made absolute. If the flag is the last
        // argument, the folder is null and capture mode stays off.
        var captureIndex = Array.IndexOf(arguments ?? [], "--capture-ui");
        var captureDirectory = captureIndex >= 0 && arguments!.Length > captureIndex + 1
            ? Path.GetFullPath(arguments[captureIndex + 1]) : null;
        designPreview = captureDirectory is not null;
        if (designPreview) startupUpdate.Current();
        var stateIndex = Array.IndexOf(arguments ?? [], "--state-root");
        var explicitState = stateIndex >= 0 && arguments!.Length > stateIndex + 1
            ? Path.GetFullPath(arguments[stateIndex + 1]) : null;
        // In capture mode the state always lives in "DesignState" under the capture folder,
        // ignoring "--state-root"; otherwise a null explicitState is passed through.
        state = new(captureDirectory is null ? explicitState : Path.Combine(captureDirectory, "DesignState"));
        runtime = new(state.Root);
        runtime.ActivationBlockedAsync = async (info, token) =>
            await WaitForActivationRetryAsync(info, token);
        // Retention preference is bounded to 1..5, e.g. 0 becomes 1 and 9 becomes 5.
        runtime.SessionRetentionCount = Math.Clamp(state.Preferences.SessionRetention, 1, 5);
        Ui.ReportError = SetNotice;
        // Server defaults are applied only outside design preview and only when the state loaded
        // without a warning; a failure becomes a notice instead of an exception.
        if (!designPreview && state.LoadWarning is null)
        {
            try { state.InitializeServerDefaults(); }
            catch (Exception ex) { SetNotice(
                $"Servervorgaben konnten nicht übernommen werden: {ex.Message}"); }
        }
        Title = "RimWorld · Privater Launcher";
        Icon = Ui.ApplicationIcon;
        Width = 1360;
        Height = 860;
        MinWidth = 960;
        MinHeight = 600;
        CanResize = true;
        // Removes the native frame on Windows; BuildShell adds its own caption bar with drag and
        // window buttons there.
        if (OperatingSystem.IsWindows()) SystemDecorations = SystemDecorations.None;
        Background = LauncherTheme.Background;
        FontFamily = new("Segoe UI, sans-serif");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BuildShell();
        EnableTemplateDrop();
        // Saved placement is skipped in preview so captures keep the fixed size set here.
        if (!designPreview) RestoreWindowPlacement();
        Opened += async (_, _) =>
        {
            // Capture mode returns early, skipping health confirmation, session resume and the
            // automatic update check.
            if (captureDirectory is not null)
            {
                await CapturePreview(captureDirectory);
                return;
            }
            LauncherSelfUpdate.ConfirmHealthy(Environment.GetCommandLineArgs().Skip(1).ToArray());
            if (state.LoadWarning is not null) SetNotice(state.LoadWarning);
            try
            {
                var sessionErrors = await runtime.ResumeSessionsAsync();
                // Each session error is shown as "Code: Message", joined with " · ".
                if (sessionErrors.Count > 0) SetNotice(
                    "Sitzungswiederaufnahme: " + string.Join(" · ", sessionErrors.Select(x => $"{x.Code}: {x.Message}")));
            }
            catch (Exception ex) { SetNotice($"Sitzungen konnten nicht vollständig wieder aufgenommen werden: {ex.Message}"); }
            await CheckLauncherUpdate(automatic: true);
        };
        refreshTimer.Tick += async (_, _) => await RefreshCatalog();
        refreshTimer.Start();
        // Refreshes jobs and the update banner and resumes a waiting update on every tick; cache
        // maintenance, migration scheduling and deferred jobs run only while startupUpdate allows
        // background work.
        deferredTimer.Tick += async (_, _) =>
        {
            RefreshJobs();
            RefreshUpdateBanner();
            await ResumeWaitingLauncherUpdate();
            if (!startupUpdate.AllowsBackgroundWork) return;
            await MaintainDownloadCache(false);
            ScheduleCompactMigration();
            // ToArray snapshots the matching jobs so the loop never enumerates jobs while awaiting
            // RunJob.
            foreach (var deferredJob in jobs.Where(x => x.Deferred && x.WaitForProfile is not null).ToArray())
            {
                // Deferred is cleared before running so later ticks do not restart the job. A
                // RuntimeException from IsProfileRunning leaves it deferred for the next tick; one
                // from RunJob leaves it no longer deferred.
                try { if (!runtime.IsProfileRunning(deferredJob.WaitForProfile!)) { deferredJob.Deferred = false; await RunJob(deferredJob); } }
                catch (RuntimeException) { }
            }
        };
        deferredTimer.Start();
        // Stops both timers and disposes the HTTP client and every cached artwork entry when the
        // window closes.
        Closed += (_, _) =>
        {
            refreshTimer.Stop();
            deferredTimer.Stop();
            http.Dispose();
            foreach (var cached in artworkCache.Values) cached.Dispose();
        };
        ShowPage("Übersicht");
        RefreshUpdateBanner();
    }

    void BuildShell()
    {
        // Column 0 is the 212-pixel sidebar; column 1 holds the update banner (row 0), page host
        // (row 1) and status area (row 2).
        var shell = new Grid { ColumnDefinitions = new("212,*"), Background = Brushes.Transparent };
        var sidebar = new Grid
        {
            RowDefinitions = new("Auto,*,Auto"),
            Margin = new(12, 25, 12, 20)
        };
        var brand = new Image
        {
            Source = Ui.ArtworkBitmap("rimworld-wordmark-original"),
            Width = 174,
            Height = 32,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(brand, "RimWorld");
        var label = Ui.Text("L A U N C H E R", 10);
        label.Margin = new(3, 0, 0, 0);
        var mark = Ui.Stack(brand,
            label);
        mark.Spacing = 4;
        mark.Margin = new(7, 0, 0, 30);
        sidebar.Children.Add(mark);
        var menu = new StackPanel { Spacing = 5 };
        // The page name is the navigation key; "Downloads" is only labelled "Aktivitäten" on
        // screen.
        foreach (var entry in new[] {
            ("Übersicht", "home"),
            ("Installationen", "box"),
            ("Originalarchive", "archive"),
            ("Modpacks", "grid"),
            ("Vorlagen", "archive"),
            ("Downloads", "download"),
            ("Backups", "backup"),
            ("Einstellungen", "settings")})
        {
            var name = entry.Item1;
            var content = Ui.Row(Ui.Icon(entry.Item2),
                Ui.Text(name == "Downloads" ? "Aktivitäten" : name, 13));
            content.Spacing = 12;
            // Clearing selectedProfile first means the chosen page opens even when a profile view
            // is showing.
            var button = Ui.Button(content, () =>
            {
                selectedProfile = null;
                ShowPage(name);
            }, "nav");
            // ShowPage uses these keys to mark the current button with the "selected" class.
            navigation[name] = button;
            menu.Children.Add(button);
        }
        Grid.SetRow(menu, 1);
        sidebar.Children.Add(menu);
        var dot = new Ellipse { Width = 8, Height = 8, Fill = Brush.Parse("#748995"),
            VerticalAlignment = VerticalAlignment.Center };
        // The dot turns green while the connection text starts with "Online" (ordinal match) and
        // gray otherwise.
        connection.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) dot.Fill = Brush.Parse(connection.Text?.StartsWith("Online", StringComparison.Ordinal) == true ? "#46AF70" : "#748995"); };
        // Uses three version parts, e.g. 1.2.3; "1.1.0" is shown when the assembly has no version.
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.1.0";
        var bottom = Ui.Stack(Ui.Row(dot, connection), Ui.Text($"v{version} · Inoffizieller privater Launcher", 10));
        bottom.Spacing = 7;
        if (designPreview) bottom.Children.Add(Ui.Text("Designvorschau · isolierte Beispieldaten", 10));
        bottom.Margin = new(16, 0, 0, 0);
        Grid.SetRow(bottom, 2);
        sidebar.Children.Add(bottom);
        var sideBorder = new Border { Child = sidebar, Background = Brushes.Transparent,
            BorderBrush = Brush.Parse("#703C4B55"), BorderThickness = new(0, 0, 1, 0) };
        shell.Children.Add(sideBorder);
        var contentShell = new Grid { RowDefinitions = new("Auto,*,Auto") };
        // Long notices are cut to two lines with an ellipsis; the full text is reached through the
        // Details button.
        notice.MaxLines = 2;
        notice.TextTrimming = TextTrimming.CharacterEllipsis;
        var noticeGrid = new Grid { ColumnDefinitions = new("*,Auto,Auto") };
        noticeGrid.Children.Add(notice);
        var details = Ui.Button("Details", async () =>
            await ShowPathReportText(noticeDetails, "Vorgangsdetails"), null, true);
        Grid.SetColumn(details, 1);
        noticeGrid.Children.Add(details);
        // Setting an empty notice hides the bar through the text-change handler below.
        var dismiss = Ui.Button("Schließen", () => SetNotice(""), null, true);
        Grid.SetColumn(dismiss, 2);
        noticeGrid.Children.Add(dismiss);
        var noticeBorder = new Border {
            Name = "OperationNotice",
            MaxHeight = 84,
            ClipToBounds = true,
            Child = noticeGrid,
            Background = Brush.Parse("#19262E"),
            BorderBrush = LauncherTheme.Line,
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(24, 8)
        };
        // Visibility follows the notice text: blank or whitespace hides the bar. It starts hidden.
        notice.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty)
            noticeBorder.IsVisible = !string.IsNullOrWhiteSpace(notice.Text); };
        noticeBorder.IsVisible = false;
        var status = Ui.Stack(BuildActivityStatus(), noticeBorder);
        status.Spacing = 0;
        Grid.SetRow(status, 2);
        contentShell.Children.Add(status);
        updateBanner.Margin = new(24, 36, 24, 0);
        contentShell.Children.Add(updateBanner);
        page.Margin = new(24, 20, 24, 20);
        Grid.SetRow(page, 1);
        contentShell.Children.Add(page);
        Grid.SetColumn(contentShell, 1);
        shell.Children.Add(contentShell);
        // Layers from back to front: wallpaper, a readability overlay that ignores input, the
        // shell, and on Windows the caption bar.
        var appSurface = new Grid { Background = LauncherTheme.Background };
        appSurface.Children.Add(Ui.Wallpaper());
        appSurface.Children.Add(new Border {
            Name = "WallpaperReadability",
            Background = LauncherTheme.WallpaperReadability,
            IsHitTestVisible = false,
            Focusable = false
        });
        appSurface.Children.Add(shell);
        if (OperatingSystem.IsWindows())
        {
            var caption = new Grid
            {
                ColumnDefinitions = new("*,Auto"),
                Height = 34,
                VerticalAlignment = VerticalAlignment.Top,
                ZIndex = 20
            };
            var drag = new Border { Background = Brushes.Transparent };
            // A double click toggles maximized; a single left press starts a window drag.
            drag.PointerPressed += (_, e) =>
            {
                if (e.ClickCount == 2)
                    WindowState = WindowState == WindowState.Maximized
                        ? WindowState.Normal : WindowState.Maximized;
                else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    BeginMoveDrag(e);
            };
            caption.Children.Add(drag);
            var controls = Ui.Row(
                Ui.Button(Ui.Icon("minimize"), () => WindowState = WindowState.Minimized, "chrome"),
                Ui.Button(Ui.Icon("maximize"), () => WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized, "chrome"),
                Ui.Button(Ui.Icon("close"), Close, "chrome"));
            controls.Spacing = 0;
            Grid.SetColumn(controls, 1);
            caption.Children.Add(controls);
            appSurface.Children.Add(caption);
        }
        Content = WindowChrome.Attach(this, appSurface, true);
    }

    /// <summary>
    /// Content is rebuilt on every call. An unknown name shows the overview, but selectedPage keeps
    /// the unknown name and no navigation button is marked.
    /// </summary>
    void ShowPage(string name)
    {
        selectedPage = name;
        foreach (var entry in navigation)
            entry.Value.Classes.Set("selected", entry.Key == name);
        page.Content = name switch
        {
            "Übersicht" => Overview(),
            "Installationen" => Installations(),
            "Originalarchive" => OriginalArchives(),
            "Modpacks" => Modpacks(),
            "Vorlagen" => Ui.Scroll(TemplateBrowser()),
            "Downloads" => Downloads(),
            "Backups" => Backups(),
            "Einstellungen" => Settings(),
            _ => Overview()
        };
    }

}
