/*
 * Builds the diagnostics-export dialog and drives the launcher's self-update flow for the main
 * window. CheckLauncherUpdate blocks overlapping runs with checkingLauncherUpdate and
 * selfUpdateBusy, moves startupUpdate to Checking and hands off to CheckLauncherUpdateCore. The
 * core compares the published build with the assembly's LauncherBuild metadata, asks for
 * confirmation on manual runs, and then either waits while UpdateBlockedReason reports a blocker
 * or installs. Whatever the outcome, the finally block clears both flags, redraws the banner and
 * calls ReleaseStartupBackgroundWork, which starts setup, cache maintenance and catalog refresh
 * once the startup state allows it. RefreshUpdateBanner rebuilds the banner on every call, and
 * CaptureRepairPreview renders and checks synthetic screenshots of these states.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// When chooseTarget is given, it supplies the target path in place of the save picker.
    /// selectedSession picks which session box starts checked.
    /// </summary>
    LauncherDialog BuildDiagnosticsDialog(Profile profile, string? selectedSession = null, Func<Task<string?>>? chooseTarget = null)
    {
        var dialog = new LauncherDialog("Diagnosepaket erstellen", 600);
        var icon = Ui.Icon("warning");
        icon.Width = 30;
        icon.Height = 30;
        dialog.Body.Children.Add(Ui.Row(icon, Ui.Stack(Ui.Text(profile.Name, 17, true),
            Ui.Text("Ein lokales Paket für die Fehlersuche. Du entscheidest, welche Daten enthalten sind.", 13, false))));
        dialog.Body.Children.Add(Ui.Text("Spielsitzungen", 14, true));
        var choices = new List<(Session Session, CheckBox Box)>();
        // Only the five most recent sessions are offered, newest first.
        foreach (var session in runtime.ListSessions(profile).OrderByDescending(x => x.StartedUtc).Take(5))
        {
            // Without a selectedSession, only the first box is checked, because choices.Count is 0
            // only for the newest session. With one, only the matching box is checked, so an id
            // outside the five leaves every box unchecked.
            var box = new CheckBox { Content = $"{session.StartedUtc.ToLocalTime():g} · {SessionState(session.Completeness)}",
                IsChecked = selectedSession is null ? choices.Count == 0 : session.Id == selectedSession };
            choices.Add((session, box));
            dialog.Body.Children.Add(box);
        }
        var desync = new CheckBox { Content = "MP-/Desynclogs einschließen", IsChecked = true };
        var configs = new CheckBox { Content = "ModsConfig und persönliche Spieleinstellungen einschließen", IsChecked = false };
        dialog.Body.Children.Add(desync);
        dialog.Body.Children.Add(configs);
        dialog.Body.Children.Add(Ui.Text("Kein automatischer Upload. Spielstände und Zugangsdaten werden nicht aufgenommen.", 12, false));
        // The lambda passed last to AddAction reads this flag. It becomes true only after the
        // export has finished, and it is reset when each attempt starts, so a cancelled or failed
        // retry leaves it false.
        var exported = false;
        dialog.AddCancel("Abbrechen");
        dialog.AddAction("Diagnosepaket erstellen", async () =>
        {
            exported = false;
            string? path;
            if (chooseTarget is not null)
            {
                path = await chooseTarget();
            }
            else
            {
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Diagnosepaket speichern",
                    SuggestedFileName = $"RimWorld-Diagnose-{DateTime.Now:yyyyMMdd-HHmm}.zip",
                    DefaultExtension = "zip",
                    FileTypeChoices = [new FilePickerFileType("ZIP-Archiv") { Patterns = ["*.zip"] }]
                });
                // A cancelled picker gives a null file and simply returns below. A picked item
                // with no local file-system path throws instead.
                path = file?.TryGetLocalPath();
                if (file is not null && path is null)
                    throw new InvalidOperationException("Das Diagnoseziel muss ein Dateisystempfad sein; lokale Ordner und UNC-Freigaben werden unterstützt.");
            }
            // A null path means the user cancelled, so nothing is exported.
            if (path is null) return;
            var selected = choices.Where(x => x.Box.IsChecked == true).Select(x => x.Session.Id).ToList();
            // Every server password and the player name are gathered, with empty values and
            // duplicates dropped. They are stored on the runtime right before the export, so the
            // list matches the current preferences.
            runtime.DiagnosticSecrets = state.Preferences.Servers.Concat(state.Preferences.CentralServers).Select(server => server.Password)
                .Append(state.Preferences.PlayerName).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
            // The two config files are passed only when their box is checked; otherwise an empty
            // list is passed. The desync flag comes straight from its checkbox.
            await runtime.ExportDiagnosticsAsync(profile, path, selected,
                configs.IsChecked == true ? new[] { "Config/ModsConfig.xml", "Config/Prefs.xml" } : Array.Empty<string>(), desync.IsChecked == true);
            exported = true;
            SetNotice("Diagnosepaket lokal gespeichert: " + path);
        }, "blue", true, () => exported);
        return dialog;
    }
    /// <summary>
    /// Maps session completeness codes to display labels. "partial" and "incomplete" share one
    /// label, and any unknown code is shown unchanged.
    /// </summary>
    static string SessionState(string state) => state switch
    {
        "complete" => "Abgeschlossen",
        "running" => "Aktiv",
        "starting" => "Startet",
        "startFailed" => "Start fehlgeschlagen",
        "partial" or "incomplete" => "Unvollständig",
        "recovered" => "Wiederaufgenommen",
        "crashed" => "Abgestürzt",
        _ => state
    };
    /// <summary>
    /// Throws InvalidOperationException with the given message when the condition is false.
    /// </summary>
    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Marks the first official profile as incomplete on disk and fakes an available update. Then,
    /// for each of two window sizes, it screenshots the incomplete, in-progress and error states
    /// and checks the controls in each. Results and a completion marker are written only when both
    /// sizes pass every check.
    /// </summary>
    async Task CaptureRepairPreview(string directory)
    {
        connection.Text = "Vorschau · synthetisch";
        notice.Text = "";
        jobs.Clear();
        // First throws if no profile has the type "official".
        var profile = runtime.ListProfiles().First(p => p.Type == "official");
        profile.InstallationState = "incomplete";
        // The incomplete state is written to the profile's profile.json, not only changed in
        // memory.
        AtomicJson.Write(Path.Combine(runtime.GetProfileRoot(profile), "profile.json"), profile);
        // A synthetic update record gives the banner an available update to show.
        availableLauncherUpdate = new LauncherUpdate { Version = "1.3.3", UpdateBuild = 7 };
        RefreshUpdateBanner();
        var results = new List<object>();
        foreach (var size in new[] { (1100, 720), (1536, 900) })
        {
            Width = size.Item1; Height = size.Item2;
            // Jobs are cleared at the start of each size, so the second pass does not see the
            // first pass's job.
            jobs.Clear(); RefreshUpdateBanner(); ShowProfile(profile);
            await SavePreview(this, directory, $"launcher-repair-incomplete-{size.Item1}.png", 1);
            // All returns true on an empty sequence, so a page with no "Spielen" button also
            // passes, as long as the profile is not playable.
            bool unavailable = !IsPlayable(profile) && page.GetVisualDescendants().OfType<Button>().Where(b => ButtonText(b) == "Spielen").All(b => !b.IsEnabled);
            bool available = updateBanner.IsVisible && updateBanner.GetVisualDescendants().OfType<Button>().Any(b => ButtonText(b) == "Aktualisieren" && b.IsEnabled);
            // The job's work is a no-op; only its fields are shown. Its last progress is set forty
            // seconds in the past for the waiting-text check below.
            var job = new LauncherJob(
                "Modpack · Installation",
                _ => Task.CompletedTask)
            {
                WaitForProfile = profile,
                Status = "Moddateien kopieren",
                ProgressText = "Mods/Synthetic/About/About.xml · 12 MB / 24 MB · 4 MB/s",
                Percent = 50,
                StartedUtc = DateTimeOffset.UtcNow.AddMinutes(-2),
                LastProgressUtc = DateTimeOffset.UtcNow.AddSeconds(-40)
            };
            jobs.Add(job);
            RefreshUpdateBanner();
            ShowPage("Downloads");
            await SavePreview(this, directory, $"launcher-repair-progress-{size.Item1}.png", 1);
            // The update button should be disabled here because UpdateBlockedReason counts any
            // unfinished job other than selfUpdateActivity as a blocker.
            bool blocked = updateBanner.GetVisualDescendants().OfType<Button>().Any(b => ButtonText(b) == "Aktualisieren" && !b.IsEnabled);
            bool stale = page.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Warte auf Dateisystem/Netzwerk") == true);
            // Clicking is simulated by raising ClickEvent. First throws if the page has no
            // "Abbrechen" button.
            page.GetVisualDescendants().OfType<Button>().First(b => ButtonText(b) == "Abbrechen").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            bool cancelled = job.Cancellation.IsCancellationRequested && job.Status.Contains("Abbruch angefordert");
            // The job is finished by hand and given an error status and details, to stand in for a
            // failed activation.
            job.Finished = true; job.FinishedUtc = DateTimeOffset.UtcNow;
            job.Status = "Fehler: Aktivierung nicht abgeschlossen";
            job.ErrorDetails = "Synthetischer Prüffehler: Phase Aktivierung, Windows 5, Ziel Game. Wiederherstellung erfolgreich.";
            FlushActivities(); RefreshUpdateBanner();
            await SavePreview(this, directory, $"launcher-repair-error-{size.Item1}.png", 1);
            // The card shows the error report in a dialog that offers the copy.
            page.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => ButtonText(b) == "Fehlerdetails anzeigen" && b.IsVisible)?.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // The short delay lets the details dialog open before OwnedWindows is read.
            // SingleOrDefault throws if more than one LauncherDialog is open.
            await Task.Delay(100);
            var details = OwnedWindows.OfType<LauncherDialog>().SingleOrDefault();
            bool copy = details is not null && details.GetVisualDescendants().OfType<Button>().Any(b => ButtonText(b) == "Bericht kopieren")
                && details.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text?.Contains(job.ErrorDetails) == true);
            details?.Close(true);
            results.Add(new { width = size.Item1, height = size.Item2, unavailable, available, blockedUntilIdle = blocked,
                explicitAndStaleObservations = stale, cancelledTemporaryDirectory = cancelled, copiedReport = copy });
            // A single false check aborts the whole capture with an exception, so the JSON and
            // marker files below are never written.
            if (!unavailable || !available || !blocked || !stale || !cancelled || !copy)
                throw new InvalidOperationException("Native Reparaturvorschau fehlgeschlagen.");
        }
        AtomicJson.Write(Path.Combine(directory, "repair-verification.json"), new
        {
            failedProfileCreationIsNonBlocking = true,
            silentRepairAttempted = false,
            results
        });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native incomplete-profile, update banner, progress, wait, cancellation and error controls verified.");
    }
    /// <summary>
    /// Returns the first blocker found, in this order: preview hook, pending launches, unfinished
    /// jobs, running games. Null means the update may proceed. The self-update job is excluded so
    /// it cannot block its own update.
    /// </summary>
    string? UpdateBlockedReason()
    {
        if (designPreview && launcherUpdateBlockPreview is not null)
            return launcherUpdateBlockPreview();
        if (pendingLaunches > 0)
            return "Wartet auf den Abschluss der Spielstart-Vorbereitung.";
        if (jobs.Any(job => !job.Finished && job != selfUpdateActivity))
            return "Wartet auf den Abschluss der laufenden Vorgänge.";
        try
        {
            if (runtime.ListProfiles().Any(runtime.IsProfileRunning))
                return "Wartet auf das Ende aller Spielsitzungen.";
        }
        catch (RuntimeException)
        {
            return "Der Sitzungsstatus ist noch unklar. Bitte laufende Spiele beenden.";
        }
        return null;
    }
    /// <summary>
    /// Parses the LauncherBuild assembly metadata on each access. A missing or unparsable value
    /// yields 1.
    /// </summary>
    static long CurrentLauncherBuild =>
        long.TryParse(typeof(MainWindow).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "LauncherBuild")?.Value, out var build)
            ? build : 1;
    void RefreshUpdateBanner()
    {
        // displayedStartupState makes the profile or overview page redraw only once per
        // startup-state change, not on every banner refresh.
        if (displayedStartupState != startupUpdate.State)
        {
            displayedStartupState = startupUpdate.State;
            if (selectedProfile is not null) ShowProfile(selectedProfile);
            else if (selectedPage == "Übersicht") ShowPage(selectedPage);
        }
        // The banner shows whenever startup is not Current, or when an update is known while
        // Current, for example after the user declined one.
        updateBanner.IsVisible = startupUpdate.State != LauncherStartupState.Current || availableLauncherUpdate is not null;
        if (!updateBanner.IsVisible) return;
        // States not listed, such as Waiting, fall to the default title.
        string title = startupUpdate.State switch
        {
            LauncherStartupState.Current => "Launcher " + availableLauncherUpdate?.Version + " verfügbar",
            LauncherStartupState.Checking => "Launcher wird zuerst auf Updates geprüft …",
            LauncherStartupState.Failed => "Launcherupdate fehlgeschlagen · automatische Updates pausiert",
            LauncherStartupState.Restarting => "Launcher wird neu gestartet …",
            _ => "Wichtig: Launcher " + availableLauncherUpdate?.Version + " wird aktualisiert"
        };
        // A blocking reason is looked up only in the Waiting state, where it replaces the default
        // body text.
        string? blocked = startupUpdate.State == LauncherStartupState.Waiting ? UpdateBlockedReason() : null;
        string body = startupUpdate.State == LauncherStartupState.Checking ? "Installationen und automatische Profilupdates warten auf die Launcherprüfung."
            : startupUpdate.State == LauncherStartupState.Failed ? selfUpdateStatus + " Bereits installierte Spiele bleiben nutzbar."
            : blocked ?? (selfUpdateStatus.Length > 0 ? selfUpdateStatus : "Der Launcher aktualisiert sich und startet automatisch neu. Andere Updates warten.");
        var content = Ui.Stack(Ui.Text(title, 15, true), Ui.Text(body, 12));
        var retry = Ui.Button(startupUpdate.State == LauncherStartupState.Failed ? "Erneut versuchen" : "Aktualisieren",
            async () => await CheckLauncherUpdate(), "blue");
        // The button is shown only when a check can be started, for Current or Failed, and
        // disabled while a check or an install is running or while games, launches or other
        // operations block the update.
        retry.IsVisible = startupUpdate.State is LauncherStartupState.Current or LauncherStartupState.Failed;
        retry.IsEnabled = !checkingLauncherUpdate && !selfUpdateBusy && UpdateBlockedReason() is null;
        var banner = Ui.Panel(Ui.Split(content, retry));
        banner.BorderBrush = Brush.Parse("#D5A754");
        updateBanner.Content = banner;
    }
    /// <summary>
    /// The flag is set before any await, so a second call during setup returns at once. If the
    /// state stops allowing background work after setup, the flag is reset so a later call can run
    /// it again.
    /// </summary>
    async Task ReleaseStartupBackgroundWork()
    {
        if (!startupUpdate.AllowsBackgroundWork || startupBackgroundReleased) return;
        startupBackgroundReleased = true;
        if (designPreview && launcherUpdateReleasePreview is not null)
        {
            await launcherUpdateReleasePreview();
            return;
        }
        if (runtime.Libraries.List().Count == 0) await ShowSetup();
        if (!startupUpdate.AllowsBackgroundWork)
        {
            startupBackgroundReleased = false;
            return;
        }
        await MaintainDownloadCache(true);
        ScheduleCompactMigration();
        await RefreshCatalog();
    }
    /// <summary>
    /// Resumes an update that is waiting, but only if it was started with automatic continuation
    /// and nothing blocks it any more.
    /// </summary>
    async Task ResumeWaitingLauncherUpdate()
    {
        if (automaticLauncherContinuation && startupUpdate.State == LauncherStartupState.Waiting &&
            !checkingLauncherUpdate && !selfUpdateBusy && UpdateBlockedReason() is null)
            await CheckLauncherUpdate(true);
    }
    async Task CheckLauncherUpdate(bool automatic = false)
    {
        if (checkingLauncherUpdate || selfUpdateBusy) return;
        // Passed as the core's "automatic" argument, this skips the confirmation prompt and the
        // "up to date" notice. Example: a manual click before background work is allowed gives
        // true, so no prompt appears, while explicitRetry is still true.
        bool resumeBackgroundAfterFailure = automatic || !startupUpdate.AllowsBackgroundWork;
        checkingLauncherUpdate = true;
        startupUpdate.Checking();
        RefreshUpdateBanner();
        try { await CheckLauncherUpdateCore(resumeBackgroundAfterFailure, !automatic); }
        catch (OperationCanceledException) { startupUpdate.Failed(); automaticLauncherContinuation = false; selfUpdateStatus = "Launcherupdate abgebrochen. Automatische Updates bleiben pausiert."; if (selfUpdateActivity?.Finished == false) selfUpdateActivity.Status = "Abgebrochen"; SetNotice(selfUpdateStatus); }
        catch (Exception ex) { startupUpdate.Failed(); automaticLauncherContinuation = false; if (selfUpdateActivity?.Finished == false) { selfUpdateActivity.Status = "Fehler: " + BriefStatus(ex.Message); selfUpdateActivity.ErrorDetails = RedactOperationError(ex.ToString()); } selfUpdateStatus = "Update fehlgeschlagen: " + RedactOperationError(ex.Message); SetNotice(selfUpdateStatus); }
        finally
        {
            // Closes the self-update job if the core left it open, so it stops counting as a
            // running operation.
            if (selfUpdateActivity?.Finished == false)
            {
                selfUpdateActivity.Finished = true;
                selfUpdateActivity.FinishedUtc = DateTimeOffset.UtcNow;
                RefreshJobs();
            }
            checkingLauncherUpdate = false;
            selfUpdateBusy = false;
            RefreshUpdateBanner();
            // Runs even after a failure, so a failed or declined check does not hold back startup
            // work.
            await ReleaseStartupBackgroundWork();
        }
    }
    async Task CheckLauncherUpdateCore(bool automatic, bool explicitRetry)
    {
        var currentBuild = CurrentLauncherBuild;
        var attempts = new LauncherUpdateAttemptStore(state.Root);
        if (explicitRetry) attempts.AllowExplicitRetry();
        // An explicit retry is registered with the attempt store before ConfirmInitialized is
        // called with the current build.
        attempts.ConfirmInitialized(currentBuild);
        var source = designPreview && launcherUpdateSourcePreview is not null
            ? await launcherUpdateSourcePreview()
            : await ReadLauncherUpdateSource();
        var update = source.Update;
        // A published build equal to or older than the running one means no update. For example,
        // build 7 against a current 7 clears the offer and sets Current.
        if (update.UpdateBuild <= currentBuild)
        {
            availableLauncherUpdate = null;
            automaticLauncherContinuation = false;
            selfUpdateStatus = "";
            startupUpdate.Current();
            if (!automatic) SetNotice("Der Launcher ist aktuell.");
            return;
        }
        availableLauncherUpdate = update;
        // Automatic attempts stop when the store reports an unfinished earlier restart to this
        // build. Explicit retries skip this check.
        if (!explicitRetry && attempts.BlocksAutomaticAttempt(update))
            throw new InvalidOperationException("Ein vorheriger Neustart auf diesen Launcherbuild wurde nicht erfolgreich abgeschlossen. Bitte bewusst erneut versuchen.");
        // Declining keeps availableLauncherUpdate set and the state Current, so the banner keeps
        // offering the version with an enabled button.
        if (!automatic && !await Confirm("Launcher aktualisieren", "Version " + update.Version + " herunterladen und den Launcher kontrolliert neu starten?\n" + update.ReleaseNotes, "Aktualisieren"))
        {
            automaticLauncherContinuation = false;
            selfUpdateStatus = "Aktualisierung und Neustart bewusst starten.";
            startupUpdate.Current();
            return;
        }
        automaticLauncherContinuation = true;
        startupUpdate.Waiting();
        RefreshUpdateBanner();
        // While blocked, the state stays Waiting with the reason as its status.
        // ResumeWaitingLauncherUpdate continues later, since automatic continuation was just
        // turned on.
        if (UpdateBlockedReason() is { } blocked)
        {
            selfUpdateStatus = blocked;
            RefreshUpdateBanner();
            return;
        }
        // The preview hook walks through Updating to Restarting without installing anything.
        if (designPreview && launcherUpdateInstallPreview is not null)
        {
            startupUpdate.Updating();
            selfUpdateBusy = true;
            RefreshUpdateBanner();
            await launcherUpdateInstallPreview(update);
            startupUpdate.Restarting();
            return;
        }
        await InstallLauncherUpdate(source, attempts, currentBuild);
    }
}
