using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
/// <summary>How far one item of a blocked activation got.</summary>
public sealed record ActivationProgressInfo(string Kind, string Path, long BytesCopied, long BytesTotal, long ProcessedEntries, long TotalEntries, bool Complete);
/// <summary>
/// A profile activation that could not move its prepared Game folder into place. The launcher shows
/// it on the activity and waits for a retry or a cancel.
/// </summary>
public sealed record ActivationBlockInfo(string ProfileId, string SourcePath, string TargetPath, int WindowsErrorCode, string Details)
{
    public IReadOnlyList<ActivationProgressInfo> Items { get; init; } = [];
}
