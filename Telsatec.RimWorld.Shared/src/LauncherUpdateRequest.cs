/*
 * Carries one staged file replacement: the target and staged paths, the expected SHA-256 and size,
 * a process id with its start time, and restart arguments.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class LauncherUpdateRequest
{
    public string OperationId { get; set; } = "";
    public string TargetFileId { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string StagedPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public int ProcessId { get; set; }
    public DateTimeOffset ProcessStartedUtc { get; set; }
    public string[] RestartArguments { get; set; } = [];
}
