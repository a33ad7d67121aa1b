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
/// <summary>A move that was refused because the source or the target area is held or write-protected.</summary>
public sealed class FileTransactionException : IOException
{
    public string Code { get; }
    /// <summary>Locked source files are found, so the move waits for the user; a bare denial may be a passing scan and is retried first.</summary>
    public bool IsTransient => Code != "DirectorySourceLocked";
    /// <summary>The source files that are held open, each with its size and not moved.</summary>
    public IReadOnlyList<ActivationProgressInfo> Items { get; }
    public FileTransactionException(string code, string message, IReadOnlyList<ActivationProgressInfo> items, Exception inner) : base(message, inner) { Code = code; Items = items; HResult = inner.HResult; }
}
public static class FileTransaction
{
    /// <summary>
    /// Renames the directory source to target; both lie on one volume, so nothing is copied. Access,
    /// sharing and lock violations (Windows 5, 32, 33; EACCES 13 elsewhere) become a
    /// FileTransactionException naming the source files that another process holds open; every
    /// other failure propagates unchanged.
    /// </summary>
    public static Task MoveWithProgressAsync(string source, string target, string label, CancellationToken token, IProgress<OperationProgress>? progress) => Task.Run(() =>
    {
        progress?.Report(new(label, source));
        try { Directory.Move(source, target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && (ex.HResult & 0xffff) is 5 or 13 or 32 or 33)
        {
            var locked = SafeFiles.EnumerateFiles(source).Where(IsLocked).Select(f => new ActivationProgressInfo("file", f, 0, new FileInfo(f).Length, 0, 1, false)).ToArray();
            var code = ex.HResult & 0xffff;
            throw new FileTransactionException(locked.Length > 0 ? "DirectorySourceLocked" : "DirectoryMoveDenied", locked.Length > 0
                ? $"{label}: {Path.GetRelativePath(source, locked[0].Path)}{(locked.Length > 1 ? $" und {locked.Length - 1} weitere Dateien sind" : " ist")} gesperrt (Windows {code}). Verursacher unbekannt. Keine Prozesse wurden beendet."
                : $"{label}: Zugriff verweigert (Windows {code}). Ziel- oder Quellordner ist gesperrt oder schreibgeschützt. Keine Prozesse wurden beendet.", locked, ex);
        }
    }, token);
    /// <summary>An exclusive open fails only while another handle, in this or another process, holds the file.</summary>
    static bool IsLocked(string file)
    {
        try { using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) return false; }
        catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
