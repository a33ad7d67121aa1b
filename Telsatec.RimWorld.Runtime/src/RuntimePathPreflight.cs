/*
 * Measures how long every file path would become under a target root before any files are placed
 * there. The paths can come from a source directory tree, a zip archive, or a modpack archive
 * mapped onto a profile layout. Each entry point turns its source into a lazy sequence of
 * forward-slash relative paths and passes it to CheckRelativePaths, which validates, resolves and
 * measures each path and collects warnings into a RuntimePathReport. Because the sequences are
 * lazy, the source-side link and limit checks run interleaved with the target checks, and an
 * archive stays open until the report is built.
 */
using System.IO.Compression;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

/// <summary>Prüft Zielpfadlängen als sichtbare Kompatibilitätswarnung, ohne ein privates 260-Zeichen-Limit vorzugeben.</summary>
public static class RuntimePathPreflight
{
    public static RuntimePathReport CheckTree(string sourceRoot, string finalRoot, CancellationToken token = default, Func<string,bool>? include = null)
    {
        sourceRoot = SafeFiles.Canonical(sourceRoot); SafeFiles.RejectLinks(sourceRoot);
        if (!Directory.Exists(sourceRoot)) throw new DirectoryNotFoundException("Quelle der Pfadprüfung fehlt: " + sourceRoot);
        // Enumerate is a lazy iterator, so the directory walk and its link checks only run while
        // CheckRelativePaths consumes it, and their exceptions surface from that call.
        return CheckRelativePaths(finalRoot, Enumerate(), token);
        IEnumerable<string> Enumerate()
        {
            // The walk is depth-first with an explicit stack, and paths come out in file-system
            // order, unsorted.
            var pending = new Stack<string>(); pending.Push(sourceRoot);
            while (pending.TryPop(out var directory))
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            { token.ThrowIfCancellationRequested(); var rel=Path.GetRelativePath(sourceRoot,entry).Replace('\\','/'); var attrs=File.GetAttributes(entry); if((attrs&FileAttributes.ReparsePoint)!=0) throw new RuntimeException("PathLinkRejected","Dateisystemlinks sind für verwaltete Daten nicht erlaubt: "+entry);
                // The filter also applies to directories: an excluded directory is neither yielded
                // nor descended into.
                if(include!=null && !include(rel))continue; if((attrs&FileAttributes.Directory)!=0)pending.Push(entry);else yield return rel; }
        }
    }
    public static RuntimePathReport CheckRelativePaths(string finalRoot, IEnumerable<string> relativeFiles, CancellationToken token = default)
    {
        finalRoot = SafeFiles.Canonical(finalRoot); SafeFiles.RejectLinks(finalRoot);
        long count=0; string longest=""; var issues=new List<RuntimePathIssue>();
        foreach(var relative in relativeFiles)
        { token.ThrowIfCancellationRequested(); SafeFiles.ValidateRelative(relative);
            // Both separator kinds become the platform separator and GetFullPath collapses dot
            // segments, so the containment test below sees the real target path.
            var full=Path.GetFullPath(Path.Combine(finalRoot,relative.Replace('/',Path.DirectorySeparatorChar).Replace('\\',Path.DirectorySeparatorChar)));
            if(!SafeFiles.IsWithin(finalRoot,full)) throw new RuntimeException("ArchivePathRejected","Zielpfad verlässt den geprüften Ordner.");
            // The strict greater-than keeps the first path among equal lengths; with no input, the
            // count stays 0 and the longest path stays empty.
            count++; if(full.Length>longest.Length)longest=full;
            // Issues are recorded only on Windows, at 240 characters or more, and are marked
            // non-blocking; a 245-character full path gives an issue with Length 245.
            if(OperatingSystem.IsWindows()&&full.Length>=240)issues.Add(new RuntimePathIssue(full,full.Length,false));
        }
        return new RuntimePathReport(finalRoot,count,longest,issues);
    }
    public static RuntimePathReport CheckArchive(string archivePath,string finalRoot,string? stripPrefix=null,CancellationToken token=default)
    { using var archive=ZipFile.OpenRead(archivePath); return CheckRelativePaths(finalRoot,ArchiveFiles(archive,stripPrefix,token),token); }

    public static RuntimePathReport CheckModpackArchive(string archivePath,string profileRoot,CancellationToken token=default)
    { using var archive=ZipFile.OpenRead(archivePath);
        IEnumerable<string> Related()
        { foreach(var name in ArchiveFiles(archive,null,token))
          { if(name.StartsWith("Mods/",StringComparison.Ordinal))yield return "Game/"+name;
            else if(name.StartsWith("ConfigTemplate/",StringComparison.Ordinal)){yield return "OfficialConfigTemplate/"+name["ConfigTemplate/".Length..];yield return "UserData/"+name["ConfigTemplate/".Length..];} }
        }
        return CheckRelativePaths(profileRoot,Related(),token);
    }

    private static IEnumerable<string> ArchiveFiles(ZipArchive archive,string? stripPrefix,CancellationToken token)
    {
        // The entry count is capped before any entry is read.
        if(archive.Entries.Count>250_000) throw new RuntimeException("ArchiveLimitExceeded","Zu viele Archiveinträge.");
        if(!string.IsNullOrEmpty(stripPrefix))SafeFiles.ValidateRelative(stripPrefix!.TrimEnd('/'));
        foreach(var entry in archive.Entries)
        { token.ThrowIfCancellationRequested(); var name=entry.FullName.Replace('\\','/'); SafeFiles.ValidateRelative(name.TrimEnd('/'));
            // Entries whose upper 16 attribute bits carry the Unix symbolic-link file type, or
            // that have the reparse-point flag, are rejected even if the prefix filter would skip
            // them.
            if(((entry.ExternalAttributes>>16)&61440)==40960|| (entry.ExternalAttributes&0x400)!=0) throw new RuntimeException("ArchivePathRejected","Archivlinks sind nicht erlaubt.");
            if(!string.IsNullOrEmpty(stripPrefix))
            { var prefix=stripPrefix!.TrimEnd('/')+"/"; if(!name.StartsWith(prefix,StringComparison.Ordinal))continue; name=name[prefix.Length..]; }
            // Directory entries, and the prefix folder itself (empty after stripping), produce no
            // path.
            if(name.Length>0&&!name.EndsWith('/'))yield return name;
        }
    }
}
public sealed record BackupInfo(string Id,string ProfileId,DateTimeOffset CreatedUtc,bool Automatic,string? GameReleaseId,string? ModpackReleaseId,long SizeBytes,string Path);
public sealed record ProfileSize(long GameBytes,long ModsBytes,long UserDataBytes,long LogsBytes,long BackupsBytes,DateTimeOffset MeasuredUtc);
/// <summary>
/// Carries the before and after state of one journaled operation: old and new profile, modpack and
/// game release, config file lists and template flags.
/// </summary>
internal sealed class TransactionState
{
    public OperationJournal Journal { get; set; } = new();
    public Profile OldProfile { get; set; } = new(); public Profile NewProfile { get; set; } = new();
    public ModpackRelease? OldModpack { get; set; } public ModpackRelease? NewModpack { get; set; }
    public GameRelease? OldGameRelease { get; set; } public GameRelease? NewGameRelease { get; set; }
    public List<string> ConfigFiles { get; set; } = []; public List<string> ExistingConfigFiles { get; set; } = [];
    public bool HadGame { get; set; } public bool HadTemplate { get; set; }
    public bool HasTemplate { get; set; }
}
