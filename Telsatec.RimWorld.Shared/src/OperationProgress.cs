/*
 * Turns a stream of OperationProgress reports into per-step fractions and an overall percentage.
 * Apply first registers any PlannedSteps at zero, then updates only steps already registered,
 * raising a step's fraction but never lowering it. Steps and Percent read that shared state, and
 * Percent only rises and stays below 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsatec.RimWorld.Shared;

public sealed record OperationProgress(
    string Phase,
    string? FilePath = null,
    long? BytesCompleted = null,
    long? TotalBytes = null,
    long? FilesCompleted = null,
    long? TotalFiles = null,
    long? PhaseBytesCompleted = null,
    long? PhaseTotalBytes = null,
    string? StepId = null,
    string? WorkUnit = null,
    long? WorkCompleted = null,
    long? WorkTotal = null,
    bool StepCompleted = false,
    IReadOnlyList<string>? PlannedSteps = null,
    double? StepElapsedMilliseconds = null,
    long? LogicalReadBytes = null,
    long? LogicalWrittenBytes = null,
    double? PhaseElapsedMilliseconds = null);

public sealed record OperationStepView(string Id, string Label, double Fraction, bool Completed, double? ElapsedMilliseconds);

public sealed class OperationWorkProgress
{
    /// <summary>
    /// Step id to fraction in [0, 1]. Only exactly 1.0 counts as completed in CompletedSteps and
    /// Steps.
    /// </summary>
    private readonly Dictionary<string, double> fractions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> elapsed = new(StringComparer.Ordinal);
    /// <summary>
    /// Largest overall percentage seen so far, so Percent does not fall when later planned steps
    /// dilute the average.
    /// </summary>
    private double highWater;

    public int TotalSteps => fractions.Count;
    public int CompletedSteps => fractions.Values.Count(value => value == 1.0);
    public double? Percent { get; private set; }

    public IReadOnlyList<OperationStepView> Steps => fractions.Select(pair =>
        new OperationStepView(pair.Key, StepLabel(pair.Key), pair.Value, pair.Value == 1.0, elapsed.TryGetValue(pair.Key, out var milliseconds) ? milliseconds : null)).ToArray();

    /// <summary>
    /// Uses the segment after the last dot, so "base.download" gets the download label. Unknown
    /// segments fall back to the whole id.
    /// </summary>
    private static string StepLabel(string id) => id.Split('.').Last() switch
    {
        "download" => "Download und Paketprüfung",
        "extract" => "Entpacken",
        "verify" => "Inhaltsprüfung",
        "prepare" => "Spielbasis vorbereiten und prüfen",
        "config" => "Konfiguration",
        "backup" => "Sicherung",
        "activate" => "Aktivierung",
        "cleanup" => "Bereinigung",
        "copy" => "Kopieren und prüfen",
        "base" => "Basisinstallation",
        "profile" => "Profil vorbereiten und aktivieren",
        _ => id
    };

    public void Apply(OperationProgress progress)
    {
        if (progress.PlannedSteps is not null)
        {
            foreach (var step in progress.PlannedSteps)
            {
                // TryAdd keeps any progress a step already has from earlier reports.
                fractions.TryAdd(step, 0.0);
            }
        }

        // Unplanned steps are ignored, which also keeps fractions non-empty for the division
        // below.
        if (progress.StepId is null || !fractions.ContainsKey(progress.StepId))
        {
            return;
        }

        // Partial work is capped at 0.999, so only StepCompleted reaches 1.0. Without a positive
        // WorkTotal the step counts as 0.
        var stepFraction = progress.StepCompleted ? 1.0
            : progress.WorkTotal is > 0
            ? Math.Min(0.999, Math.Clamp((progress.WorkCompleted ?? 0) / (double)progress.WorkTotal.Value, 0.0, 1.0))
            : 0.0;
        fractions[progress.StepId] = Math.Max(fractions[progress.StepId], stepFraction);
        if (progress.StepElapsedMilliseconds is { } measuredMilliseconds)
        {
            elapsed[progress.StepId] = measuredMilliseconds;
        }

        // Unweighted mean: one finished step and one at 500 of 1000 give (1.0 + 0.5) * 100 / 2 =
        // 75.
        highWater = Math.Max(highWater, fractions.Values.Sum() * 100.0 / fractions.Count);
        Percent = Math.Min(99.9, highWater);
    }
}
