/*
 * Gives path checks, hashing, copying and zip extraction for managed game and mod data, refusing
 * filesystem links and any path that escapes its root. Resolve, ValidateRelative and RejectLinks
 * are the shared gate: copying and extraction send every destination path through them before
 * writing. Hashes are lowercase SHA-256 hex, and directory hashes combine per-file hashes in
 * ordinal order of their relative paths. Tree copy takes a snapshot of the source, copies files in
 * parallel, then re-walks and re-hashes both sides. Zip extraction checks every entry before it
 * writes any file.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public static class SafeFiles
{
    /// <summary>
    /// Windows paths compare case-insensitively and all others ordinally, so "Mods" and "mods"
    /// count as the same path only on Windows.
    /// </summary>
    public static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// A trailing separator is trimmed, so "/data/mods/" and "/data/mods" canonicalize to the same
    /// string and compare equal.
    /// </summary>
    public static string Canonical(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The appended separator makes this a strict descendant test: "/data/mods2" is not within
    /// "/data/mods", and a root is not within itself (Overlaps covers equality).
    /// </summary>
    public static bool IsWithin(string root, string path) => Canonical(path).StartsWith(Canonical(root) + Path.DirectorySeparatorChar, PathComparison);

    /// <summary>
    /// True when the two paths are equal or either one contains the other, so a copy can never read
    /// from or write into its own tree.
    /// </summary>
    public static bool Overlaps(string first, string second) => string.Equals(Canonical(first), Canonical(second), PathComparison) || IsWithin(first, second) || IsWithin(second, first);

    /// <summary>
    /// Combines root and relative only after the relative part passes syntax checks, then rejects
    /// the result if it escapes root or if it or any existing ancestor is a link; the returned path
    /// is absolute.
    /// </summary>
    public static string Resolve(string root, string relative)
    {
        ValidateRelative(relative);
        // Both slash kinds are mapped to the platform separator, so archive-style "a/b" and
        // Windows-style "a\b" resolve alike.
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)));
        if (!IsWithin(root, combined)) throw new RuntimeException("ArchivePathRejected", "Pfad liegt außerhalb des erlaubten Verzeichnisses.");
        RejectLinks(combined);
        return combined;
    }

    public static void ValidateRelative(string relative)
    {
        void Reject() => throw new RuntimeException("ArchivePathRejected", "Unsicherer relativer Dateipfad.");

        // Rooted paths, drive or stream colons and NUL characters are refused before the segments
        // are inspected.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Contains('\0')) Reject();
        foreach (var part in relative.Replace('\\', '/').Split('/'))
        {
            // Empty segments reject leading, trailing or doubled slashes; "." and ".." reject
            // traversal; a trailing dot or space and the listed characters are names Windows
            // cannot store faithfully.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0) Reject();
            // Only the text before the first dot counts, so "con.txt" and "Nul.log" are rejected
            // the same as "CON".
            var device = part.Split('.')[0].ToUpperInvariant();
            // The COM/LPT test needs exactly four characters with a digit last: "COM1" and "LPT9"
            // are rejected, "COM10" and "COMA" pass.
            if (device is "CON" or "PRN" or "AUX" or "NUL" || (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && char.IsAsciiDigit(device[3]))) Reject();
        }
    }

    /// <summary>
    /// Walks from the full path up through every parent to the filesystem root; components that do
    /// not exist yet are skipped, so a target about to be created is allowed.
    /// </summary>
    public static void RejectLinks(string path)
    {
        for (DirectoryInfo? current = new(Path.GetFullPath(path)); current is not null; current = current.Parent)
        {
            if ((File.Exists(current.FullName) || Directory.Exists(current.FullName)) && (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new RuntimeException("PathLinkRejected", "Dateisystemlinks sind für verwaltete Daten nicht erlaubt.");
        }
    }

    /// <summary>
    /// Reads the whole file synchronously and returns 64 lowercase hex characters.
    /// </summary>
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Each file adds "relative\0hash\n" in ordinal order of forward-slash relative paths, so the
    /// result does not depend on enumeration order or platform separators; an empty tree yields the
    /// SHA-256 of no input.
    /// </summary>
    public static string DirectoryHash(string root)
    {
        var files = EnumerateFiles(root).Select(path => (relative: Path.GetRelativePath(root, path).Replace('\\', '/'), path)).OrderBy(item => item.relative, StringComparer.Ordinal);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (relative, path) in files) hash.AppendData(Encoding.UTF8.GetBytes(relative + "\0" + Hash(path) + "\n"));
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Builds the same record stream as DirectoryHash, so both return the same value for the same
    /// tree, but hashes files asynchronously with cancellation checked before each file.
    /// </summary>
    public static async Task<string> DirectoryHashAsync(string root, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        progress?.Report(new("Modinventar suchen", root));
        var files = EnumerateFiles(root).Select(path => (relative: Path.GetRelativePath(root, path).Replace('\\', '/'), path)).OrderBy(item => item.relative, StringComparer.Ordinal);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (relative, path) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fileHash = await HashAsync(path, cancellationToken, progress);
            hash.AppendData(Encoding.UTF8.GetBytes(relative + "\0" + fileHash + "\n"));
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    internal static Task<OwnedModInventory> VerifyOwnedModInventoriesAsync(
        string modsRoot,
        IReadOnlyDictionary<string, string> expectedHashes,
        CancellationToken cancellationToken = default,
        IProgress<OperationProgress>? progress = null)
        => OwnedModInventory.VerifyAsync(modsRoot, expectedHashes, cancellationToken, progress);

    internal static Task PrepareGameBaseAsync(
        string source,
        string destination,
        CancellationToken cancellationToken = default,
        IProgress<OperationProgress>? progress = null,
        long additionalReserveBytes = 0)
        => GameBasePreparation.PrepareAsync(source, destination, cancellationToken, progress, additionalReserveBytes);

    /// <summary>
    /// Cheap checks run first: the expected value must be 64 hex digits and the size must match,
    /// and only then is the file hashed; hex case is ignored.
    /// </summary>
    public static void Verify(string path, string sha256, long size)
    {
        if (sha256.Length != 64 || sha256.Any(c => !char.IsAsciiHexDigit(c)) || new FileInfo(path).Length != size || !string.Equals(Hash(path), sha256, StringComparison.OrdinalIgnoreCase))
            throw new RuntimeException("HashMismatch", "Dateigröße oder SHA-256 stimmt nicht mit dem Manifest überein.");
    }

    public static Task CopyTreeAsync(
        string source,
        string destination,
        Func<string, bool>? include = null,
        CancellationToken cancellationToken = default,
        IProgress<OperationProgress>? progress = null)
        => CopyTreeWithConcurrencyAsync(source, destination, 2, include, cancellationToken, progress);

    /// <summary>
    /// Concurrency is limited to 1–4 workers. Directory creation happens during the snapshot walk,
    /// file contents are copied in parallel, and a second sequential pass re-hashes every source
    /// and target before the method returns.
    /// </summary>
    internal static async Task CopyTreeWithConcurrencyAsync(
        string source,
        string destination,
        int concurrency,
        Func<string, bool>? include = null,
        CancellationToken cancellationToken = default,
        IProgress<OperationProgress>? progress = null)
    {
        if (concurrency is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(concurrency));
        source = Canonical(source);
        destination = Canonical(destination);
        // Paths are canonicalized first so overlap detection is not fooled by trailing separators
        // or relative segments.
        if (Overlaps(source, destination)) throw new RuntimeException("PathOverlap", "Quelle und Ziel dürfen sich nicht überlappen.");
        RejectLinks(source);
        RejectLinks(destination);
        if (!Directory.Exists(source)) throw new RuntimeException("SourceNotAvailable", "Das Quellverzeichnis ist nicht verfügbar.");
        Directory.CreateDirectory(destination);
        progress?.Report(new("Dateien suchen", source));

        // Only files that pass the include filter are captured; the snapshot is the fixed work
        // list for the parallel copy and the reference for the later change check.
        var snapshot = SnapshotPhysicalPaths(source);
        var total = snapshot.Sum(path => new FileInfo(path).Length);
        var completed = 0L;
        var files = 0L;
        object reportGate = new();
        // Every byte is counted four times: copy, per-file target re-hash, and the final source
        // and target hashes; a 10 MB tree reports 40 MB in total, and checked arithmetic throws on
        // overflow.
        var overallTotal = checked(4L * total);

        void ReportFile(string phase, string path, long done, long size, long delta = 0)
        {
            // The lock keeps the add and the report together so concurrent workers publish running
            // totals in increasing order.
            lock (reportGate)
            {
                var complete = Interlocked.Add(ref completed, delta);
                progress?.Report(new(
                    phase,
                    path,
                    BytesCompleted: done,
                    TotalBytes: size,
                    FilesCompleted: Volatile.Read(in files),
                    TotalFiles: snapshot.Length,
                    PhaseBytesCompleted: complete,
                    PhaseTotalBytes: overallTotal));
            }
        }

        async ValueTask CopyOneAsync(string path, CancellationToken workerToken)
        {
            // The rented array may be larger than requested, so buffer.Length is used both for the
            // stream buffers and for reads.
            var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(source, path).Replace('\\', '/');
                var initial = new FileInfo(path);
                var size = initial.Length;
                var modified = initial.LastWriteTimeUtc;
                // Resolve validates the relative path again and refuses links under the
                // destination before the target is opened.
                var target = Resolve(destination, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var sourceHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan | FileOptions.Asynchronous))
                await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    var copied = 0L;
                    ReportFile("Kopieren", path, 0, size);
                    int count;
                    while ((count = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                        // The source is hashed from the same bytes that are written, so the hash
                        // describes exactly what was copied.
                        sourceHash.AppendData(buffer, 0, count);
                        copied += count;
                        ReportFile("Kopieren", path, copied, size, count);
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // A byte count differing from the size taken before opening means the source
                    // grew or shrank while it was read.
                    if (copied != size) throw SourceChanged();
                }
                var afterCopy = new FileInfo(path);
                // Size and last-write time are compared again, and the hash of the bytes read must
                // equal a fresh hash of the written target, catching both source edits and write
                // corruption.
                if (afterCopy.Length != size || afterCopy.LastWriteTimeUtc != modified || Convert.ToHexStringLower(sourceHash.GetHashAndReset()) != await HashAsync(target, cancellationToken, HashProgress()).ConfigureAwait(false))
                    throw SourceChanged();
                // On Unix the source's permission bits are copied so executables stay executable.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(path));
                // Counted only after verification, so FilesCompleted reflects verified files.
                Interlocked.Increment(ref files);
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }

        // Walks depth-first, checking each directory and entry for links. An excluded directory
        // skips its whole subtree. Included directories are created in the destination during the
        // walk, so empty directories are reproduced.
        string[] SnapshotPhysicalPaths(string root)
        {
            List<string> result = [];
            void Walk(string directory)
            {
                RejectLinks(directory);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                    // The filter sees forward-slash paths relative to the source root, for
                    // directories as well as files.
                    if (include is not null && !include(relative)) continue;
                    RejectLinks(entry);
                    if (Directory.Exists(entry))
                    {
                        Directory.CreateDirectory(Resolve(destination, relative));
                        Walk(entry);
                    }
                    else result.Add(entry);
                }
            }
            Walk(root);
            return result.ToArray();
        }

        // Turns HashAsync's cumulative byte counts into deltas for the shared total: reports of 0,
        // 81920 and 163840 add 0, 81920 and 81920. A fresh counter is made for each hashed file.
        IProgress<OperationProgress> HashProgress()
        {
            var reported = 0L;
            return new InlineFileProgress(p =>
            {
                var value = p.BytesCompleted.GetValueOrDefault();
                ReportFile(p.Phase, p.FilePath, value, p.TotalBytes.GetValueOrDefault(), Math.Max(0, value - reported));
                reported = value;
            });
        }

        // Each worker gets one snapshot path; the first failure or cancellation ends the loop and
        // is rethrown here.
        await Parallel.ForEachAsync(
            snapshot,
            new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = cancellationToken },
            CopyOneAsync);

        // If the entire bounded copy settles without cancellation, it must prove
        // that every captured source path still exists and was not created after
        // the snapshot.
        if (!snapshot.Order(StringComparer.Ordinal).SequenceEqual(SnapshotPhysicalPaths(source).Order(StringComparer.Ordinal))) throw SourceChanged();

        // The counter is restarted because this pass counts files again as they are re-verified.
        files = 0;
        foreach (var sourceFile in snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(source, sourceFile).Replace('\\', '/');
            // Hashing both sides after the whole copy catches a source or target changed after its
            // own file finished copying.
            var sourceHash = await HashAsync(sourceFile, cancellationToken, HashProgress()).ConfigureAwait(false);
            var targetHash = await HashAsync(Resolve(destination, relative), cancellationToken, HashProgress()).ConfigureAwait(false);
            if (sourceHash != targetHash) throw SourceChanged();
            files++;
        }

        progress?.Report(new("Kopieren und prüfen", destination, FilesCompleted: files, TotalFiles: snapshot.Length, PhaseBytesCompleted: completed, PhaseTotalBytes: overallTotal));
    }

    /// <summary>
    /// Calls the callback on the reporting thread at once, so HashProgress's running counter
    /// updates in the same order as the reports.
    /// </summary>
    private sealed class InlineFileProgress(Action<OperationProgress> report) : IProgress<OperationProgress>
    {
        public void Report(OperationProgress value) => report(value);
    }

    public static async Task<string> HashAsync(
        string path,
        CancellationToken cancellationToken = default,
        IProgress<OperationProgress>? progress = null)
    {
        // The total is the length when the file is opened; reported progress is cumulative bytes
        // read against that total.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var total = input.Length;
        var read = 0L;
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            progress?.Report(new("SHA-256 prüfen", path, 0, total));
            int count;
            while ((count = await input.ReadAsync(buffer.AsMemory(), cancellationToken)) != 0)
            {
                hash.AppendData(buffer, 0, count);
                read += count;
                progress?.Report(new("SHA-256 prüfen", path, read, total));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
    /// <summary>
    /// Lazy and depth-first: link checks run as entries are reached, so a link can throw after some
    /// paths have already been yielded, and the order is whatever the filesystem returns.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(string root)
    {
        RejectLinks(root);
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            RejectLinks(entry);
            if (Directory.Exists(entry)) foreach (var nested in EnumerateFiles(entry)) yield return nested;
            else yield return entry;
        }
    }

    /// <summary>
    /// Pre-order: each directory is link-checked and yielded before its children; the root itself
    /// is neither checked nor yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectories(string root)
    {
        foreach (var path in Directory.EnumerateDirectories(root))
        {
            RejectLinks(path);
            yield return path;
            foreach (var nested in EnumerateDirectories(path)) yield return nested;
        }
    }

    /// <summary>
    /// Runs in two passes: every entry is validated and the unpacked size is summed before any file
    /// is written, so a rejected archive leaves at most an empty destination directory.
    /// </summary>
    public static async Task ExtractZipAsync(string archivePath, string destination, long maximumUnpackedBytes = 100L * 1024 * 1024 * 1024, string? stripPrefix = null, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        // An existing non-empty destination is refused so extracted files are never mixed with
        // older content.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new RuntimeException("StagingNotEmpty", "Entpackziel muss leer sein.");
        RejectLinks(destination);
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > 250_000) throw new RuntimeException("ArchiveLimitExceeded", "Zu viele Archiveinträge.");
        // Duplicates are keyed on the resolved target, case-insensitive on Windows, so "a/B.txt"
        // with "a/b.txt", or "dir/" with "dir", is rejected there.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var extracted = new List<(ZipArchiveEntry Entry, string Relative, string Target, bool Directory)>();
        var total = 0L;
        progress?.Report(new("Archiv prüfen", archivePath));
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = entry.FullName.Replace('\\', '/');
            ValidateRelative(relative.TrimEnd('/'));
            // The upper 16 attribute bits carry a Unix mode and the lower ones Windows attributes;
            // entries these flags mark as links are refused.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                throw new RuntimeException("ArchivePathRejected", "Archivlinks sind nicht erlaubt.");
            if (!string.IsNullOrEmpty(stripPrefix))
            {
                var prefix = stripPrefix.TrimEnd('/') + "/";
                ValidateRelative(stripPrefix.TrimEnd('/'));
                // With stripPrefix "Mod", "Mod/About/About.xml" becomes "About/About.xml",
                // "Other/x" is skipped, and the "Mod/" entry itself becomes empty and is skipped.
                if (!relative.StartsWith(prefix, StringComparison.Ordinal)) continue;
                relative = relative[prefix.Length..];
                if (relative.Length == 0) continue;
            }
            // Checked after stripping, and any path segment matching one of these names in any
            // case rejects the whole archive.
            if (relative.Split('/').Any(s => s.Equals("Saves", StringComparison.OrdinalIgnoreCase) || s.Equals("AGENTS.md", StringComparison.OrdinalIgnoreCase) || s.Equals("CLAUDE.md", StringComparison.OrdinalIgnoreCase) || s.Equals(".codex", StringComparison.OrdinalIgnoreCase)))
                throw new RuntimeException("UserDataProtected", "Archiv enthält Saves oder nicht erlaubte Agentendateien.");
            var target = Resolve(destination, relative.TrimEnd('/')); if (!seen.Add(target)) throw new RuntimeException("ArchivePathRejected", "Doppelter Archiveintrag.");
            var directory = relative.EndsWith('/');
            // The limit uses declared sizes; actual stream lengths are enforced during writing.
            if (!directory) total = checked(total + entry.Length);
            if (total > maximumUnpackedBytes) throw new RuntimeException("ArchiveLimitExceeded", "Entpackte Daten überschreiten das Limit.");
            extracted.Add((entry, relative, target, directory));
        }
        var completedFiles = 0L;
        var completedBytes = 0L;
        var totalFiles = extracted.LongCount(item => !item.Directory);
        var copyBuffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
        foreach (var item in extracted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again at write time because directories created by earlier entries now exist
            // on disk.
            RejectLinks(item.Target);
            if (item.Directory) Directory.CreateDirectory(item.Target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                await using var input = item.Entry.Open();
                // CreateNew refuses to overwrite, so no entry can replace a file already written
                // by this extraction.
                await using var output = new FileStream(item.Target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                long written = 0;
                progress?.Report(new("Entpacken", item.Relative, 0, item.Entry.Length, completedFiles, totalFiles, completedBytes, total));
                while ((await input.ReadAsync(copyBuffer.AsMemory(), cancellationToken)) is var count and > 0)
                {
                    // Reading more than the declared length aborts at once, so an entry cannot
                    // unpack beyond what the first pass accepted.
                    written += count; if (written > item.Entry.Length || written > maximumUnpackedBytes) throw new RuntimeException("ArchiveLimitExceeded", "Archiveintrag ist größer als angekündigt.");
                    await output.WriteAsync(copyBuffer.AsMemory(0, count), cancellationToken);
                    completedBytes += count;
                    progress?.Report(new("Entpacken", item.Relative, written, item.Entry.Length, completedFiles, totalFiles, completedBytes, total));
                }
                if (written != item.Entry.Length) throw new RuntimeException("ArchiveInvalid", "Unvollständiger Archiveintrag.");
                // If any execute bit is set (mask 0x49, octal 111), the file becomes read, write
                // and execute for the owner only.
                if (!OperatingSystem.IsWindows() && (item.Entry.ExternalAttributes >> 16 & 0x49) != 0) File.SetUnixFileMode(item.Target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                completedFiles++;
                progress?.Report(new("Entpacken", item.Relative, written, item.Entry.Length, completedFiles, totalFiles, completedBytes, total));
            }
        }
        }
        finally { ArrayPool<byte>.Shared.Return(copyBuffer); }
    }
    /// <summary>
    /// A missing root counts as zero bytes; files are still link-checked while being summed.
    /// </summary>
    public static long Size(string root) => !Directory.Exists(root) ? 0 : EnumerateFiles(root).Sum(p => new FileInfo(p).Length);
    /// <summary>
    /// Counting forces the whole lazy enumeration, so every entry is link-checked and a link throws
    /// before anything is deleted.
    /// </summary>
    public static void DeleteTree(string root) { RejectLinks(root); _ = EnumerateFiles(root).Count(); Directory.Delete(root, true); }
    /// <summary>
    /// The free space checked belongs to the drive holding the target's root; for example, 5 GB
    /// needed with 4 GB free throws.
    /// </summary>
    public static void RequireSpace(string target, long requiredBytes) { var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))!); if (drive.AvailableFreeSpace < requiredBytes) throw new RuntimeException("InsufficientSpace", "Auf dem Ziellaufwerk ist nicht genügend freier Speicher."); }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write "throw SourceChanged()" and
    /// the stack trace points at the detecting line.
    /// </summary>
    internal static RuntimeException SourceChanged()
        => new("SourceChangedDuringCopy", "Die Quelle oder das vorbereitete Ziel hat sich während des Kopierens geändert.");
}
