/*
 * Verifies a private mod tree, stages it from a release archive, and moves it once into a profile
 * transaction. OwnedModInventory walks a root directory and rejects links, protected names and
 * paths that escape the root. It checks the top-level folders against an expected set and hashes
 * each mod folder, keeping the entry snapshot so ValidateUnchanged can detect later changes.
 * OwnedModpackStaging extracts into a uniquely named folder that holds an ownership marker, then
 * builds the expected hashes from the release and stores the verified inventory. Callers run
 * ExtractVerifiedAsync, then TransferModsTo, then Dispose, which deletes the staging tree only
 * when the marker matches.
 */
namespace Telsatec.RimWorld.Runtime;

using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using Telsatec.RimWorld.Shared;

/// <summary>
/// Holds a verified snapshot of a mod root: every entry found, with the per-mod hashes that
/// matched.
/// </summary>
internal sealed class OwnedModInventory
{
    private readonly string root;
    private readonly IReadOnlyList<Entry> entries;
    internal IReadOnlyDictionary<string, string> Hashes { get; }
    /// <summary>
    /// Counts the bytes and files actually hashed during verification.
    /// </summary>
    internal long BytesRead { get; }
    internal long FilesRead { get; }

    private OwnedModInventory(string root, IReadOnlyList<Entry> entries, Dictionary<string, string> hashes, long bytesRead, long filesRead)
    {
        this.root = root;
        this.entries = entries;
        Hashes = hashes;
        BytesRead = bytesRead;
        FilesRead = filesRead;
    }

    /// <summary>
    /// Takes a snapshot of the root, checks its shape against the expected folders, then hashes
    /// every file and compares the per-mod results. The first mismatch, change or cancellation
    /// throws.
    /// </summary>
    internal static async Task<OwnedModInventory> VerifyAsync(string root, IReadOnlyDictionary<string, string> expectedHashes, CancellationToken token, IProgress<OperationProgress>? progress)
    {
        root = SafeFiles.Canonical(root);
        progress?.Report(new OperationProgress("Modinventar suchen", root));
        var entries = Inventory(root, token, progress);
        // Folder names are matched case-insensitively on Windows and exactly elsewhere.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var expectedRoots = new Dictionary<string, string>(comparer);
        foreach (var expected in expectedHashes)
        {
            SafeFiles.ValidateRelative(expected.Key);
            // Each expected key must be one path segment and unique under the comparer, so on
            // Windows "Core" and "core" count as duplicates.
            if (expected.Key.Contains('/') || expected.Key.Contains('\\') || !expectedRoots.TryAdd(expected.Key, expected.Value))
                throw new RuntimeException("ModpackInventoryInvalid", "Modinventar enthält verschachtelte oder doppelte Modordner.");
        }
        var topLevel = entries.Where(e => !e.Relative.Contains('/')).ToArray();
        // The top level must contain only directories, and their names must equal the expected
        // keys exactly; an extra or a missing folder fails.
        if (topLevel.Any(e => !e.Directory) || !topLevel.Select(e => e.Relative).ToHashSet(comparer).SetEquals(expectedRoots.Keys))
            throw new RuntimeException("ModpackInventoryInvalid", "Modordner und freigegebenes Inventar stimmen nicht überein.");
        var files = entries.Where(e => !e.Directory).ToArray();
        // The total comes from the snapshot lengths and is used only for progress reports.
        long totalBytes = files.Sum(e => e.Length), bytesRead = 0, filesRead = 0;
        var hashes = new Dictionary<string, string>(comparer);
        // One 128 KiB buffer is rented for all files, also serves as the FileStream buffer size,
        // and is returned in the finally block.
        var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            foreach (var mod in expectedRoots)
            {
                using var inventoryHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The trailing "/" keeps "Foo" from matching "FooBar/...". Ordinal sorting makes
                // the hash independent of enumeration order. A mod folder with no files hashes
                // empty input.
                foreach (var file in files.Where(e => e.Relative.StartsWith(mod.Key + "/", SafeFiles.PathComparison)).OrderBy(e => e.Relative, StringComparer.Ordinal))
                {
                    token.ThrowIfCancellationRequested();
                    var path = Path.Combine(root, file.Relative.Replace('/', Path.DirectorySeparatorChar));
                    // The link check is repeated just before opening, because the snapshot may be
                    // stale by then.
                    RejectEntryLink(path);
                    await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long fileBytes = 0;
                    progress?.Report(new OperationProgress("Modinventar prüfen", path, 0, file.Length, filesRead, files.Length, bytesRead, totalBytes));
                    int read;
                    while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        fileBytes += read;
                        bytesRead += read;
                        progress?.Report(new OperationProgress("Modinventar prüfen", path, fileBytes, file.Length, filesRead, files.Length, bytesRead, totalBytes));
                    }
                    // The bytes read and the write time must still equal the snapshot; growth,
                    // truncation or a rewrite during hashing throws.
                    if (fileBytes != file.Length || File.GetLastWriteTimeUtc(path) != file.Modified)
                        throw new RuntimeException("SourceChangedDuringCopy", "Der private Modbestand hat sich während der Prüfung geändert.");
                    var within = file.Relative[(mod.Key.Length + 1)..];
                    // For mod "Core" and file "Core/About/About.xml", the line fed to the
                    // inventory hash is "About/About.xml", a NUL, the file's 64 lowercase hex
                    // digits, then a newline.
                    inventoryHash.AppendData(Encoding.UTF8.GetBytes(within + "\0" + Convert.ToHexStringLower(hash.GetHashAndReset()) + "\n"));
                    filesRead++;
                    progress?.Report(new OperationProgress("Modinventar prüfen", path, fileBytes, file.Length, filesRead, files.Length, bytesRead, totalBytes));
                }
                var actual = Convert.ToHexStringLower(inventoryHash.GetHashAndReset());
                // The expected hash may be given in either case, but the lowercase computed value
                // is stored.
                if (!string.Equals(actual, mod.Value, StringComparison.OrdinalIgnoreCase))
                    throw new RuntimeException("HashMismatch", "Modinhalt stimmt nicht mit dem freigegebenen Inventar überein: " + mod.Key);
                hashes.Add(mod.Key, actual);
            }
            progress?.Report(new OperationProgress("Modinventar prüfen", root, null, null, filesRead, files.Length, bytesRead, totalBytes));
            return new OwnedModInventory(root, entries, hashes, bytesRead, filesRead);
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// Walks the root again and compares all entries after an ordinal sort. Record equality covers
    /// path, kind, length and write time, so any added, removed, resized or touched entry throws.
    /// </summary>
    internal void ValidateUnchanged(CancellationToken token = default)
    {
        var current = Inventory(root, token, null);
        if (!entries.OrderBy(e => e.Relative, StringComparer.Ordinal).SequenceEqual(current.OrderBy(e => e.Relative, StringComparer.Ordinal)))
            throw new RuntimeException("SourceChangedDuringCopy", "Der geprüfte private Modbestand hat sich vor der Übernahme geändert.");
    }

    /// <summary>
    /// Walks depth-first and adds each directory before its contents. Directories are stored with
    /// length 0 and a default time.
    /// </summary>
    private static List<Entry> Inventory(string root, CancellationToken token, IProgress<OperationProgress>? progress)
    {
        SafeFiles.RejectLinks(root);
        if (!Directory.Exists(root)) throw new RuntimeException("SourceNotAvailable", "Der private Modbestand fehlt.");
        var result = new List<Entry>();
        void Visit(DirectoryInfo directory)
        {
            token.ThrowIfCancellationRequested();
            RejectEntryLink(directory.FullName);
            foreach (var item in directory.EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                // Refresh reloads the attributes so the reparse-point check sees the current
                // state.
                item.Refresh();
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new RuntimeException("PathLinkRejected", "Dateisystemlinks sind für verwaltete Daten nicht erlaubt.");
                var rel = Path.GetRelativePath(root, item.FullName).Replace('\\', '/');
                SafeFiles.ValidateRelative(rel);
                // Each relative path is validated and must resolve inside the root.
                if (!SafeFiles.IsWithin(root, item.FullName)) throw new RuntimeException("ArchivePathRejected", "Modpfad liegt außerhalb des privaten Bestands.");
                // These names are rejected at any depth, ignoring case.
                if (item.Name.Equals("Saves", StringComparison.OrdinalIgnoreCase)
                    || item.Name.Equals("AGENTS.md", StringComparison.OrdinalIgnoreCase)
                    || item.Name.Equals("CLAUDE.md", StringComparison.OrdinalIgnoreCase)
                    || item.Name.Equals(".codex", StringComparison.OrdinalIgnoreCase))
                    throw new RuntimeException("UserDataProtected", "Modbestand enthält geschützte Benutzer- oder Agentendateien.");
                progress?.Report(new OperationProgress("Modinventar suchen", item.FullName));
                if (item is DirectoryInfo child) { result.Add(new(rel, true, 0, default)); Visit(child); }
                else { var f = (FileInfo)item; result.Add(new(rel, false, f.Length, f.LastWriteTimeUtc)); }
            }
        }
        Visit(new DirectoryInfo(root));
        return result;
    }

    private static void RejectEntryLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new RuntimeException("PathLinkRejected", "Dateisystemlinks sind für verwaltete Daten nicht erlaubt.");
    }

    /// <summary>
    /// Relative paths always use '/' separators, whatever the platform.
    /// </summary>
    private sealed record Entry(string Relative, bool Directory, long Length, DateTime Modified);
}

/// <summary>
/// Owns a temporary extraction folder under a profile root and holds the verified mod inventory
/// until the mods are moved out.
/// </summary>
internal sealed class OwnedModpackStaging : IDisposable
{
    /// <summary>
    /// Written to the marker file and compared again before deletion.
    /// </summary>
    private readonly string ownershipId = Guid.NewGuid().ToString("N");
    private readonly string profileRoot;
    private readonly string root;
    private bool transferred, disposed;
    private OwnedModInventory? inventory;
    private string PayloadRoot => Path.Combine(root, "payload");
    public string ModsRoot => Path.Combine(PayloadRoot, "Mods");
    public string ConfigRoot => Path.Combine(PayloadRoot, "ConfigTemplate");
    private OwnedModpackStaging(string profileRoot)
    {
        this.profileRoot = SafeFiles.Canonical(profileRoot);
        // The random suffix gives each staging a fresh folder directly under the profile root.
        root = Path.Combine(this.profileRoot, ".pack-download-" + Guid.NewGuid().ToString("N"));
        SafeFiles.RejectLinks(root);
        if (Directory.Exists(root) || File.Exists(root))
            throw new RuntimeException("StagingNotEmpty", "Temporäres Ziel ist bereits vorhanden.");
        Directory.CreateDirectory(root);
        // CreateNew fails if a marker already exists, so the marker is always the one this
        // instance wrote.
        using var marker = new StreamWriter(new FileStream(Path.Combine(root, ".owned-stage"), FileMode.CreateNew, FileAccess.Write, FileShare.None));
        marker.Write(ownershipId);
    }

    /// <summary>
    /// Checks the archive, extracts it, restricts its root entries, builds the expected hashes from
    /// the release and verifies the mods. On any failure the staging folder is removed before the
    /// exception is rethrown.
    /// </summary>
    public static async Task<OwnedModpackStaging> ExtractVerifiedAsync(string profileRoot, string archive, ModpackRelease pack, CancellationToken token, IProgress<OperationProgress>? progress, OperationPlanProgress? work = null)
    {
        RuntimePathPreflight.CheckModpackArchive(archive, profileRoot, token).EnsureCompatible(progress);
        var owned = new OwnedModpackStaging(profileRoot);
        try
        {
            // 100L * 1024 * 1024 * 1024 is 100 GiB.
            await SafeFiles.ExtractZipAsync(archive, owned.PayloadRoot, 100L * 1024 * 1024 * 1024, null, token, work?.For("extract") ?? progress);
            work?.Complete("extract");
            foreach (var item in Directory.EnumerateFileSystemEntries(owned.PayloadRoot))
            {
                var name = Path.GetFileName(item);
                // Only these five root names are accepted, compared case-sensitively.
                if (name != "Mods" && name != "ConfigTemplate" && name != "modpack-release.json" && name != "inventory.json" && name != "config-policy.json")
                    throw new RuntimeException("ModpackArchiveRejected", "Modpack enthält nicht freigegebene Wurzeldateien.");
            }
            // Both folders are created if the archive lacked them, so later steps always find
            // them.
            var mods = owned.ModsRoot; Directory.CreateDirectory(mods); Directory.CreateDirectory(owned.ConfigRoot);
            var expectedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in pack.Mods)
            {
                var folder = entry.Folder.Replace('\\', '/');
                // After backslashes are normalised, "Mods\Core" becomes "Mods/Core" with key
                // "Core". Keys differ only in case here on every platform, so two such entries
                // count as duplicates.
                if (!folder.StartsWith("Mods/", StringComparison.Ordinal) || !expectedHashes.TryAdd(folder[5..], entry.ContentHash))
                    throw new RuntimeException("ModpackInventoryInvalid", "Modordner fehlt, ist doppelt oder liegt nicht unter Mods/.");
            }
            owned.inventory = await SafeFiles.VerifyOwnedModInventoriesAsync(mods, expectedHashes, token, work?.For("verify") ?? progress);
            work?.Complete("verify");
            return owned;
        }
        catch (Exception exception) { owned.CleanupAfterFailure(exception); throw; }
    }

    /// <summary>
    /// Permitted once, and only into the Game.next/Mods folder of this profile's transaction. The
    /// snapshot is checked again right before the move.
    /// </summary>
    public void TransferModsTo(string target, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (transferred || !string.Equals(SafeFiles.Canonical(target), Path.Combine(profileRoot, ".transaction", "Game.next", "Mods"), SafeFiles.PathComparison))
            throw new RuntimeException("OwnershipInvalid", "Geprüfte Mods dürfen nur einmal in ihre eigene Profiltransaktion übernommen werden.");
        var source = ModsRoot;
        SafeFiles.RejectLinks(source);
        SafeFiles.RejectLinks(Path.GetDirectoryName(target));
        (inventory ?? throw new RuntimeException("OwnershipInvalid", "Modinventar wurde nicht geprüft.")).ValidateUnchanged(token);
        token.ThrowIfCancellationRequested();
        Directory.Move(source, target);
        // The flag is set only after the move succeeds, so a failed move can be retried.
        transferred = true;
    }

    /// <summary>
    /// Deletes the staging tree only when it lies directly under the profile root and the marker
    /// holds this instance's id. A missing tree just marks the instance disposed; a failed check
    /// throws and leaves it undisposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        var marker = Path.Combine(root, ".owned-stage");
        if (Directory.Exists(root))
        {
            SafeFiles.RejectLinks(marker);
            if (!string.Equals(SafeFiles.Canonical(Path.GetDirectoryName(root)), profileRoot, SafeFiles.PathComparison) ||
                !File.Exists(marker) || File.ReadAllText(marker) != ownershipId)
                throw new RuntimeException("OwnershipInvalid", "Temporärer Modbestand hat keinen passenden Eigentumsnachweis.");
            SafeFiles.DeleteTree(root);
        }
        disposed = true;
    }

    /// <summary>
    /// Returns normally when cleanup succeeds, and the caller rethrows the original error.
    /// </summary>
    public void CleanupAfterFailure(Exception failure)
    {
        try { Dispose(); }
        catch (Exception cleanup)
        {
            // The message joins both errors with the original HRESULT in eight hex digits, and
            // both exceptions are kept in the inner AggregateException.
            throw new RuntimeException("StagingCleanupFailed", $"{failure.Message} (HRESULT 0x{failure.HResult:X8}). Bereinigung von {root} ebenfalls fehlgeschlagen: {cleanup.Message}", new AggregateException(failure, cleanup));
        }
    }
}
