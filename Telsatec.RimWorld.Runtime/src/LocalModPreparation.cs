/*
 * Copies local mod folders into a target tree and proves that the sources did not change while
 * they were copied. The constructor requires each target to be a unique direct child of Mods and
 * rejects source roots that overlap the profile or each other. It then snapshots each source's
 * inventory, sorted by relative path. CopyAsync recreates that snapshot under a destination root,
 * hashes each file while copying it, checks the written copy against that hash, and records the
 * digests. VerifySourcesAsync needs those digests, so it must run after CopyAsync; it rehashes the
 * sources and takes a new inventory before and after. Any mismatch throws the same
 * SourceChangedDuringCopy error.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

internal sealed class LocalModPreparation
{
    /// <summary>
    /// One snapshot per mod, in input order; Hashes starts empty and only CopyAsync fills it.
    /// </summary>
    private readonly Source[] sources;
    /// <summary>
    /// Filter applied to each relative path during inventory; an excluded directory is skipped
    /// together with everything beneath it.
    /// </summary>
    private readonly Func<string, bool> include;

    /// <summary>
    /// Sum of file lengths from the construction-time snapshots; directory entries add zero.
    /// </summary>
    internal long Bytes => sources.Sum(source => source.Entries.Sum(entry => entry.Length));

    internal LocalModPreparation(IReadOnlyList<LocalModSource> mods, string profileRoot,
        Func<string, bool> include, CancellationToken token)
    {
        this.include = include;
        // Case-insensitive, so two targets that differ only in letter case count as duplicates.
        HashSet<string> targets = new(StringComparer.OrdinalIgnoreCase);
        List<string> roots = [];
        List<Source> values = [];
        foreach (LocalModSource mod in mods)
        {
            SafeFiles.ValidateRelative(mod.TargetRelativePath);
            // Example: Mods/Core splits into two parts and passes, while Mods/A/B or Other/A is
            // rejected.
            string[] target = mod.TargetRelativePath.Split('/');
            if (target.Length != 2 || target[0] != "Mods" ||
                !targets.Add(mod.TargetRelativePath))
            {
                throw new RuntimeException("LocalModSourceInvalid",
                    "Modziele müssen eindeutige direkte Unterordner von Mods sein.");
            }

            string root = SafeFiles.Canonical(mod.SourceRoot);
            // Overlap with the profile or with an earlier source is rejected, so no file belongs
            // to two sources or to the profile.
            if (SafeFiles.Overlaps(root, profileRoot) ||
                roots.Any(other => SafeFiles.Overlaps(root, other)))
            {
                throw new RuntimeException("PathOverlap",
                    "Projektmods müssen unabhängig vom Zielprofil und voneinander sein.");
            }

            roots.Add(root);
            // The inventory is taken here, and every later check compares against this snapshot.
            values.Add(new(new(root, mod.TargetRelativePath), Inventory(
                root, token), new(StringComparer.Ordinal)));
        }

        sources = values.ToArray();
    }

    internal async Task CopyAsync(string gameNext, CancellationToken token,
        IProgress<OperationProgress>? progress)
    {
        // One pooled 128 KiB buffer serves every file and is returned in finally, even when
        // copying throws.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            foreach (Source source in sources)
            {
                string destination = SafeFiles.Resolve(gameNext,
                    source.Mod.TargetRelativePath);
                // The destination must not exist yet; an existing folder or file of that name
                // aborts the copy instead of merging into it.
                if (Directory.Exists(destination) || File.Exists(destination))
                {
                    throw new RuntimeException("StagingNotEmpty",
                        "Modziel ist bereits vorhanden: " + destination);
                }

                Directory.CreateDirectory(destination);
                // All directories are created first, so every file's parent exists before the file
                // is written.
                foreach (Entry entry in source.Entries.Where(entry => entry.Directory))
                    Directory.CreateDirectory(SafeFiles.Resolve(destination, entry.Relative));
                foreach (Entry entry in source.Entries.Where(entry => !entry.Directory))
                {
                    token.ThrowIfCancellationRequested();
                    string path = SafeFiles.Resolve(source.Mod.SourceRoot,
                        entry.Relative);
                    string target = SafeFiles.Resolve(destination, entry.Relative);
                    string digest;
                    using (OperationIoPhase io = new(
                        "Projektmods kopieren", progress, path))
                    using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        await using FileStream input = new(path, FileMode.Open,
                            FileAccess.Read, FileShare.Read, buffer.Length,
                            FileOptions.SequentialScan | FileOptions.Asynchronous);
                        // CreateNew makes the copy fail if a file already exists at the target.
                        await using FileStream output = new(target, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None, buffer.Length,
                            FileOptions.SequentialScan | FileOptions.Asynchronous);
                        long copied = 0;
                        for (int count; (count = await input.ReadAsync(buffer.AsMemory(),
                            token).ConfigureAwait(false)) != 0;)
                        {
                            // Progress counts read bytes before the write and written bytes after
                            // it, so the two totals advance separately.
                            io.Add(count, 0);
                            await output.WriteAsync(buffer.AsMemory(0, count), token)
                                .ConfigureAwait(false);
                            io.Add(0, count);
                            hash.AppendData(buffer, 0, count);
                            copied += count;
                        }
                        await output.FlushAsync(token).ConfigureAwait(false);
                        // A length different from the snapshot, or a different write time, means
                        // the source changed after the inventory.
                        if (copied != entry.Length || File.GetLastWriteTimeUtc(path) !=
                            entry.Modified)
                        {
                            throw Changed();
                        }
                        digest = Convert.ToHexStringLower(hash.GetHashAndReset());
                        io.FileCompleted();
                    }
                    // Rereading the written file checks that its digest equals the one computed
                    // from the bytes that were read.
                    if (await MeasuredHashAsync(target, "Projektmods Ziel prüfen", token,
                        progress) != digest)
                        throw Changed();
                    // Stored per relative path for VerifySourcesAsync.
                    source.Hashes.Add(entry.Relative, digest);
                    // On non-Windows systems the copy receives the source's Unix permission bits.
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target,
                        File.GetUnixFileMode(path));
                }
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    internal async Task VerifySourcesAsync(CancellationToken token,
        IProgress<OperationProgress>? progress)
    {
        foreach (Source source in sources)
        {
            // A new inventory is compared with the snapshot before hashing; records compare by
            // value, so an added, removed, resized or retimed entry fails.
            if (!source.Entries.AsSpan().SequenceEqual(
                Inventory(source.Mod.SourceRoot, token)))
                throw Changed();
            foreach (Entry entry in source.Entries.Where(entry => !entry.Directory))
            {
                // A file with no recorded digest was never copied, and that counts as a change
                // too.
                if (!source.Hashes.TryGetValue(entry.Relative, out string? digest) ||
                    await MeasuredHashAsync(SafeFiles.Resolve(source.Mod.SourceRoot,
                        entry.Relative), "Projektmods Quelle prüfen", token, progress) !=
                    digest)
                    throw Changed();
            }
            // A second inventory after hashing catches changes made while the hashes were being
            // computed.
            if (!source.Entries.AsSpan().SequenceEqual(
                Inventory(source.Mod.SourceRoot, token))) throw Changed();
        }
    }

    /// <summary>
    /// Hashes a file through SafeFiles.HashAsync, forwarding its progress with the phase replaced
    /// and adding read deltas to the IO phase.
    /// </summary>
    internal static async Task<string> MeasuredHashAsync(string path, string phase,
        CancellationToken token, IProgress<OperationProgress>? progress)
    {
        using OperationIoPhase io = new(phase, progress, path);
        long previous = 0;
        string digest = await SafeFiles.HashAsync(path, token, new CallbackProgress(value =>
        {
            long completed = value.BytesCompleted.GetValueOrDefault();
            // The callback reports cumulative bytes, so only the delta is added, clamped at zero;
            // reports of 4096 then 10000 add 4096 and then 5904.
            io.Add(Math.Max(0, completed - previous), 0);
            previous = completed;
            progress?.Report(value with { Phase = phase });
        }));
        io.FileCompleted();
        return digest;
    }

    private Entry[] Inventory(string root, CancellationToken token)
    {
        // Links are rejected at the root here and at each visited entry below.
        SafeFiles.RejectLinks(root);
        if (!Directory.Exists(root))
        {
            throw new RuntimeException("SourceNotAvailable",
                "Projektmodquelle fehlt: " + root);
        }

        List<Entry> entries = [];
        Visit(root);
        // The ordinal sort gives a fixed order, so two inventories of an unchanged tree compare
        // equal element by element.
        return entries.OrderBy(entry => entry.Relative, StringComparer.Ordinal).ToArray();

        void Visit(string directory)
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(directory))
            {
                token.ThrowIfCancellationRequested();
                // Separators are normalized to / so the filter and the validation see the same
                // form on every platform.
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                if (!include(relative)) continue;
                SafeFiles.ValidateRelative(relative);
                SafeFiles.RejectLinks(path);
                if (Directory.Exists(path))
                {
                    // Directories carry zero length and a default time, so only their presence is
                    // compared.
                    entries.Add(new(relative, true, 0, default));
                    Visit(path);
                }
                else
                {
                    FileInfo info = new(path);
                    entries.Add(new(relative, false, info.Length, info.LastWriteTimeUtc));
                }
            }
        }
    }

    /// <summary>
    /// Every mismatch, whether found during copying or during verification, produces this same
    /// error.
    /// </summary>
    private static RuntimeException Changed() => new("SourceChangedDuringCopy",
        "Projektmodquelle wurde während der Bereitstellung verändert.");

    private sealed record Entry(string Relative, bool Directory, long Length, DateTime Modified);

    private sealed record Source(LocalModSource Mod, Entry[] Entries,
        Dictionary<string, string> Hashes);

    /// <summary>
    /// Adapts a lambda to IProgress and calls it directly on the reporting thread, without
    /// capturing a synchronization context.
    /// </summary>
    private sealed class CallbackProgress(Action<OperationProgress> callback)
        : IProgress<OperationProgress>
    {
        public void Report(OperationProgress value) => callback(value);
    }
}
