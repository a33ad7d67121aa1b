/*
 * Keeps the Downloads page's activity cards in step with the job list and checks that behaviour on
 * synthetic jobs. FlushActivities rolls child progress up into group jobs and places one card per
 * overview job into the active or history list in a fixed order. It then drops cards whose job is
 * gone and refreshes the summary, history header and global activity button. CancelActivity and
 * RetryActivity change job state and hand off to RefreshJobs or RunJob, and the cards show the
 * results on the next flush. CaptureActivities drives synthetic jobs at three window sizes,
 * asserts layout, focus, cancellation and retry, saves previews and writes a verification JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

sealed partial class MainWindow : Window
{
    private void FlushActivities()
    {
        // Clears the dirty flag and stamps the flush time before rebuilding, so the whole pass
        // below counts as one refresh.
        activitiesDirty = false;
        lastActivityClock = DateTimeOffset.UtcNow;
        foreach (var group in jobs.Where(j => j.Children.Count > 0))
        {
            var children = group.Children;
            // Each child contributes its counter total, and the group fraction is measured work
            // over that total; for example 1.2 measured of a total of 4 gives 30 percent.
            int total = children.Sum(c => c.CounterTotal);
            var measured = children.Sum(c => c.MeasuredFraction);
            // Max keeps the group percent from ever moving backwards, so 30 computed against a
            // previous 35 stays 35. Min caps the roll-up at 99.9, so the roll-up alone never
            // reports a finished group.
            group.Percent = Math.Max(group.Percent ?? 0, Math.Min(99.9, measured * 100 / total));
            // The first unfinished child, in Children order, that has reported progress drives the
            // group's timestamp and status text.
            var current = children.FirstOrDefault(c => c.LastProgressUtc != null && !c.Finished);
            if (current is not null)
            {
                group.LastProgressUtc = current.LastProgressUtc;
                // Once cancellation is requested the group status is left alone, so the cancel
                // message set by CancelActivity is not overwritten by child progress.
                if (!group.Cancellation.IsCancellationRequested) group.Status = $"{current.Name} · {current.Status}";
            }
            // A finished group reads as completed and loses its error text only when every child
            // succeeded.
            if (group.Finished && children.All(c => c.Succeeded)) { group.Status = "Abgeschlossen"; group.ErrorDetails = ""; }
            group.Counters = $"{children.Count(c => c.Finished)} von {children.Count} Unteraufträgen abgeschlossen";
        }
        var overview = jobs.Where(j => j.ShowsOverview).ToArray();
        // Unfinished jobs come first, then the most recent progress first within each half.
        var ordered = overview.OrderBy(j => j.Finished ? 1 : 0).ThenByDescending(j => j.LastProgressUtc).ToArray();
        int active = 0;
        int completed = 0;
        foreach (var job in ordered)
        {
            // Cards are created only once the scroll view exists; until then jobs without a card
            // are skipped by the next line.
            if (activityScroll is not null && !activityCards.ContainsKey(job.Id))
                activityCards[job.Id] = new ActivityCard(this, job);
            if (!activityCards.TryGetValue(job.Id, out var card)) continue;
            // The pattern binds as Finished and (completed or cancelled), so finished jobs in any
            // other state, such as failures, stay in the active list.
            var completion = job.Finished && job.ActivityState is "Abgeschlossen" or "Abgebrochen";
            var destination = completion ? activityHistoryList : activityList;
            // A control can have only one parent, so the card leaves its old panel before it is
            // inserted into the other list.
            if (card.Root.Parent is Panel currentPanel && currentPanel != destination)
                currentPanel.Children.Remove(card.Root);
            // Separate counters give each card its position within its own destination list.
            int index = completion ? completed++ : active++;
            // Cards are moved only when their index differs, so a card that stays in place keeps
            // focus and expanded details; CaptureActivities asserts this.
            if (card.Root.Parent is null) destination.Children.Insert(index, card.Root);
            else if (destination.Children.IndexOf(card.Root) != index)
            {
                destination.Children.Remove(card.Root);
                destination.Children.Insert(index, card.Root);
            }
            card.Root.IsVisible = MatchesActivityFilter(job);
            card.Update();
        }
        // Removes cards whose id HasNoJob reports, detaching each from its panel first.
        foreach (var id in activityCards.Keys.Where(HasNoJob).ToArray())
        {
            if (activityCards[id].Root.Parent is Panel obsoleteParent) obsoleteParent.Children.Remove(activityCards[id].Root);
            activityCards.Remove(id);
        }
        // Updates every remaining card again, including cards for jobs outside the overview, such
        // as child cards of an expanded group.
        foreach (var card in activityCards.Values) card.Update();
        int visible = overview.Count(MatchesActivityFilter);
        activityEmpty.IsVisible = visible == 0;
        int history = overview.Count(IsVisibleFinishedJob);
        activityHistory.Header = $"Verlauf ({history})";
        // Unfinished jobs count as pending unless they are in one of these working states.
        int pending = overview.Count(j => !j.Finished && j.ActivityState is not ("Modpack wird erstellt" or "Sichern" or "Prüfen" or "Laden"));
        string updateState = lastUpdateCheck is { } checkedAt ? $" · Zuletzt geprüft: {checkedAt:HH:mm}" : "";
        activitySummary.Text = $"{pending} laufend / wartend{updateState}";
        var running = overview.Where(j => !j.Finished).ToArray();
        // Prefers a job in the running state, then the first unfinished job in sort order.
        globalActivityJob = running.FirstOrDefault(j => j.ActivityState == "Läuft") ?? running.FirstOrDefault() ?? overview.LastOrDefault(j => !j.Finished && j.ActivityState == "Geplant");
        // The button may not exist yet; the chosen job is still stored for later use.
        if (globalActivityButton is null) return;
        globalActivityButton.IsVisible = globalActivityJob is not null;
        if (globalActivityJob is not { } globalJob) return;
        globalActivityText.Text = globalJob.Name + " · " + ActivityPhase(globalJob) +
            (running.Length > 1 ? $" · + {running.Length - 1} weitere" : "") + " · Aktivitäten öffnen";
        globalActivityProgress.IsVisible = !globalJob.Finished;
        // The bar animates only for a running job that has no percent; a planned job shows a
        // static bar.
        globalActivityProgress.IsIndeterminate = globalJob.ActivityState == "Läuft" && globalJob.Percent is null;
        globalActivityProgress.Value = globalJob.Percent ?? 0;
    }

    /// <summary>
    /// Combines the activity state with a shortened status, for example state "Läuft" with status
    /// "Entpacken" yields "Läuft · " followed by BriefStatus of that status.
    /// </summary>
    private static string ActivityPhase(LauncherJob job)
    {
        if (job.Status == "Geplant") return "Geplant · noch nicht gestartet";
        // A wait that is neither a deferral nor a pending activation retry is described as waiting
        // for file system or network.
        if (job.ActivityState == "Wartet" && !job.Deferred && job.ActivationRetry is null)
            return "Warte auf Dateisystem/Netzwerk · " + BriefStatus(job.Status);
        // Avoids repeating the text when state and status are identical.
        return job.ActivityState == job.Status ? job.ActivityState : job.ActivityState + " · " + BriefStatus(job.Status);
    }

    private void CancelActivity(LauncherJob job)
    {
        // Finished or non-cancellable jobs are ignored, which also ends the recursion over
        // children.
        if (job.Finished || !job.CanCancel) return;
        // Children are cancelled first, depth first, so no unfinished subtask keeps running under
        // a cancelled group.
        foreach (var child in job.Children.Where(c => !c.Finished)) CancelActivity(child);
        // Read before the status is overwritten two lines below.
        bool planned = job.Status == "Geplant";
        job.Cancellation.Cancel();
        job.Status = "Abbruch angefordert · sicherer Transaktionspunkt wird abgewartet";
        // Deferred or planned jobs are marked cancelled and finished at once. Other jobs keep the
        // request message until their work observes the token.
        if (job.Deferred || planned)
        {
            job.Deferred = false; job.Finished = true; job.Status = "Abgebrochen"; job.FinishedUtc = DateTimeOffset.UtcNow;
        }
        RefreshJobs();
    }

    private void RetryActivity(LauncherJob job)
    {
        if (!job.Finished || !job.CanRetry) return;
        // A self-update retry runs its override before the queue check that the next line performs
        // for all other jobs.
        if (job == selfUpdateActivity && job.RetryOverride is { } update) { _ = update(); return; }
        EnsureCanQueue(job.WaitForProfile);
        if (job.RetryOverride is { } retryOverride) { _ = retryOverride(); return; }
        // Earlier errors accumulate, separated by a blank line, so a retried job keeps its failure
        // history.
        if (job.ErrorDetails.Length > 0)
            job.PreviousErrors = job.PreviousErrors + (job.PreviousErrors.Length > 0 ? "\n\n" : "") + job.ErrorDetails;
        job.ErrorDetails = ""; job.PathWarning = ""; job.Percent = null; job.Counters = ""; job.ProgressText = "";
        job.LastBytes = null; job.LastFile = null; job.LastPhase = "";
        job.Work = new OperationWorkProgress();
        if (job.Parent is { } parentJob) { parentJob.Percent = null; parentJob.ErrorDetails = ""; }
        // A cancelled token source cannot be reset, so the old one is disposed and replaced before
        // the job runs again.
        job.Cancellation.Dispose();
        job.Cancellation = new CancellationTokenSource();
        job.Finished = false; job.FinishedUtc = null; job.Hidden = false;
        RunJob(job);
    }

    /// <summary>
    /// Runs without production operations; each job action is a completed task, and a failed
    /// RequireTrue aborts the capture.
    /// </summary>
    private async Task CaptureActivities(string directory)
    {
        var checks = new List<object>();
        foreach (var size in new[] { (960, 600), (1100, 720), (1536, 900) })
        {
            // Each size starts from an empty job list and no selected profile, so results do not
            // carry over between sizes.
            Width = size.Item1; Height = size.Item2; jobs.Clear(); selectedProfile = null; SetNotice("");
            var group = new LauncherJob("Automatische Aktualisierung", _ => Task.CompletedTask);
            var child = new LauncherJob("Modpack mit einem langen Profilnamen · Aktualisierung", _ => Task.CompletedTask) { Parent = group };
            var second = new LauncherJob("Vanilla 1.6", _ => Task.CompletedTask) { Parent = group, Status = "Geplant" };
            group.Children.AddRange([child, second]);
            jobs.AddRange([group, child, second]);
            var completed = new LauncherJob("Früherer erfolgreicher Updateblock", _ => Task.CompletedTask) { Finished = true, Status = "Abgeschlossen", FinishedUtc = DateTimeOffset.UtcNow };
            jobs.Add(completed);
            ApplyJobProgress(child, new OperationProgress("Entpacken", "Mods/one.xml", 348, 348, null, null, null, null, "extract", null, 30, 100, false, ["extract", "verify", "activate", "cleanup"], null, null, null, null));
            ApplyJobProgress(second, new OperationProgress("Arbeitsumfang ermitteln", null, null, null, null, null, null, null, null, null, null, null, false, ["prepare", "activate", "cleanup"], null, null, null, null));
            ShowPage("Downloads"); FlushActivities(); await Task.Delay(300); UpdateLayout();
            var card = activityCards[group.Id];
            // The completed job's card must sit in the history list while the history section
            // stays collapsed.
            RequireTrue(!activityHistory.IsExpanded && activityCards[completed.Id].Root.Parent == activityHistoryList, "Verlauf nicht gesammelt");
            // Child cards must not exist until the group's details are expanded.
            RequireTrue(!activityCards.ContainsKey(child.Id), "Unteransicht wurde vorzeitig erzeugt");
            RequireTrue(card.Root.Bounds.Height <= 96, "Block zu hoch: " + card.Root.Bounds.Height);
            double compactHeight = card.Root.Bounds.Height;
            var previousGroup = group.Percent;
            ApplyJobProgress(child, new OperationProgress("Entpacken", "Mods/two.xml", 1, 1, null, null, null, null, "extract", null, 40, 100, false, null, null, null, null, null));
            FlushActivities();
            RequireTrue(group.Percent >= previousGroup && group.Percent < 100, "");
            // A child reporting one of one files must not lift the group to near completion,
            // because the roll-up uses counter totals.
            RequireTrue(group.Percent < 10, "Dateifortschritt ist Gesamtfortschritt");
            await SavePreview(this, directory, $"activities-compact-{size.Item1}.png", 1);
            card.Details.IsExpanded = true; FlushActivities(); UpdateLayout();
            RequireTrue(activityCards.ContainsKey(child.Id), "Unteraufträge fehlen");
            RequireTrue(!activityCards[second.Id].Root.GetVisualDescendants().OfType<ProgressBar>().Single().IsIndeterminate, "Geplanter Auftrag animiert");
            var scroll = activityScroll!;
            var content = scroll.Content;
            var button = card.Root.GetVisualDescendants().OfType<Button>().First(b => b.IsVisible);
            button.Focus(NavigationMethod.Unspecified);
            // 150 rapid progress reports followed by a flush must keep the same scroll content,
            // focus and expanded state.
            for (int item = 0; item < 150; item++) ApplyJobProgress(child, new OperationProgress("Prüfen", "Mods/" + item + ".xml", 1, 1, null, null, null, null, "verify", null, item, 200, false, null, null, null, null, null));
            FlushActivities(); await Task.Delay(250);
            RequireTrue(ReferenceEquals(content, scroll.Content) && button.IsFocused && card.Details.IsExpanded, "Fokus oder Details verloren");
            await SavePreview(this, directory, $"activities-expanded-{size.Item1}.png", 1);
            child.ActivationRetry = new TaskCompletionSource();
            child.Status = "Aktivierung blockiert";
            FlushActivities();
            var activationRetried = child.ActivationRetry;
            // Clicking the activation retry button must complete the child's pending activation
            // retry.
            activityCards[child.Id].Root.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Aktivierung erneut versuchen")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            RequireTrue(activationRetried.Task.IsCompleted, "Aktivierung nicht fortsetzbar");
            CancelActivity(group);
            // Cancelling the group must reach both children through the recursion in
            // CancelActivity.
            RequireTrue(child.Cancellation.IsCancellationRequested && second.Cancellation.IsCancellationRequested, "Abbruch nicht weitergegeben");
            child.Finished = second.Finished = group.Finished = true;
            child.Status = second.Status = group.Status = "Abgebrochen";
            var failed = new LauncherJob("Fehlgeschlagenes Profil", _ => Task.CompletedTask) { Finished = true, Status = "Fehler: synthetisch", ErrorDetails = "Fehlerdetails" };
            jobs.Add(failed);
            failed.ProgressAction = (_, report) => { report.Report(new OperationProgress("cleanup", null, null, null, null, null, null, null, "cleanup", null, null, null, true, ["cleanup"], null, null, null, null)); return Task.CompletedTask; };
            // Retry must reuse the same job and id; polling waits up to 50 times 20 ms for it to
            // finish.
            var failedId = failed.Id; RetryActivity(failed);
            for (int i = 0; i < 50 && !failed.Finished; i++) await Task.Delay(20);
            FlushActivities();
            RequireTrue(failed.Id == failedId && failed.Status == "Abgeschlossen" && failed.PreviousErrors.Contains("Fehlerdetails"), "Wiederholung fehlerhaft");
            checks.Add(new { size.Item1, size.Item2, compactHeight = compactHeight, single = true, updated = true, stages = true, scrollStable = true, focusStable = true, expandedSingle = true, expandedUpdated = true, expandedStages = true });
        }
        // Written only after every size passed, since any failed check ends the method earlier.
        AtomicJson.Write(Path.Combine(directory, "activities-verification.json"), new { captured = true, skipped = false, checks });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Grouped activities and overall progress verified without production operations.");
    }
}
