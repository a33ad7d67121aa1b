/*
 * Holds the journal and provisioning request shapes, plus OperationIoPhase, which counts bytes and
 * files for one named phase and reports them to an optional progress sink. Create the phase, call
 * Add and FileCompleted while working, then Dispose it to send one final report that includes the
 * elapsed time.
 */
using System.Diagnostics;

namespace Telsatec.RimWorld.Shared;

public sealed class OperationJournal
{
    public long SchemaVersion { get; set; } = 1;
    public long ExpectedRevision { get; set; }
    public string Id { get; set; } = "";
    public string Operation { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string TargetVersion { get; set; } = "";
    public string StagingRelativePath { get; set; } = "";
    public string RollbackRelativePath { get; set; } = "";
    public string Phase { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public bool UserDataTouched { get; set; }
}

public sealed class LocalProvisionRequest
{
    public long SchemaVersion { get; set; } = 1;
    public long ProjectRevision { get; set; }
    public bool StartGame { get; set; }
    public string RequestId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string SourceProjectRoot { get; set; } = "";
    public string TargetLibraryId { get; set; } = "";
    public string TargetProfileId { get; set; } = "";
    public string ConfigPolicy { get; set; } = "preserveExistingSettings";
}

public sealed class OperationIoPhase : IDisposable
{
    private readonly string phase;
    private readonly IProgress<OperationProgress>? progress;
    private readonly string? root;
    private readonly Stopwatch elapsed;
    private long read, written, files;
    private TimeSpan reported;
    private bool disposed;

    public OperationIoPhase(string phase, IProgress<OperationProgress>? progress, string? root = null)
    {
        this.phase = phase;
        this.progress = progress;
        this.root = root;
        elapsed = Stopwatch.StartNew();
    }

    public void Add(long readBytes = 0, long writtenBytes = 0)
    {
        // checked makes an overflowing total throw OverflowException instead of wrapping around.
        read = checked(read + readBytes);
        written = checked(written + writtenBytes);
        // Limits reports to one per 250 ms. Because reported starts at zero, an Add at 100 ms is
        // silent, one at 300 ms reports, and the next report can come from 550 ms on.
        if (elapsed.Elapsed - reported < TimeSpan.FromMilliseconds(250)) return;
        Report(false);
        reported = elapsed.Elapsed;
    }

    /// <summary>
    /// Only counts the file; the new total appears in the next throttled report or in the final
    /// one.
    /// </summary>
    public void FileCompleted() => files++;

    public void Dispose()
    {
        // A second Dispose returns here, so the final report is sent only once.
        if (disposed) return;
        disposed = true;
        elapsed.Stop();
        Report(true);
    }

    private void Report(bool final) => progress?.Report(new OperationProgress(phase, root, null, null, files, null, null, null, null, null, null, null, false, null, null, read, written, final ? elapsed.Elapsed.TotalMilliseconds : null));
}
