/*
 * Keeps a package cache in a folder it owns, storing each package as <hash>.pkg under its SHA-256
 * hash, and decides which packages may be deleted. Every reader first opens the coordination file
 * with FileShare.Read, while cleanup opens it exclusively, so cleanup runs only when no lease, use
 * record or batch in any process holds it. Leases add a per-path in-process semaphore and a
 * per-hash lock file in .retention. Consumers write JSON receipts there listing the hashes they
 * need, and CleanupCore reads these with legacy.json to split protected packages from removable
 * ones before writing summary.json.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
public sealed partial class DownloadCache
{
    /// <summary>
    /// Success receipts whose write failed, keyed by receipt path. The field is static, so every
    /// instance in the process shares it, and the next CleanupCore pass rewrites these receipts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheConsumerRecord> PendingSuccess = new(StringComparer.OrdinalIgnoreCase);
    private readonly HttpClient client;
    /// <summary>
    /// One semaphore per package path, compared case-insensitively. It serializes leases within the
    /// process, while the lock file taken in AcquireAsync covers other processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    public string Root { get; }
    public CacheCleanupResult LastCleanup { get; private set; } = new(0, 0, 0, false, null);
    public event Action<DownloadProgress>? ProgressChanged;
    public DownloadCache(HttpClient client, string root)
    {
        this.client = client;
        Root = SafeFiles.Canonical(root);
        SafeFiles.RejectLinks(Root);
        Directory.CreateDirectory(Root);
        string marker = Path.Combine(Root, ".telsatec-cache");
        // A folder without the marker is adopted only when it is empty, so the cache never claims
        // a folder that already holds other entries.
        if (!File.Exists(marker))
        {
            if (Directory.EnumerateFileSystemEntries(Root).Any())
                throw new RuntimeException("OwnershipMissing", "Der Downloadcache benötigt einen eigenen leeren Ordner.");
            File.WriteAllText(marker, "telsatec-rimworld-cache-v1");
        }
        RequireOwnership();
    }
    /// <summary>
    /// Holds are taken in a fixed order: the shared coordination use, then the in-process gate,
    /// then the exclusive per-hash lock file. EnsureAsync runs only while all three are held, and
    /// the returned lease takes ownership of them.
    /// </summary>
    public async Task<CacheLease> AcquireAsync(Uri baseUri, ArtifactRef artifact, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        ValidateArtifact(artifact);
        string path = Path.Combine(Root, artifact.Sha256.ToLowerInvariant() + ".pkg");
        FileStream use = await AcquireSharedUseAsync(cancellationToken);
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        IDisposable? fileLock = null;
        bool entered = false;
        // On any failure, including cancellation while waiting, the holds already taken are
        // released. The entered flag keeps the gate from being released when WaitAsync never
        // succeeded.
        try
        {
            await gate.WaitAsync(cancellationToken);
            entered = true;
            fileLock = await AcquireFileAsync(LockPath(artifact.Sha256), FileShare.None, cancellationToken);
            await EnsureAsync(baseUri, artifact, path, cancellationToken, progress);
            return new CacheLease(path, gate, fileLock, use);
        }
        catch { fileLock?.Dispose(); if (entered) gate.Release(); use.Dispose(); throw; }
    }
    /// <summary>
    /// Returns only the path, because the using declaration disposes the lease before the caller
    /// receives it.
    /// </summary>
    public async Task<string> GetAsync(Uri baseUri, ArtifactRef artifact, CancellationToken cancellationToken = default)
    { using CacheLease lease = await AcquireAsync(baseUri, artifact, cancellationToken); return lease.Path; }
    public bool Contains(ArtifactRef artifact)
    {
        using FileStream? use = TrySharedUse();
        // Answers false instead of waiting while a cleanup holds the coordination file
        // exclusively.
        if (use is null) return false;
        ValidateArtifact(artifact);
        string path = Path.Combine(Root, artifact.Sha256.ToLowerInvariant() + ".pkg");
        if (!File.Exists(path)) return false;
        // A file that fails hash or size verification counts as absent rather than raising an
        // error.
        try { SafeFiles.Verify(path, artifact.Sha256, artifact.SizeBytes); return true; } catch (RuntimeException) { return false; }
    }
    public static void ValidateArtifact(ArtifactRef artifact)
    {
        SafeFiles.ValidateRelative(artifact.Path);
        // A hash must be exactly 64 hex digits in either case, and the size must not be negative.
        if (artifact.SizeBytes < 0 || string.IsNullOrEmpty(artifact.Sha256) || artifact.Sha256.Length != 64 || artifact.Sha256.Any(c => !char.IsAsciiHexDigit(c)))
            throw new RuntimeException("ArtifactInvalid", "Ungültige Paketreferenz.");
    }
    private sealed class CacheBatch(DownloadCache cache, IDisposable shared) : IDisposable
    {
        /// <summary>
        /// The shared hold is released before Maintain runs, because cleanup needs the coordination
        /// file exclusively and would otherwise find this batch still holding it.
        /// Interlocked.Exchange releases the hold only once, but Maintain runs on every Dispose
        /// call.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref shared, null)?.Dispose(); cache.Maintain(); }
    }
    public async Task<CacheUse> BeginUseAsync(string consumer, IEnumerable<ArtifactRef> artifacts, CancellationToken token = default)
    {
        // Hashes are validated, lowercased and deduplicated, so two references to one package in
        // different case become a single entry.
        string[] hashes = artifacts.Select(a => { ValidateArtifact(a); return a.Sha256.ToLowerInvariant(); }).Distinct().ToArray();
        FileStream shared = await AcquireSharedUseAsync(token).ConfigureAwait(false);
        IDisposable? identity = null;
        try
        {
            Directory.CreateDirectory(RetentionRoot);
            // The consumer name is reduced to its SHA-256 hex, which gives a fixed 64-character
            // file name for any consumer string. The lock file then serializes the same consumer
            // across processes.
            string id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(consumer)));
            identity = await AcquireFileAsync(SafeFiles.Resolve(RetentionRoot, "consumer-" + id + ".lock"), FileShare.None, token).ConfigureAwait(false);
            string receipt = SafeFiles.Resolve(RetentionRoot, "consumer-" + id + ".json");
            var record = new CacheConsumerRecord { Consumer = consumer, AttemptId = Guid.NewGuid().ToString("N"), Hashes = hashes };
            // Each call gets a fresh AttemptId and drops any queued success for this receipt, so a
            // success from an earlier attempt is never replayed over the new record.
            PendingSuccess.TryRemove(receipt, out _);
            AtomicJson.Write(receipt, record);
            // The returned use owns the shared hold and the identity lock, and on failure both are
            // released here.
            return new CacheUse(this, receipt, record, shared, identity);
        }
        catch { identity?.Dispose(); shared.Dispose(); throw; }
    }
    public void ConfirmLauncherUpdate(long build, string sha256)
    {
        // The key includes the build and the lowercase hash, so each launcher build and hash gets
        // its own receipt. The use is begun and completed at once, blocking the caller.
        string consumer = "launcher/" + build + "/" + sha256.ToLowerInvariant();
        using var use = BeginUseAsync(consumer, new[] { new ArtifactRef { Path = "launcher.exe", Sha256 = sha256, SizeBytes = 0 } }).GetAwaiter().GetResult();
        use.Complete();
    }
    public async Task InitializeLegacyCleanupAsync(CancellationToken token = default)
    {
        FileStream shared = await AcquireSharedUseAsync(token).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(RetentionRoot);
            using IDisposable identity = await AcquireFileAsync(SafeFiles.Resolve(RetentionRoot, "legacy.lock"), FileShare.None, token).ConfigureAwait(false);
            string legacy = SafeFiles.Resolve(RetentionRoot, "legacy.json");
            // legacy.json is written only once and lists every package present at that moment.
            // Later calls leave it unchanged, and CleanupCore shrinks it over time.
            if (!File.Exists(legacy))
            {
                AtomicJson.Write(legacy, new CacheLegacyRecord { Pending = CacheFiles().Select(Path.GetFileNameWithoutExtension).ToArray()! });
            }
        }
        finally { shared.Dispose(); }
    }
    /// <summary>
    /// Only .pkg names of exactly 64 hex digits count, and reparse points are skipped, so partial
    /// files, lock files and links are never treated as packages.
    /// </summary>
    private IEnumerable<string> CacheFiles() => Directory.EnumerateFiles(Root, "*.pkg").Where(p => IsCacheHash(Path.GetFileNameWithoutExtension(p)) && !File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint));
    public CacheCleanupResult Maintain()
    {
        // IO, access and JSON errors keep the previous counts and record only the message. Other
        // exceptions, such as the InvalidDataException from a malformed receipt, propagate to the
        // caller.
        try
        {
            CacheCleanupResult result = CleanupCore(false, 0);
            LastCleanup = result;
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            CacheCleanupResult degraded = LastCleanup with { Error = ex.Message };
            LastCleanup = degraded;
            return degraded;
        }
    }
    private CacheCleanupResult CleanupCore(bool allUnused, long maximumBytes)
    {
        if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        RequireOwnership();
        FileStream coordination;
        // Opening the file with FileShare.None fails while any shared use is open. In that case
        // this pass returns the previous result with a waiting message instead of blocking.
        try { coordination = new(CoordinationPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return LastCleanup with { RemovedBytes = 0, Error = "Bereinigung wartet auf aktive Cachevorgänge." }; }
        using (coordination)
        {
            Directory.CreateDirectory(RetentionRoot);
            foreach (var pending in PendingSuccess.Where(p => SafeFiles.IsWithin(RetentionRoot, p.Key)))
            {
                // A queued success is written only if the receipt still carries the same
                // AttemptId. If BeginUseAsync has since started a new attempt, the queued record
                // is dropped.
                if (File.Exists(pending.Key) && AtomicJson.Read<CacheConsumerRecord>(pending.Key).AttemptId == pending.Value.AttemptId) AtomicJson.Write(pending.Key, pending.Value);
                PendingSuccess.TryRemove(pending.Key, out _);
            }
            var consumers = Directory.EnumerateFiles(RetentionRoot, "consumer-*.json").Select(p => (Path: p, Record: AtomicJson.Read<CacheConsumerRecord>(SafeFiles.Resolve(RetentionRoot, Path.GetFileName(p))))).ToArray();
            // One malformed receipt aborts the whole pass before any package is deleted.
            if (consumers.Any(r => !Guid.TryParseExact(r.Record.AttemptId, "N", out _) || r.Record.Hashes is null || r.Record.Hashes.Any(h => !IsCacheHash(h)) || r.Record.State is not ("pending" or "success")))
                throw new InvalidDataException("Ungültiger Cache-Verbrauchsnachweis.");
            // Hashes of unfinished receipts stay protected even when another receipt marks them
            // successful, so only hashes that appear in success receipts and not in this set are
            // removable.
            HashSet<string> retained = consumers.Where(r => r.Record.State != "success").SelectMany(r => r.Record.Hashes!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            HashSet<string> successful = consumers.Where(r => r.Record.State == "success").SelectMany(r => r.Record.Hashes!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string legacyPath = SafeFiles.Resolve(RetentionRoot, "legacy.json");
            CacheLegacyRecord? legacy = File.Exists(legacyPath) ? AtomicJson.Read<CacheLegacyRecord>(legacyPath) : null;
            if (legacy?.Pending is not null && legacy.Pending.Any(h => !IsCacheHash(h)))
                throw new InvalidDataException("Ungültige Altbestand-Bereinigung.");
            HashSet<string> legacyHashes = new(legacy?.Pending ?? [], StringComparer.OrdinalIgnoreCase);
            // Files are ordered by oldest last access first, so a size-limited pass removes the
            // least recently used packages.
            var files = CacheFiles().Select(p => new FileInfo(p)).OrderBy(f => f.LastAccessTimeUtc).ToArray();
            long before = files.Sum(f => f.Length), removed = 0;
            string? error = null;
            foreach (var file in files)
            {
                string hash = Path.GetFileNameWithoutExtension(file.Name);
                // In normal mode a package is removable when it is listed in legacy.json, or is
                // successful and not retained. With allUnused the receipts are ignored and
                // deletion continues while the total exceeds the limit. For example, files of 300,
                // 200 and 100 bytes with a limit of 250 give 600 > 250, so the 300-byte file is
                // deleted; then 300 > 250, so the 200-byte file goes; then 100 <= 250, so the rest
                // are kept.
                bool deletable = !(allUnused ? before <= maximumBytes : !legacyHashes.Contains(hash) && (!successful.Contains(hash) || retained.Contains(hash)));
                if (!deletable) continue;
                try
                {
                    SafeFiles.RejectLinks(file.FullName); long length = file.Length;
                    // A package someone holds open stays for a later pass: the exclusive open fails
                    // then (on Linux through .NET's file lock), as the delete does on Windows.
                    new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
                    // The total drops only when a delete succeeds, so a failed delete lets a later
                    // file be removed in its place.
                    File.Delete(file.FullName); removed += length; before -= length;
                    string tag = file.FullName + ".partial.etag"; SafeFiles.RejectLinks(tag);
                    // The etag sidecar is removed only when no partial download still uses it.
                    if (!File.Exists(file.FullName + ".partial") && File.Exists(tag)) File.Delete(tag);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = ex.Message; }
            }
            HashSet<string> existing = new(CacheFiles().Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
            // Packages that are already gone may leave an etag without a partial file, and those
            // sidecars are removed here as well.
            foreach (string hash in legacyHashes.Concat(successful).Distinct(StringComparer.OrdinalIgnoreCase).Where(h => !existing.Contains(h)))
            {
                string partial = SafeFiles.Resolve(Root, hash + ".pkg.partial");
                string tag = SafeFiles.Resolve(Root, hash + ".pkg.partial.etag");
                // If removal fails, the hash is treated as still present, so its legacy entry and
                // receipts are kept for a later pass.
                try
                {
                    if (!File.Exists(partial) && File.Exists(tag)) File.Delete(tag);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { existing.Add(hash); error = ex.Message; }
            }
            if (legacy is not null)
            {
                // legacy.json keeps only hashes whose package still exists, and it is marked
                // complete once none remain.
                legacy.Pending = legacyHashes.Where(existing.Contains).ToArray();
                legacy.Complete = legacy.Pending.Length == 0;
                AtomicJson.Write(legacyPath, legacy);
            }
            // A receipt is deleted once none of its hashes exist, and a receipt with an empty hash
            // list matches as well.
            foreach (var consumer in consumers.Where(r => r.Record.Hashes!.All(h => !existing.Contains(h))))
                File.Delete(consumer.Path);
            string summaryPath = SafeFiles.Resolve(RetentionRoot, "summary.json");
            // TotalRemovedBytes accumulates across passes, starting from the previous summary.
            long previous = File.Exists(summaryPath) ? AtomicJson.Read<CacheCleanupResult>(summaryPath).TotalRemovedBytes : 0;
            // The third value counts packages that are still present and removable under the
            // normal rules.
            CacheCleanupResult result = new(removed, previous + removed, existing.Count(h => legacyHashes.Contains(h) || (successful.Contains(h) && !retained.Contains(h))), legacy?.Complete ?? false, error);
            AtomicJson.Write(summaryPath, result);
            LastCleanup = result;
            return result;
        }
    }
    /// <summary>Removes cached packages until the limit is met.</summary>
    public long Cleanup(long maximumBytes = 0)
    {
        LastCleanup = CleanupCore(true, maximumBytes);
        return LastCleanup.RemovedBytes;
    }
    /// <summary>
    /// Writes the completed receipt. On an IO or access failure, the record is queued in
    /// PendingSuccess and the error shows in LastCleanup until a cleanup pass retries the write.
    /// </summary>
    internal void RecordSuccess(string receipt, CacheConsumerRecord record)
    {
        try
        {
            AtomicJson.Write(receipt, record);
            PendingSuccess.TryRemove(receipt, out _);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PendingSuccess[receipt] = record;
            LastCleanup = LastCleanup with { Error = "Cachefreigabe wird erneut gespeichert: " + ex.Message };
        }
    }
    private string RetentionRoot => SafeFiles.Resolve(Root, ".retention");
    private string CoordinationPath => SafeFiles.Resolve(Root, ".cache-use.lock");
    private void RequireOwnership()
    {
        SafeFiles.RejectLinks(Root);
        string marker = SafeFiles.Resolve(Root, ".telsatec-cache");
        // The size is checked before reading, so an oversized marker is rejected without loading
        // it, and the content must then match exactly.
        if (!File.Exists(marker) || new FileInfo(marker).Length > 128 || File.ReadAllText(marker) != "telsatec-rimworld-cache-v1")
            throw new RuntimeException("OwnershipMissing", "Downloadcache hat keinen passenden Besitznachweis.");
    }
    /// <summary>
    /// Ownership is checked on every call, so a replaced or foreign folder is rejected before any
    /// hold is taken.
    /// </summary>
    private async Task<FileStream> AcquireSharedUseAsync(CancellationToken token)
    {
        RequireOwnership();
        return await AcquireFileAsync(CoordinationPath, FileShare.Read, token).ConfigureAwait(false);
    }
    private static async Task<FileStream> AcquireFileAsync(string path, FileShare share, CancellationToken token)
    {
        // Retries every 50 ms, but only for IOExceptions whose HResult has 11, 32 or 33 in its low
        // 16 bits. Any other error propagates, and cancellation ends the wait.
        while (true)
        {
            token.ThrowIfCancellationRequested(); SafeFiles.RejectLinks(path);
            // Shared holds open read-only with FileShare.Read, while exclusive holds open
            // read-write with FileShare.None.
            try { return new FileStream(path, FileMode.OpenOrCreate, share == FileShare.Read ? FileAccess.Read : FileAccess.ReadWrite, share); }
            catch (IOException ex) when (((ex.HResult & 0xffff) is 11 or 32 or 33)) { await Task.Delay(50, token).ConfigureAwait(false); }
        }
    }
    private FileStream? TrySharedUse()
    {
        RequireOwnership();
        // This is the non-blocking form of AcquireSharedUseAsync, where any IOException yields
        // null.
        try { return new FileStream(CoordinationPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read); }
        catch (IOException) { return null; }
    }
    /// <summary>
    /// Holds the shared use across several operations, keeping cleanup out until disposal, which
    /// then runs Maintain.
    /// </summary>
    public async Task<IDisposable> BeginBatchAsync(CancellationToken token = default)
    {
        FileStream shared = await AcquireSharedUseAsync(token).ConfigureAwait(false);
        return new CacheBatch(this, shared);
    }
    private static bool IsCacheHash(string hash) => hash.Length == 64 && hash.All(char.IsAsciiHexDigit);
    private string LockPath(string hash)
    {
        if (!IsCacheHash(hash)) throw new InvalidDataException("Ungültige Cachekennung.");

        Directory.CreateDirectory(RetentionRoot);
        // The lowercase name gives differently cased hashes a single lock file, which matches the
        // lowercase package path.
        return SafeFiles.Resolve(RetentionRoot, hash.ToLowerInvariant() + ".lock");
    }
    public static HttpClient CreateHttpClient(string? username = null, string? password = null)
    {
        // With AllowAutoRedirect false, redirect responses are returned to the caller rather than
        // followed.
        HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
        if (username is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        return client;
    }
    internal static Uri ResolveUri(Uri baseUri, string relative)
    {
        SafeFiles.ValidateRelative(relative);
        // The base must be absolute and have no user info, query or fragment. It must use HTTPS,
        // or HTTP only on a loopback host.
        if (!baseUri.IsAbsoluteUri || !string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment) ||
            (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp || !baseUri.IsLoopback)))
            throw new RuntimeException("DownloadUriRejected", "Downloads benötigen eine HTTPS-Basisadresse ohne eingebettete Zugangsdaten.");
        // Backslashes become separators and each segment is escaped on its own, so mods\a b#1.pkg
        // becomes mods/a%20b%231.pkg and the # cannot start a fragment.
        string escaped = string.Join('/', relative.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        Uri resolved = new(baseUri, escaped);
        // Resolution replaces the last base segment when the base lacks a trailing slash. For
        // example, a base path /x/y with a.pkg resolves to /x/a.pkg, which fails the /x/y/ prefix
        // check.
        if (resolved.Authority != baseUri.Authority || resolved.Scheme != baseUri.Scheme || !resolved.AbsolutePath.StartsWith(baseUri.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal))
            throw new RuntimeException("DownloadUriRejected", "Downloadpfad verlässt die freigegebene Herkunft.");
        return resolved;
    }
}
