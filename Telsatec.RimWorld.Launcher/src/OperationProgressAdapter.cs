using Avalonia.Threading;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

/// <summary>
/// Hands progress reports from any thread to the UI thread. Plain progress waiting to be delivered
/// is replaced by a newer report of the same step, so a burst costs one UI update, and the last
/// report is always delivered. Step completions, step plans and path warnings are never replaced.
/// </summary>
internal sealed class OperationProgressAdapter(Action<OperationProgress> apply) : IProgress<OperationProgress>
{
    readonly object gate = new();
    readonly List<OperationProgress> pending = [];
    bool scheduled;

    public void Report(OperationProgress value)
    {
        lock (gate)
        {
            if (pending.Count > 0 && Replaceable(pending[^1]) && Replaceable(value) && pending[^1].StepId == value.StepId)
                pending[^1] = value;
            else
                pending.Add(value);
            if (scheduled) return;
            scheduled = true;
        }
        Dispatcher.UIThread.Post(Deliver);
    }

    static bool Replaceable(OperationProgress progress) =>
        !progress.StepCompleted && progress.PlannedSteps is null && !progress.Phase.StartsWith("Pfadwarnung", StringComparison.Ordinal);

    void Deliver()
    {
        OperationProgress[] batch;
        lock (gate)
        {
            batch = [.. pending];
            pending.Clear();
            scheduled = false;
        }
        foreach (var progress in batch) apply(progress);
    }
}
