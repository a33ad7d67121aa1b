/*
 * Runs the launcher window in an isolated preview mode. It seeds synthetic profiles, installations
 * and a catalog, renders pages and dialogs to PNG files, and checks UI behaviour against expected
 * values. CapturePreview is the entry point: it prepares the output directory, then either hands
 * off to a capture routine picked by a command-line switch or renders the default page set. It
 * always ends the application with exit code 0 or 1. CapturePerformancePreview is one of those
 * routines: it feeds hand-made progress reports into a job at two window sizes and throws unless
 * every check passes. The files capture-complete.txt or capture-error.txt record the outcome.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any failed check or missing control ends in an exception, which propagates to the catch in
    /// CapturePreview and is written to capture-error.txt there; success writes a JSON summary and
    /// the completion marker.
    /// </summary>
    private async Task CapturePerformancePreview(string directory)
    {
        connection.Text = "Vorschau · synthetisch";
        notice.Text = "";
        // Empties the shared transfer and job collections so earlier entries do not appear on the
        // Downloads page or interfere with the single-progress-bar lookup below.
        transfers.Clear();
        jobs.Clear();
        var results = new List<object>();
        // Each size gets a fresh job and repeats every check, so layout-dependent lookups are
        // verified at both the smaller and the wider window.
        foreach (var size in new[] { (Width: 1100, Height: 720), (Width: 1536, Height: 900) })
        {
            Width = size.Width;
            Height = size.Height;
            jobs.Clear();
            // The job's work delegate does nothing; progress is driven by hand below. StartedUtc
            // is backdated 42 seconds so elapsed time is non-zero when rates are shown.
            var job = new LauncherJob("Synthetisches Modpack · Installation", _ => Task.CompletedTask)
            {
                StartedUtc = DateTimeOffset.UtcNow.AddSeconds(-42)
            };
            jobs.Add(job);
            ShowPage("Downloads");
            var progress = JobProgress(job);
            // Percent comes from the aggregate byte totals, not the single file: 240,000,000 of
            // 800,000,000 bytes is 30, even though the file itself reports 18432 of 18432.
            progress.Report(new OperationProgress("Modinventar prüfen", "Mods/Synthetic/Textures/First.png", 18432, 18432, 12400, 46483, 240_000_000, 800_000_000));
            // Gives the reporter time to apply the first report before job.Percent is read.
            await Task.Delay(250);
            var firstPercent = job.Percent;
            // 248,000,000 of 800,000,000 bytes gives 31, and the file counter advances to 12401 of
            // 46483.
            progress.Report(new OperationProgress("Modinventar prüfen", "Mods/Synthetic/Textures/Next.png", 1024, 1024, 12401, 46483, 248_000_000, 800_000_000));
            await SavePreview(this, directory, $"launcher-performance-{size.Width}x{size.Height}.png", 1.0);

            // Expects exactly 30 after the first report and 31 after the second, proving the job
            // follows the byte aggregate.
            var aggregate = firstPercent == 30 && job.Percent == 31;
            // The status must render the counters with '.' as thousands separator, as in "12.401
            // von 46.483".
            var counter = job.Status.Contains("12.401 von 46.483", StringComparison.Ordinal);
            var speed = job.ProgressText.Contains("/s", StringComparison.Ordinal);
            var nextFile = job.ProgressText.Contains("Next.png", StringComparison.Ordinal);
            // Single throws if the page holds zero or several progress bars, so that case surfaces
            // as an exception rather than a false flag.
            var phaseBar = page.GetVisualDescendants().OfType<ProgressBar>().Single() is { IsIndeterminate: false, Value: 31 };

            // Search-phase reports carry only a file count and no totals. Two arrive back to back,
            // so the check below needs the later count of 12402 to survive coalescing.
            progress.Report(new OperationProgress("Dateien suchen", "Mods/Synthetic", FilesCompleted: 12401));
            progress.Report(new OperationProgress("Dateien suchen", "Mods/Synthetic/Last", FilesCompleted: 12402));
            await Task.Delay(350);
            // With no totals, Percent must be null (indeterminate), and the status must show the
            // last count, not the first.
            var searchIndeterminate = job.Percent is null && job.Status.Contains("12.402", StringComparison.Ordinal);
            // Applied directly rather than through the reporter, so the result is visible at once.
            // With only file counters, 50 of 100 must still yield 50 percent.
            ApplyJobProgress(job, new OperationProgress("Basis vorbereiten", "Game/Synthetic.bin", FilesCompleted: 50, TotalFiles: 100));
            var legacyCompatible = job.Percent == 50;

            // Backdates the last progress by 31 seconds so the activity flush treats the job as
            // stalled and shows the waiting text.
            job.LastProgressUtc = DateTimeOffset.UtcNow.AddSeconds(-31);
            FlushActivities();
            await Task.Delay(100);
            var waiting = page.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text?.Contains("Warte auf Dateisystem/Netzwerk", StringComparison.Ordinal) == true);
            // Finds the cancel button by its caption and raises a real Click event; Single throws
            // if no button or several buttons match.
            page.GetVisualDescendants().OfType<Button>().Single(button => ButtonText(button) == "Abbrechen").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // A report that arrives after cancellation must not replace the "Abbruch angefordert"
            // status checked below.
            ApplyJobProgress(job, new OperationProgress("Aktivierung"));

            var cancellation = job.Cancellation.IsCancellationRequested && job.Status.Contains("Abbruch angefordert", StringComparison.Ordinal);
            // Anonymous objects, one per size, become the Results array in the JSON summary.
            results.Add(new { size.Width, size.Height, aggregate, counter, speed, nextFile, phaseBar, searchIndeterminate, legacyCompatible, waiting, cancellation });
            if (!aggregate || !counter || !speed || !nextFile || !phaseBar || !searchIndeterminate || !legacyCompatible || !waiting || !cancellation) throw new InvalidOperationException("Native Prüfung des Phasenfortschritts fehlgeschlagen.");
        }
        // The summary is written only after both sizes pass, because any failure has already
        // thrown.
        AtomicJson.Write(Path.Combine(directory, "performance-ui-verification.json"), new { Verified = true, HandOffAttempted = false, Results = results });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native aggregate progress, changing files, speed, trailing coalesced report, indeterminate search, legacy counters, wait and cancellation verified at both sizes.");
    }

    /// <summary>
    /// exitCode stays 0 unless the catch runs; the finally block always ends the application with
    /// it.
    /// </summary>
    private async Task CapturePreview(string directory)
    {
        int exitCode = 0;
        try
        {
            Directory.CreateDirectory(directory);
            // Removes markers from an earlier run so a marker present afterwards comes from this
            // run. File.Delete does not fail when the file is absent.
            File.Delete(Path.Combine(directory, "capture-complete.txt"));
            File.Delete(Path.Combine(directory, "capture-error.txt"));
            Title = "RimWorld Launcher · isolierte Designvorschau";
            // This switch is handled before the cache path, server defaults and library are set
            // up, so that capture starts from an unseeded state.
            if (Environment.GetCommandLineArgs().Contains("--capture-startup-update")) { await CaptureStartupUpdate(directory); return; }
            // Points the cache into the output directory so the preview writes nothing outside it.
            state.Preferences.CachePath = Path.Combine(directory, "DesignCache");
            state.InitializeServerDefaults(RuntimeService.DefaultServers());
            var library = runtime.Libraries.Register(Path.Combine(directory, "DesignLibrary"), "Designvorschau");
            // Switches are tested in order and the first match wins; these routines receive the
            // library but run before the preview profiles and catalog are created.
            if (Environment.GetCommandLineArgs().Contains("--capture-profile-processes")) { await CaptureProfileProcesses(directory, library); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-diagnostics")) { await CaptureDiagnostics(directory, library); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-cache-retention")) { await CaptureCacheRetentionAsync(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-launch-policy")) { await CaptureLaunchPolicy(directory, library); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-templates")) { await CaptureTemplates(directory, library); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-profile-paths", StringComparer.Ordinal)) { await CaptureProfilePathsAsync(directory, library); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-game-settings-ui")) { await CaptureGameSettingsUi(directory, library); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-compact-ui")) { await CaptureCompactUi(directory, library); return; }
            var arcticArt = PreviewArtifact("colony-arctic");
            var nightArt = PreviewArtifact("colony-night");
            var neutralArt = PreviewArtifact("planet-fallback");
            // Only the Arctic profile is kept, because the profile page, dialogs and the UX
            // capture need it later.
            var arctic = await SeedPreviewProfile(library, "Arctic Survival", "official", "preview-arctic", "v2.3.0", "colony-arctic", arcticArt, [arcticArt, nightArt, neutralArt]);
            await SeedPreviewProfile(library, "Multiplayer", "official", "preview-multiplayer", "v1.4.1", "colony-night", nightArt, [nightArt, arcticArt, neutralArt], minutes: 1, multiplayer: true);
            await SeedPreviewProfile(library, "Vanilla 1.6", "vanilla", "", "", "planet-fallback", neutralArt, [], minutes: 7);
            await SeedPreviewProfile(library, "Arctic · Eigene Kopie", "personal", "preview-arctic", "v2.3.0", "colony-arctic", arcticArt, [arcticArt], minutes: 14);
            // Two builds for each of two game lines, so installation lists show several entries
            // per line.
            foreach (var installed in new[] { ("1.6", 4633L), ("1.6", 4600L), ("1.5", 4062L), ("1.5", 4050L) }) SeedPreviewInstallation(library, installed.Item1, installed.Item2);
            // Replaces the window's catalog with two packs whose IDs and release IDs match the
            // seeded official profiles.
            catalog = new Catalog
            {
                CatalogRevision = 1,
                GeneratedUtc = DateTimeOffset.UtcNow,
                Modpacks = [
                    new CatalogPack { PackId = "preview-arctic", Name = "Arctic Survival", GameLine = "1.6", LatestSequence = 3, Description = "Überlebe in einer eisigen, gnadenlosen Welt. Entdecke arktische Biome, neue Herausforderungen und eine sorgfältig zusammengestellte Kolonieerfahrung.", Artwork = new Artwork { Cover = arcticArt, Banner = arcticArt, Screenshots = [arcticArt, nightArt, neutralArt] }, Releases = [new CatalogPackRelease { ReleaseId = "v2.3.0", Label = "v2.3.0", Sequence = 3 }] },
                    new CatalogPack { PackId = "preview-multiplayer", Name = "Multiplayer", GameLine = "1.6", LatestSequence = 1, Description = "Eine gemeinsame Geschichte am Rand der bekannten Welt. Baue mit deiner Gruppe eine Kolonie auf und meistere ihre Herausforderungen.", Artwork = new Artwork { Cover = nightArt, Banner = nightArt }, Releases = [new CatalogPackRelease { ReleaseId = "v1.4.1", Label = "v1.4.1", Sequence = 1 }] }]
            };
            // One entry has no architecture, so the archive list also covers that case.
            catalog.OriginalDownloads = [
                PreviewOriginal("windows", "x64", "RimWorld", "base"),
                PreviewOriginal("windows", "x64", "Royalty", "dlc"),
                PreviewOriginal("macos", "arm64", "RimWorld", "base"),
                PreviewOriginal("linux", null, "RimWorld", "base")
            ];
            // These routines need the seeded profiles and catalog, so their switches are tested
            // only after seeding.
            if (Environment.GetCommandLineArgs().Contains("--capture-ux", StringComparer.Ordinal)) { await CaptureUx(directory, arctic); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-activities", StringComparer.Ordinal)) { await CaptureActivities(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-long-path-ui", StringComparer.Ordinal)) { await CaptureLongPathUi(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-activation-paths", StringComparer.Ordinal)) { await CaptureActivationPathsPreview(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-performance", StringComparer.Ordinal)) { await CapturePerformancePreview(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-repair", StringComparer.Ordinal)) { await CaptureRepairPreview(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-join", StringComparer.Ordinal)) { await CaptureJoinPreview(directory); return; }
            if (Environment.GetCommandLineArgs().Contains("--capture-wallpaper", StringComparer.Ordinal)) { await CaptureWallpaperPreview(directory); return; }
            connection.Text = "Designvorschau · lokal";
            SetNotice("ISOLIERTE DESIGNVORSCHAU · synthetische Profile und Sitzungen · keine produktiven Spieldaten");
            // Default path: each page is shown and then saved at scale 1.0 at the current window
            // size.
            ShowPage("Übersicht"); await SavePreview(this, directory, "launcher-overview.png", 1.0);
            ShowPage("Installationen"); await SavePreview(this, directory, "launcher-installations.png", 1.0);
            ShowPage("Originalarchive"); await SavePreview(this, directory, "launcher-originalarchives.png", 1.0);
            ShowProfile(arctic, 0); await SavePreview(this, directory, "launcher-profile.png", 1.0);
            ShowPage("Backups"); await SavePreview(this, directory, "launcher-backups-page.png", 1.0);
            await CaptureDialog(BuildBackupsDialog(arctic), directory, "launcher-backups.png");
            await CaptureDialog(BuildDiagnosticsDialog(arctic, null, null), directory, "launcher-diagnostics.png");
            ShowPage("Einstellungen"); await SavePreview(this, directory, "launcher-settings.png", 1.0);
            ShowPage("Downloads"); await SavePreview(this, directory, "launcher-downloads.png", 1.0);
            await CaptureDialog(BuildSetupDialog(), directory, "launcher-setup.png");
            // Repeats the overview and profile at 1100x720 to check the compact layout.
            Width = 1100;
            Height = 720;
            ShowPage("Übersicht");
            await SavePreview(this, directory, "launcher-small.png", 1.0);
            ShowProfile(arctic, 0);
            await SavePreview(this, directory, "launcher-small-profile.png", 1.0);
            // Minimums are set before the size so they do not exceed the 907x573 requested next.
            MinWidth = 800;
            MinHeight = 540;
            Width = 907;
            Height = 573;
            ShowPage("Übersicht");
            // At scale 1.5, 907x573 DIP renders to about 1360x860 pixels.
            await SavePreview(this, directory, "launcher-scaled-150.png", 1.5);
            // Runs the setup flow through the UI action before the completion marker is written,
            // so a failure there leaves only the error marker.
            await VerifySetupClick(directory);
            File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native Avalonia controls rendered: overview, installations, original archives, profile, backups, diagnostics, settings, downloads, setup; 1100x720 and effective 907x573 DIP layout rendered at 150%. Setup completed through the actual UI action and persisted isolated library/cache paths. All fixtures isolated; no game started.");
        }
        catch (Exception exception)
        {
            // Any failure, including failed checks in the sub-routines, is recorded with its full
            // stack trace and turns the exit code to 1.
            exitCode = 1;
            File.WriteAllText(Path.Combine(directory, "capture-error.txt"), exception.ToString());
        }
        finally
        {
            // With a desktop lifetime the exit code goes to Shutdown; otherwise it is set on the
            // process and the window is closed.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown(exitCode);
            else
            {
                Environment.ExitCode = exitCode;
                Close();
            }
        }
    }
}
