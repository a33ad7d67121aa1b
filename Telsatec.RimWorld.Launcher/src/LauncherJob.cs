/*
 * Holds the mutable state of one launcher operation. This includes its action and cancellation
 * source, its progress and error text, and its place in a parent/child group. The class has no
 * methods of its own, so other code updates these fields as the job runs. Its computed properties
 * turn them into a success flag, a progress fraction, card visibility and a status label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

sealed class LauncherJob
{
    /// <summary>
    /// Each job gets a new Guid and its own CancellationTokenSource, and starts its start and
    /// last-progress times at now. Retry, cancel and view refresh all default to true.
    /// </summary>
    public LauncherJob(string name, Func<CancellationToken, Task> action)
    {
        Id = Guid.NewGuid();
        Name = name;
        // The labels "Abgeschlossen" and "Abgebrochen" are matched literally below, and any other
        // finished status counts as failed.
        Status = "Wartet";
        StartedUtc = DateTimeOffset.UtcNow;
        LastProgressUtc = DateTimeOffset.UtcNow;
        ErrorDetails = "";
        PathWarning = "";
        LastPhase = "";
        ProgressText = "";
        Children = [];
        Work = new OperationWorkProgress();
        RefreshViewOnFinish = true;
        CanRetry = true;
        CanCancel = true;
        PreviousErrors = "";
        Counters = "";
        Cancellation = new CancellationTokenSource();
        Action = action;
    }
    internal Guid Id { get; }
    internal string Name { get; }
    internal string Status { get; set; }
    internal DateTimeOffset? FinishedUtc { get; set; }
    internal DateTimeOffset StartedUtc { get; set; }
    internal DateTimeOffset LastProgressUtc { get; set; }
    internal string ErrorDetails { get; set; }
    internal string PathWarning { get; set; }
    /// <summary>
    /// While this is set, ActivityState reports "Wartet".
    /// </summary>
    internal TaskCompletionSource? ActivationRetry { get; set; }
    internal Func<CancellationToken, IProgress<OperationProgress>, Task>? ProgressAction { get; set; }
    internal long? LastBytes { get; set; }
    internal bool LastBytesWerePhaseTotal { get; set; }
    internal string LastPhase { get; set; }
    internal string? LastFile { get; set; }
    internal double? Percent { get; set; }
    internal string ProgressText { get; set; }
    internal bool Finished { get; set; }
    internal bool Deferred { get; set; }
    internal Profile? WaitForProfile { get; set; }
    /// <summary>
    /// Replacing this source clears the "Abbruch angefordert" state, because ActivityState reads
    /// whichever source is current.
    /// </summary>
    internal CancellationTokenSource Cancellation { get; set; }
    internal Func<CancellationToken, Task> Action { get; }
    // Umbrella operations track their child operations.
    internal LauncherJob? Parent { get; set; }
    internal List<LauncherJob> Children { get; }
    internal OperationWorkProgress Work { get; set; }
    internal bool RefreshViewOnFinish { get; set; }
    internal bool Hidden { get; set; }
    internal bool CanRetry { get; set; }
    internal bool CanCancel { get; set; }
    internal Func<Task>? RetryOverride { get; set; }
    internal string PreviousErrors { get; set; }
    internal string Counters { get; set; }
    // A group averages its children: each counts as one unit, measured by its step progress.
    internal int CounterTotal => 1;
    /// <summary>
    /// Example: an unfinished job at Percent 40 gives 0.4, and one with no Percent gives 0. A
    /// failed job keeps its last Percent, while a succeeded one always gives 1.
    /// </summary>
    internal double MeasuredFraction => Succeeded ? 1 : (Percent ?? 0) / 100;
    internal bool Succeeded => Finished && Status == "Abgeschlossen";
    // Child operations are shown inside their group's card, not as cards of their own.
    internal bool ShowsOverview => Parent is null;
    // Derived from the state fields above, so it is always in sync.
    internal string ActivityState => Finished
        ? Status == "Abgeschlossen" ? "Abgeschlossen" : Status == "Abgebrochen" ? "Abgebrochen" : "Fehlgeschlagen"
        : Cancellation.IsCancellationRequested ? "Abbruch angefordert"
        : Deferred || ActivationRetry is not null || DateTimeOffset.UtcNow - LastProgressUtc >= TimeSpan.FromSeconds(30) ? "Wartet"
        : "Läuft";
}
