/*
 * Reads archive files only when their size and write time hold steady across the read and any JSON
 * content parses. It restores a profile's user data from a backup checked against its own
 * inventory, staging a copy and swapping folders under a journal. It asks the Windows Restart
 * Manager which processes hold a file open. It also models one consumer's use of the download
 * cache, whose locks stay held until disposal and which can record success first.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// Returns null rather than throwing when the file is missing, exceeds
    /// MaximumTemplateArchiveBytes, changes while being read or holds JSON that does not parse. IO,
    /// access and JSON errors become null, but cancellation still propagates.
    /// </summary>
    private async Task<byte[]?> ReadVerifiedArchiveBytesAsync(string path, CancellationToken token)
    {
        try
    {
        SafeFiles.RejectLinks(path);
        var expected = new FileInfo(path); if (!expected.Exists || expected.Length > MaximumTemplateArchiveBytes) return null;
        // Length and write time are captured before opening, so a rewrite during the read shows up
        // in the comparison afterwards.
        var length = expected.Length; var time = expected.LastWriteTimeUtc;
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var desired = new MemoryStream(); var buffer = new byte[81920]; int read;
        while ((read = await source.ReadAsync(buffer, token)) != 0)
        {
            // Stops as soon as more bytes arrive than were recorded. A 100-byte file that grows to
            // 150 returns null before the excess is buffered.
            if (desired.Length + read > length) return null;
            desired.Write(buffer, 0, read);
        }
        var current = new FileInfo(path);
        // The first check catches a file that shrank, and the other two catch one replaced or
        // touched since the first FileInfo.
        if (desired.Length != length || current.Length != length || current.LastWriteTimeUtc != time) return null;
        byte[] result = desired.ToArray();
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".jsonl", StringComparison.OrdinalIgnoreCase))
        {
            // A leading byte-order mark is dropped before parsing, and each parsed document is
            // disposed at once because only a thrown JsonException matters.
            var text = Encoding.UTF8.GetString(result).TrimStart('\uFEFF');
            // A .json file must be a single document. A .jsonl file must have every non-empty line
            // parse separately.
            if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) using (JsonDocument.Parse(text)) { }
            else foreach (var row in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) using (JsonDocument.Parse(row)) { }
        }
        return result;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    /// <summary>
    /// Refuses to run unless confirmed, and holds the profile lock for the whole restore, including
    /// across awaits.
    /// </summary>
    public async Task RestoreTemplateBackupAsync(Telsatec.RimWorld.Shared.Profile profile, string backupPath, bool confirmed, CancellationToken cancellationToken)
    {
        if (!confirmed) throw new RuntimeException("ConfirmationRequired", "UserData-Wiederherstellung muss ausdrücklich bestätigt werden.");
        using var _ = Lock(profile);
        RecoverLocked(profile);
        var root = RequireRoot(profile);
        // Canonicalizing first means IsWithin compares resolved paths, so relative segments cannot
        // step outside the profile's Backups folder.
        backupPath = SafeFiles.Canonical(backupPath);
        if (!SafeFiles.IsWithin(Path.Combine(root,"Backups"),backupPath))
            throw new RuntimeException("OwnershipInvalid",
                "Nur eigene Profilsicherungen können wiederhergestellt werden.");
        var info = AtomicJson.Read<BackupInfo>(Path.Combine(backupPath,"backup.json"));
        if(info.ProfileId!=profile.Id)
            throw new RuntimeException("OwnershipInvalid",
                "Fremde Profilsicherung.");
        // Each listed file is checked against its recorded hash and size. The listed set must then
        // equal the files actually present, so an unlisted extra file fails the restore. Duplicate
        // entries collapse in the set.
        using (var doc=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(backupPath,"files.json"))))
        {
            var expected=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in doc.RootElement.EnumerateArray())
            {
                var rel=item.GetProperty("path").GetString()??throw new RuntimeException("BackupInvalid","Dateipfad in Sicherung fehlt.");
                string fileSource=SafeFiles.Resolve(Path.Combine(backupPath,"UserData"),rel);
                expected.Add(SafeFiles.Canonical(fileSource));
                SafeFiles.Verify(fileSource,item.GetProperty("sha256").GetString(),item.GetProperty("sizeBytes").GetInt64());
            }
            if(!expected.SetEquals(SafeFiles.EnumerateFiles(Path.Combine(backupPath,"UserData")).Select(SafeFiles.Canonical)))
                throw new RuntimeException("BackupInvalid","Sicherung enthält nicht inventarisierte Dateien.");
        }
        var staged = Path.Combine(root,"UserData.restore-next");
        var rescue = Path.Combine(root,"UserData.restore-rescue");
        // Leftover staging or rescue folders mean an earlier restore stopped partway, so they are
        // left for inspection rather than overwritten.
        if(Directory.Exists(staged)||Directory.Exists(rescue))
            throw new RuntimeException("RecoveryRequired",
                "Eine frühere Wiederherstellung muss zuerst geprüft werden.");
        // Until the folders move, a failure removes the staging folder so that the leftover check
        // above does not block the next attempt.
        try{await SafeFiles.CopyTreeAsync(Path.Combine(backupPath,"UserData"),staged,cancellationToken:cancellationToken);
        // Runs before any folder moves, so a failure here or in the copy leaves UserData untouched
        // and only the staging copy is removed.
        await BackupLockedAsync(profile,false,cancellationToken);
        AtomicJson.Write(Path.Combine(root,"restore-journal.json"),new{profile=profile.Id,backup=info.Id});}
        catch { if(Directory.Exists(staged))SafeFiles.DeleteTree(staged); throw; }
        // UserData moves aside first, then the staged copy takes its place. If the second move
        // fails, the rescue folder is moved back. The journal is deleted only after the rescue
        // tree is gone.
        Directory.Move(Path.Combine(root,"UserData"),rescue);
        try{Directory.Move(staged,Path.Combine(root,"UserData"));}
        catch { Directory.Move(rescue,Path.Combine(root,"UserData")); throw; }
        SafeFiles.DeleteTree(rescue);
        File.Delete(Path.Combine(root,"restore-journal.json"));
    }
}
internal static class ActivationLockDiagnostic
{
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)] public string Service;
        public uint Type, Status, Session;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }
    private struct UniqueProcess { public uint Pid; public System.Runtime.InteropServices.ComTypes.FILETIME StartTime; }
    [DllImport("rstrtmgr.dll",CharSet=CharSet.Unicode)]
    private static extern int RmStartSession(out uint session,uint flags,StringBuilder key);
    [DllImport("rstrtmgr.dll",CharSet=CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session,uint files,string[] names,uint apps,nint processes,uint services,nint serviceNames);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session,out uint needed,ref uint count,[In,Out] ProcessInfo[] processes,ref uint reasons);
    [DllImport("rstrtmgr.dll")] private static extern int RmEndSession(uint session);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name,uint access,uint share,nint security,uint creation,uint flags,nint template);
    /// <summary>
    /// The first RmGetList call passes no array, expecting ERROR_MORE_DATA (234) with the needed
    /// count. Owner counts above 64, and every failure, yield the same unknown-owner text. The
    /// session is always ended in finally.
    /// </summary>
    private static string FindLockOwners(string path)
    {
        // Receives the session key written by RmStartSession.
        var key=new StringBuilder(33);
        if(RmStartSession(out uint session,0,key)!=0)return "Sperrverursacher unbekannt.";
        try
        {
            string[] resources=[path];
            if(RmRegisterResources(session,(uint)resources.Length,resources,0,0,0,0)!=0)return "Sperrverursacher unbekannt.";
            uint needed=0,count=0,reason=0;
            if(RmGetList(session,out needed,ref count,null!,ref reason)!=234||needed==0||needed>64)return "Sperrverursacher unbekannt.";
            // The second call fills an array sized to the reported count, and only the first count
            // entries it returns are listed.
            var owners=new ProcessInfo[needed]; count=needed;
            return RmGetList(session,out needed,ref count,owners,ref reason)==0 && count!=0
                ? "Gemeldete Prozesse: "+string.Join(", ",owners.Take((int)count).Select(p=>$"{p.Name} (PID {p.Process.Pid})"))
                : "Sperrverursacher unbekannt.";
        }
        finally{RmEndSession(session);}
    }
}
/// <summary>
/// Reports bytes freed by this pass and in total, files still pending, whether the legacy step
/// finished, and an optional error.
/// </summary>
public sealed record CacheCleanupResult(long RemovedBytes,long TotalRemovedBytes,int PendingFiles,bool LegacyComplete,string? Error=null); internal sealed class CacheConsumerRecord
{
    public string Consumer{get;set;}="";
    public string AttemptId{get;set;}="";
    public string State{get;set;}="pending";
    public string[] Hashes{get;set;}=[];
}
internal sealed class CacheLegacyRecord
{
    public bool Complete{get;set;}
    public string[] Pending{get;set;}=[];
}
/// <summary>
/// Holds the shared cache lock and this consumer's lock for the duration of one use.
/// </summary>
public sealed class CacheUse : IDisposable
{
    private readonly DownloadCache cache;private readonly string receipt;private readonly CacheConsumerRecord record;private readonly IDisposable shared,consumerLock;
    private bool disposed;
    internal CacheUse(DownloadCache cache,string receipt,CacheConsumerRecord record,IDisposable shared,IDisposable consumerLock)
    {this.cache=cache;this.receipt=receipt;this.record=record;this.shared=shared;this.consumerLock=consumerLock;}
    /// <summary>
    /// Marks the record successful before handing it to the cache, and throws once the use has been
    /// disposed.
    /// </summary>
    public void Complete() { ObjectDisposedException.ThrowIf(disposed,this);record.State="success";cache.RecordSuccess(receipt,record); }
    public void Dispose()
    {
        if(disposed)return;
        // The flag is set first, so repeated Dispose calls do nothing. The consumer lock is
        // released before the shared one, and maintenance runs only after both are released.
        disposed=true;consumerLock.Dispose();shared.Dispose();cache.Maintain();
    }
}
