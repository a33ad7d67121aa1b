/*
 * Runs and tracks the launcher's background operations as LauncherJob entries in the shared jobs
 * list, and gates game starts. QueueJob, QueueUpdates and the pre-launch helpers add a job and
 * start it. RunJob runs the job's action on the thread pool, feeds progress snapshots through
 * ApplyJobProgress, and turns the outcome into a status, an error report or a deferral. Every path
 * only marks the activity view dirty through RefreshJobs instead of redrawing it. startupUpdate
 * and selfUpdateBusy are checked before work is queued or a game is started, and per-profile
 * checks refuse a second queued job or a second pending launch for the same profile.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Launcher;
internal sealed partial class MainWindow
{
    /// <summary>
    /// Self-check of the Downloads page under an extreme error, run at two window sizes with PNG
    /// previews saved to directory. A job fails with a 1500-line message, and the check asserts
    /// five things: the notice stays short, the full details survive, the scroll offset survives
    /// progress refreshes, the details dialog fits the window, and navigation, dismissal and retry
    /// still work. Any failed assertion throws InvalidOperationException and ends the capture
    /// before the JSON result and the completion file are written.
    /// </summary>
    private async Task CaptureLongPathUi(string directory)
    {
        // The exception message is far longer than any status or notice may show, so the later
        // length checks prove that truncation happens only in the brief texts.
        string huge = "Synthetischer Dateifehler (Windows 5).\n" +
            string.Join("\n", Enumerable.Range(0, 1500).Select(i => $"Datei {i}: C:/Synthetic/{new string('x', 600)}"));
        var results = new List<object>();
        foreach (var size in new[] { (1100, 720), (1536, 900) })
        {
            Width = size.Item1;
            Height = size.Item2;
            // Each size starts from a clean job list so the retry check below can expect exactly
            // 20 finished jobs and the one failure, which a retry runs again in place.
            jobs.Clear();
            transfers.Clear();
            selectedProfile = null;
            for (int i = 0; i < 20; i++)
                jobs.Add(new LauncherJob("Synthetischer Vorgang " + i, _ => Task.CompletedTask) { Finished = true, Status = "Abgeschlossen" });
            // The action throws every time it runs, so both the first run and the later retry fail
            // with the same huge message.
            var failed = new LauncherJob("Synthetischer Fehler", _ => throw new IOException(huge));
            jobs.Add(failed);
            ShowPage("Downloads");
            // Finished jobs are collected in the "Verlauf" expander; it is opened so the listed
            // history makes the page long enough to scroll.
            activityHistory.IsExpanded = true;
            await RunJob(failed);
            await SavePreview(this, directory, $"error-{size.Item1}.png");
            var border = VisualExtensions.GetVisualDescendants(this).OfType<Border>().Single(b => b.Name == "OperationNotice");
            // The notice border may be at most 84 px high and the page at least 200 px, so the
            // error must not push the page content out. ErrorDetails must still hold at least the
            // whole message, since only BriefStatus shortens the status line.
            if (border.Bounds.Height > 84 || page.Bounds.Height < 200 || notice.Text.Length > 240 ||
                failed.ErrorDetails.Length < huge.Length)
                throw new InvalidOperationException("Fehlerbericht verdrängt Oberfläche oder verliert Details.");
            var scroller = (ScrollViewer)page.Content!;
            // Scrolls 300 px down; the check below also requires the offset to have reached at
            // least 100, so a page too short to scroll fails instead of passing trivially.
            scroller.Offset = new Avalonia.Vector(0, 300);
            await Task.Delay(100);
            var before = scroller.Offset;
            // Five refreshes 50 ms apart. The same ScrollViewer must remain the page content, and
            // its offset may move by at most 1 px.
            for (int i = 0; i < 5; i++) { RefreshJobs(); await Task.Delay(50); }
            if (!ReferenceEquals(page.Content, scroller) || Math.Abs(scroller.Offset.Y - before.Y) > 1 || before.Y < 100)
                throw new InvalidOperationException($"Fortschrittsaktualisierung verliert Scrollposition: before={before}, after={scroller.Offset}, same={ReferenceEquals(page.Content, scroller)}, extent={scroller.Extent}, viewport={scroller.Viewport}.");
            await SavePreview(this, directory, $"scrolled-{size.Item1}.png");
            // Not awaited yet: the dialog stays open while its TextBox and height are inspected,
            // and the task is awaited only after the dialog is closed.
            var detailsTask = ShowPathReportText(failed.ErrorDetails, "Fehlerdetails");
            await Task.Delay(100);
            var dialog = OwnedWindows.OfType<LauncherDialog>().Single();
            var report = VisualExtensions.GetVisualDescendants(dialog).OfType<TextBox>().Single();
            // The dialog must show the report unchanged and be at least 40 px shorter than the
            // main window, so the report has to scroll inside it.
            if (report.Text != failed.ErrorDetails || dialog.Bounds.Height > Height - 40)
                throw new InvalidOperationException("Detailbericht fehlt oder ist unbegrenzt.");
            await SavePreview(dialog, directory, $"details-{size.Item1}.png");
            VisualExtensions.GetVisualDescendants(dialog).OfType<Button>().Single(b => ButtonText(b) == "Bericht kopieren")
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            dialog.Close(true);
            await detailsTask;
            // Navigating away while the error notice is still shown must change selectedPage;
            // otherwise the notice would be blocking the UI.
            navigation["Einstellungen"].RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            if (selectedPage != "Einstellungen")
                throw new InvalidOperationException("Navigation blockiert.");
            VisualExtensions.GetVisualDescendants(border).OfType<Button>().Single(b => ButtonText(b) == "Schließen")
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            if (border.IsVisible)
                throw new InvalidOperationException("Meldung nicht schließbar.");
            ShowPage("Downloads");
            await Task.Delay(100);
            // First picks the first retry button found in the visual tree, which here is the one
            // failing job's, since the other 20 jobs completed.
            VisualExtensions.GetVisualDescendants(page).OfType<Button>().First(b => ButtonText(b) == "Erneut versuchen")
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            // A retry reuses the existing job, so the count stays at 20 finished plus the failed
            // one. The earlier report must have moved into PreviousErrors with its full length.
            if (jobs.Count != 21 || failed.PreviousErrors.Length < huge.Length)
                throw new InvalidOperationException("Wiederholung nicht ausgelöst.");
            results.Add(new { width = size.Item1, height = size.Item2, notice = border.Bounds.Height, scrollPreserved = true, dismissed = true, retried = true, reportCharacters = report.Text.Length });
        }
        AtomicJson.Write(Path.Combine(directory, "long-path-ui-verification.json"),
            new { completed = true, usedHitTest = false, results });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"),
            "Bounded errors, scroll preservation, navigation, copy handler, dismissal and retry verified.");
    }

    /// <summary>
    /// Queues a job whose action takes only a cancellation token. EnsureCanQueue throws before
    /// anything is added, so a refused request leaves the list untouched. RunJob is started without
    /// awaiting; its failures end up in the job status, not with the caller.
    /// </summary>
    private void QueueJob(string name, Func<CancellationToken, Task> action, Profile? waitForProfile = null)
    {
        EnsureCanQueue(waitForProfile);
        var job = new LauncherJob(name, action) { WaitForProfile = waitForProfile };
        jobs.Add(job);
        _ = RunJob(job);
        SetNotice(name + " wurde gestartet.");
    }

    /// <summary>
    /// Variant for actions that report progress. Action stays a no-op because RunJob prefers
    /// ProgressAction whenever it is set.
    /// </summary>
    private void QueueJob(string name, Func<CancellationToken, IProgress<OperationProgress>, Task> action, Profile? waitForProfile = null)
    {
        EnsureCanQueue(waitForProfile);
        var job = new LauncherJob(name, _ => Task.CompletedTask)
        {
            WaitForProfile = waitForProfile,
            ProgressAction = action
        };
        jobs.Add(job);
        _ = RunJob(job);
        SetNotice(name + " wurde gestartet.");
    }

    /// <summary>
    /// Progress sink for jobs run outside RunJob. Unlike RunJob's own adapter, it has no check for
    /// a replaced cancellation source.
    /// </summary>
    private IProgress<OperationProgress> JobProgress(LauncherJob job) =>
        new OperationProgressAdapter(snapshot => ApplyJobProgress(job, snapshot));

    /// <summary>
    /// Turns one progress snapshot into the job's Percent, Status, Counters and ProgressText. Speed
    /// and fallback percentages come from the snapshot's phase or overall byte counters, compared
    /// with the values stored from the previous snapshot.
    /// </summary>
    private void ApplyJobProgress(LauncherJob job, OperationProgress snapshot)
    {
        // Path warnings are recorded before the finished/deferred guard, so they still reach a job
        // that has already ended.
        if (snapshot.Phase.StartsWith("Pfadwarnung", StringComparison.Ordinal))
        {
            job.PathWarning = snapshot.FilePath ?? snapshot.Phase;
            RefreshJobs();
            return;
        }
        if (job.Finished || job.Deferred || job.ActivationRetry is not null) return;
        job.Work.Apply(snapshot);
        job.Percent = job.Work.Percent;
        // A completed step, or a plan announcement (no StepId but PlannedSteps set), only changes
        // the step counts in Work. The byte and speed bookkeeping below is skipped, so LastBytes
        // and LastPhase keep the previous transfer's values.
        if (snapshot.StepCompleted || (snapshot.StepId is null && snapshot.PlannedSteps is not null))
        {
            RefreshJobs();
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // Floored at 1 ms so two snapshots with the same timestamp cannot divide by zero.
        double seconds = Math.Max(0.001, (now - job.LastProgressUtc).TotalSeconds);
        long? bytes = snapshot.PhaseBytesCompleted;
        long? total = snapshot.PhaseTotalBytes;
        // When the overall work is measured in bytes, those counters replace the per-phase ones
        // for totals and speed.
        if (snapshot.WorkUnit == "bytes")
        {
            bytes = snapshot.WorkCompleted;
            total = snapshot.WorkTotal;
        }
        // Speed needs the same phase and non-decreasing bytes; a new phase or a counter reset
        // gives 0, which hides the speed. Example: 10 MB before, 30 MB now, 2 s apart gives 10
        // MB/s.
        double bytesPerSecond = snapshot.Phase == job.LastPhase && bytes is { } current &&
            job.LastBytes is { } previous && current >= previous
                ? (current - previous) / seconds : 0;
        // Without planned steps the percent follows the overall bytes, else the file counter; with
        // only a processed-file count it stays unknown and the bar runs indeterminate.
        job.Percent ??= total is > 0 && bytes is { } done ? done * 100.0 / total.Value
            : snapshot.TotalFiles is > 0 && snapshot.FilesCompleted is { } files ? files * 100.0 / snapshot.TotalFiles.Value : null;
        job.LastProgressUtc = now;
        job.LastBytes = bytes;
        job.LastPhase = snapshot.Phase;
        job.LastFile = snapshot.FilePath;
        // Once cancellation has been requested, the status is not overwritten, so late snapshots
        // cannot hide the pending cancel.
        if (!job.Cancellation.IsCancellationRequested)
            job.Status = snapshot.Phase + (snapshot.FilesCompleted is { } count
                ? $" · {count:N0}" + (snapshot.TotalFiles is { } all ? $" von {all:N0}" : "") + " Dateien" : "");
        // The shown step is clamped to the total. With 3 of 3 steps completed, it reads "Schritt 3
        // von 3", not 4.
        job.Counters = (job.Work.TotalSteps > 0
            ? $"Schritt {Math.Min(job.Work.CompletedSteps + 1, job.Work.TotalSteps)} von {job.Work.TotalSteps}"
            : "Umfang wird ermittelt") +
            (bytes is { } b ? " · " + Ui.Bytes(b) + (total is { } t ? " / " + Ui.Bytes(t) : "") : "") +
            (bytesPerSecond > 0 ? " · " + Ui.Bytes((long)bytesPerSecond) + "/s" : "");
        job.ProgressText = snapshot.Phase + "\n" + snapshot.FilePath +
            (snapshot.BytesCompleted is null ? "" : "\nDatei: " + Ui.Bytes(snapshot.BytesCompleted.Value) +
                (snapshot.TotalBytes is null ? "" : " / " + Ui.Bytes(snapshot.TotalBytes.Value))) +
            (snapshot.FilesCompleted is null ? "" : $"\nDateien: {snapshot.FilesCompleted:N0}" +
                (snapshot.TotalFiles is null ? "" : $" / {snapshot.TotalFiles:N0}")) +
            (bytesPerSecond > 0 ? "\nGeschwindigkeit: " + Ui.Bytes((long)bytesPerSecond) + "/s" : "");
        RefreshJobs();
    }

    /// <summary>
    /// Throws instead of returning false, so callers surface the message directly. Deferred jobs
    /// are not Finished, so they also block a new job for the same profile.
    /// </summary>
    private void EnsureCanQueue(Profile? profile)
    {
        if (!startupUpdate.AllowsBackgroundWork || selfUpdateBusy)
            throw new InvalidOperationException("Die Launcherprüfung hat Vorrang. Installationen und Updates warten; bei einem Fehler bitte die Launcherprüfung wiederholen.");
        if (profile is not null && ProfileJobRunning(profile))
            throw new InvalidOperationException("Für dieses Profil läuft bereits ein Vorgang.");
    }

    private bool ProfileJobRunning(Profile profile) =>
        jobs.Any(job => !job.Finished && job.WaitForProfile?.Id == profile.Id);

    /// <summary>
    /// Executes a job once, and again on each later call for the same job. The outcome is always
    /// written to the job, so the caller gets no exception back. Finished stays false only when the
    /// run was deferred because the profile was busy or running.
    /// </summary>
    private async Task RunJob(LauncherJob job)
    {
        job.ErrorDetails = "";
        job.Status = "Wird ausgeführt";
        job.StartedUtc = job.LastProgressUtc = DateTimeOffset.UtcNow;
        // Snapshots from this run are dropped once job.Cancellation refers to another source, so a
        // stale run cannot overwrite a newer attempt's progress.
        var attempt = job.Cancellation;
        var progress = new OperationProgressAdapter(snapshot =>
        {
            if (ReferenceEquals(attempt, job.Cancellation)) ApplyJobProgress(job, snapshot);
        });
        RefreshJobs();
        try
        {
            await Task.Run(async () =>
            {
                // Set inside Task.Run so the current operation is visible to code running within
                // this job's work.
                currentOperation.Value = job;
                try
                {
                    // A profile that an install is still creating has no folder and no processes yet.
                    if (job.WaitForProfile is { Paths.Root.Length: > 0 } profile)
                        await runtime.PrepareProfileProcessesAsync(profile, job.Cancellation.Token, progress);
                    if (job.ProgressAction is { } action)
                        await action(job.Cancellation.Token, progress);
                    else
                        await job.Action(job.Cancellation.Token);
                }
                finally
                {
                    currentOperation.Value = null;
                }
            });
            // compactMigrationJob reports its own final status. Only the plain "Abgeschlossen"
            // case forces the bar to 100 %.
            job.Status = ReferenceEquals(job, compactMigrationJob) ? compactMigrationStatus : "Abgeschlossen";
            if (job.Status == "Abgeschlossen")
                job.Percent = 100;
        }
        catch (OperationCanceledException)
        {
            job.Status = "Abgebrochen";
        }
        catch (RuntimeException runtimeError) when (runtimeError.Code is "ProfileRunning" or "ProfileBusy" or "ProfileProcessUncertain" or "ProfileCrashHandler")
        {
            // These codes mean the profile is temporarily in use, not that the job failed. For
            // profile jobs the run is marked Deferred and stays unfinished.
            job.Status = runtimeError.Code switch
            {
                "ProfileRunning" => "Nach Spielende fortsetzen · Spiel ist aktiv",
                "ProfileBusy" => "Profil wird noch freigegeben · Sitzung oder anderer Vorgang aktiv",
                _ => BriefStatus(runtimeError.Message)
            };
            job.Deferred = job.WaitForProfile is not null;
        }
        catch (Exception ex)
        {
            job.Status = "Fehler: " + BriefStatus(ex.Message);
            // The report records the last phase and file seen by ApplyJobProgress, the base
            // exception's HRESULT as eight hex digits, and the full exception text, passed through
            // RedactOperationError.
            job.ErrorDetails = RedactOperationError(
                $"Vorgang: {job.Name}\nPhase: {job.LastPhase}\nDatei: {job.LastFile}\n" +
                $"HRESULT: 0x{ex.GetBaseException().HResult:X8}\n{ex}");
        }
        finally
        {
            job.Finished = !job.Deferred;
            if (job.Finished) job.FinishedUtc = DateTimeOffset.UtcNow;
            RefreshJobs();
            SetNotice(job.Name + ": " + job.Status + (job.ErrorDetails.Length > 0 ? "\n" + job.ErrorDetails : ""));
            // Redraws whatever is on screen: the Downloads list, another page, or the selected
            // profile reloaded by Id. If it is no longer listed, the stale object is shown
            // instead.
            if (job.RefreshViewOnFinish)
            {
                if (selectedProfile is null)
                {
                    if (selectedPage == "Downloads") RefreshJobs();
                    else ShowPage(selectedPage);
                }
                else ShowProfile(runtime.ListProfiles().FirstOrDefault(x => x.Id == selectedProfile.Id) ?? selectedProfile);
            }
        }
    }

    /// <summary>
    /// First non-empty line, trimmed, at most 240 characters: a 300-character line becomes 239
    /// characters plus "…". Empty or line-break-only text gives "".
    /// </summary>
    private static string BriefStatus(string text)
    {
        var first = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        return first.Length <= 240 ? first : first[..239] + "…";
    }

    /// <summary>
    /// Only sets a flag and does no drawing, so calling it repeatedly within one update is cheap.
    /// </summary>
    private void RefreshJobs() => activitiesDirty = true;

    /// <summary>
    /// Schedules at most one automatic update batch. It returns silently when updates are blocked,
    /// the feed or catalog is missing, scheduling is already in progress, or the previous batch job
    /// is unfinished.
    /// </summary>
    private async Task QueueUpdates()
    {
        if (!startupUpdate.AllowsBackgroundWork || selfUpdateBusy || distribution is null ||
            catalog is null || automaticUpdateScheduling || automaticUpdateJob is { Finished: false }) return;
        // Set before the first await so a second call arriving during the awaits returns at the
        // guard above.
        automaticUpdateScheduling = true;
        try
        {
            var context = new AutomaticUpdateContext { Owner = this, feed = distribution, current = catalog };
            lastUpdateCheck = DateTimeOffset.Now;
            bool bases = runtime.ListInstallations().Any(context.HasNewerGame);
            // Profiles that already have an unfinished job are skipped, so the batch never
            // competes with them.
            var profiles = runtime.ListProfiles().Where(profile => !ProfileJobRunning(profile)).Where(context.NeedsUpdate).ToArray();
            if (!bases && profiles.Length == 0)
            {
                RefreshJobs();
                return;
            }
            // The cache batch is opened before any job exists, so the ownership rule in the
            // finally below applies to it.
            context.queuedCacheBatch = await context.feed.Cache.BeginBatchAsync();
            bool scheduled = false;
            try
            {
                var batch = new AutomaticUpdateBatch { Context = context };
                // Rechecked after the await, because a launcher update may have started meanwhile;
                // returning here disposes the cache batch.
                if (!startupUpdate.AllowsBackgroundWork || selfUpdateBusy) return;
                // The group job runs every sub-job through batch.RunAsync. CanRetry is false, so a
                // failed batch is not rerun as a whole.
                batch.group = new LauncherJob("Automatische Aktualisierung", _ => Task.CompletedTask) { CanRetry = false };
                automaticUpdateJob = batch.group;
                if (bases)
                    batch.AddJob("Basisinstallationen", null, batch.Context.RunUpdateAsync);
                foreach (var profile in profiles)
                {
                    var update = new ProfileUpdate { Batch = batch, profile = profile };
                    update.Batch.AddJob(update.profile.Name, update.profile, update.UpdateProfileAsync);
                }
                batch.group.ProgressAction = batch.RunAsync;
                jobs.Add(batch.group);
                scheduled = true;
                _ = RunJob(batch.group);
            }
            finally
            {
                // Disposed only when no batch job was started; once scheduled, the cache batch
                // stays open for that job.
                if (!scheduled) context.queuedCacheBatch.Dispose();
            }
        }
        finally
        {
            automaticUpdateScheduling = false;
        }
    }

    /// <summary>
    /// Wraps a game start so update banners know a launch is pending. It rejects a second
    /// concurrent launch of the same profile, keyed by library and profile id.
    /// </summary>
    private async Task WithPendingLaunch(Func<Task> action, Profile? profile = null)
    {
        if (!startupUpdate.AllowsGameStart || selfUpdateBusy)
            throw new InvalidOperationException("Der Launcher wird gerade aktualisiert. Bitte den Neustart abwarten.");
        string? key = profile is null ? null : profile.LibraryId + "/" + profile.Id;
        // The duplicate check comes before the counter is raised, so a rejected call never
        // decrements pendingLaunches in the finally.
        if (key is not null && !pendingProfileLaunches.Add(key))
            throw new InvalidOperationException("Für dieses Profil wird bereits ein Spielstart vorbereitet.");
        pendingLaunches++;
        try
        {
            RefreshUpdateBanner();
            // Checked on the thread pool. Throwing the ProfileRunning code ends the launch before
            // the action runs.
            if (profile is not null && await Task.Run(() => runtime.IsProfileRunning(profile)))
                throw new RuntimeException("ProfileRunning", "Dieses Profil läuft bereits. Bitte die laufende Spielsitzung verwenden.");
            await action();
        }
        finally
        {
            pendingLaunches--;
            if (key is not null)
                pendingProfileLaunches.Remove(key);
            RefreshUpdateBanner();
        }
    }

    /// <summary>
    /// Game start: completeness check, pre-start update, then launch with the player name and
    /// captured game settings.
    /// </summary>
    private Task Play(Profile profile) => WithPendingLaunch(async () =>
    {
        if (!IsPlayable(profile)) throw new InvalidOperationException("Das Profil ist unvollständig oder wird gerade bearbeitet. Bitte den Installationsvorgang abschließen.");
        await UpdateBeforePlay(profile);
        // Rechecked because UpdateBeforePlay can take several seconds, during which a launcher
        // update may have started.
        if (!startupUpdate.AllowsGameStart || selfUpdateBusy)
            throw new InvalidOperationException("Das Launcherupdate hat Vorrang. Bitte den Neustart abwarten.");
        await runtime.StartAsync(profile, ExecutableFor(profile),
            new LaunchOptions { Username = state.Preferences.PlayerName, PersonalSettings = CaptureGameSettings() });
        if (state.Preferences.MinimizeOnPlay) WindowState = WindowState.Minimized;
        SetNotice(profile.Name + " wurde gestartet. Logs werden nach der Sitzung lokal archiviert.");
    }, profile);

    /// <summary>
    /// Clears leftover crash handlers, then tries a profile update within 4 seconds. Cancellation,
    /// timeout and errors are only noted in the job and the notice, so the game still starts with
    /// the local state. A failed crash-handler cleanup is the one thing that propagates and stops
    /// the launch.
    /// </summary>
    private async Task UpdateBeforePlay(Profile profile)
    {
        var processState = await Task.Run(() => runtime.InspectProfileProcesses(profile));
        if (processState?.CrashHandlers is > 0)
            await PrepareLaunchProcesses(profile);
        if (startupUpdate.AllowsBackgroundWork && distribution is not null && catalog is not null)
        {
            var feed = distribution;
            var current = catalog;
            // WaitForProfile marks this check as the profile's running job while it is unfinished.
            // ProgressAction holds the same update call, which here is invoked directly with the
            // linked token instead.
            var job = new LauncherJob(profile.Name + " · Vor dem Start prüfen", _ => Task.CompletedTask)
            {
                WaitForProfile = profile,
                ProgressAction = (ct, progress) => runtime.UpdateAsync(profile, feed, current, ct, progress)
            };
            jobs.Add(job);
            RefreshJobs();
            // The 4-second limit and a user cancel of the job both end the update through the
            // linked token.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, job.Cancellation.Token);
            var progress = JobProgress(job);
            try
            {
                await Task.Run(async () =>
                {
                    currentOperation.Value = job;
                    try { await runtime.UpdateAsync(profile, feed, current, linked.Token, progress); }
                    finally { currentOperation.Value = null; }
                });
                job.Status = "Abgeschlossen";
            }
            catch (OperationCanceledException)
            {
                job.Status = "Abgebrochen";
                SetNotice("Aktualisierung wartet. Der vollständige lokale Stand wird gestartet.");
            }
            catch (Exception error)
            {
                job.Status = "Fehler: " + BriefStatus(error.Message);
                job.ErrorDetails = RedactOperationError(error.ToString());
                SetNotice("Aktualisierung nicht aktiviert: " + error.Message + " · Der lokale Stand wird gestartet.");
            }
            finally
            {
                job.Finished = true;
                job.FinishedUtc = DateTimeOffset.UtcNow;
                RefreshJobs();
            }
        }
    }

    /// <summary>
    /// Waits up to 45 seconds for the profile's processes to be released, retrying each second
    /// while the runtime reports ProfileBusy. Cancellation and errors are rethrown after being
    /// recorded, so Play does not start over a blocked profile.
    /// </summary>
    private async Task PrepareLaunchProcesses(Profile profile)
    {
        var job = new LauncherJob(profile.Name + " · Startblocker aufräumen", _ => Task.CompletedTask);
        jobs.Add(job);
        RefreshJobs();
        var progress = JobProgress(job);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(job.Cancellation.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            while (true)
            {
                try
                {
                    await Task.Run(() => runtime.PrepareProfileProcessesAsync(profile, timeout.Token, progress));
                    break;
                }
                catch (RuntimeException busy) when (busy.Code == "ProfileBusy")
                {
                    job.Status = "Verbliebener Unity-Crashhandler · Sitzungsfreigabe abwarten";
                    RefreshJobs();
                    // The delay uses the same timeout token, so reaching 45 seconds while waiting
                    // ends the loop with OperationCanceledException.
                    await Task.Delay(1_000, timeout.Token);
                }
            }
            job.Status = "Abgeschlossen";
            job.Percent = 100;
        }
        catch (OperationCanceledException)
        {
            job.Status = "Abgebrochen";
            throw;
        }
        catch (Exception error)
        {
            job.Status = "Fehler: " + BriefStatus(error.Message);
            job.ErrorDetails = RedactOperationError(error.ToString());
            throw;
        }
        finally
        {
            job.Finished = true;
            job.FinishedUtc = DateTimeOffset.UtcNow;
            RefreshJobs();
        }
    }


    /// <summary>
    /// The executable path comes from game-release.json in the profile root, relative to that root.
    /// A profile without the manifest cannot be started.
    /// </summary>
    private string ExecutableFor(Profile profile)
    {
        var manifestPath = Path.Combine(runtime.GetProfileRoot(profile), "game-release.json");
        if (!File.Exists(manifestPath)) throw new InvalidOperationException("Das Spielmanifest fehlt. Das Profil muss aus einer verifizierten Basis bereitgestellt werden.");
        return AtomicJson.Read<GameRelease>(manifestPath).ExecutableRelativePath;
    }

    /// <summary>
    /// The dialog's bool result is ignored; the dialog handles joining itself.
    /// </summary>
    private async Task Join(Profile profile)
    {
        if (!IsPlayable(profile)) throw new InvalidOperationException("Das Profil ist unvollständig oder wird gerade bearbeitet.");
        var modal = await BuildJoinDialog(profile);
        await modal.ShowDialog<bool>(this);
    }
}
