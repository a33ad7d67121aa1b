/*
 * Copies template files into a profile through a staged, journaled transfer that can be rolled
 * back or completed by recovery, and plans and provisions an automatically created vanilla profile
 * for each base installation. A template copy is checked against its preview plan and written into
 * a per-operation stage folder. The folder is then renamed to a fixed transaction folder whose
 * journal phase tells RecoverTemplateTransferLocked whether to discard it, roll targets back or
 * move the previous copies into backups. Vanilla provisioning uses a deterministic profile id, an
 * exclusive lock file and a marker file, so an interrupted provisioning is seen as pending and
 * redone.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    private static readonly ConcurrentDictionary<string, object> ProfileIndexGates = new();
    private static readonly ConcurrentDictionary<string, Task> Monitors = new();

    /// <summary>
    /// The plan must match the profile's library, id and current revision, so a plan built before
    /// any revision change is rejected. It must also hold 1 to 256 items. All work then runs under
    /// the profile lock, which the catch block's recovery also relies on.
    /// </summary>
    public void CopyTemplatesToProfile(Profile target, TemplateCopyPlan plan,
        bool acknowledgeWarnings = false, bool confirmedOverwrite = false, CancellationToken cancellationToken = default)
    {
        if (plan.LibraryId != target.LibraryId || plan.ProfileId != target.Id || plan.ProfileRevision != target.Revision
            || plan.Items.Count is < 1 or > 256)
        {
            throw new RuntimeException("TemplatePlanInvalid", "Die Übernahmevorschau gehört nicht zum aktuellen Profil.");
        }
        using var gate = Lock(target);
        RecoverLocked(target); Current(target); RefreshTemplateDefinitions();
        var root = RequireRoot(target);
        // Compatibility is checked for every source before anything is written, so one
        // incompatible source stops the whole copy.
        var compatibility = InspectTemplateCompatibility(target, plan.Items.Select(i => i.Source).ToArray(), cancellationToken);
        if (!compatibility.CanCopy) throw new RuntimeException("TemplateIncompatible", string.Join("\n", compatibility.Errors));
        if (compatibility.Warnings.Count > 0 && !acknowledgeWarnings) throw new RuntimeException("ConfirmationRequired", "Bitte die Kompatibilitätswarnungen bewusst bestätigen.");
        // Each entry keeps the target's old bytes, or null when the target did not exist, so they
        // can be staged as the rollback copy.
        var writes = new List<(TemplateCopyItem Item, TemplatePayload Payload, byte[]? Previous)>();
        // The comparison ignores case, so two items whose targets differ only in letter case are
        // rejected as duplicates.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var payload = ReadTemplate(item.Source);
            // The source is hashed again and compared with the hash taken for the preview, so a
            // template edited since then aborts the copy.
            if (payload.Info.Sha256 != item.SourceSha256) throw new RuntimeException("TemplateSourceChanged", "Eine Quellvorlage wurde verändert. Bitte die Vorschau erneut öffnen.");
            // The prefix check is ordinal and case-sensitive, while the extension is lower-cased
            // before it is compared with the kind's extension.
            if (!item.TargetRelativePath.StartsWith(TemplateFormats.ProfileDirectory(payload.Info.Kind) + "/", StringComparison.Ordinal)
                || Path.GetExtension(item.TargetRelativePath).ToLowerInvariant() != TemplateFormats.Extension(payload.Info.Kind)
                || !targets.Add(item.TargetRelativePath)) throw new RuntimeException("TemplatePathRejected", "Vorlagenziel oder Dateiformat ist ungültig.");
            var targetPath = ResolveProfileTemplate(root, item.TargetRelativePath);
            byte[]? previous = File.Exists(targetPath) ? ReadTemplateBytes(targetPath) : null;
            string? previousHash = previous is null ? null : Convert.ToHexStringLower(SHA256.HashData(previous));
            // A null previous hash means the target is absent, so a file created since the preview
            // (null expected, hash now present) is rejected just like an edited one.
            if (previousHash != item.ExistingSha256) throw new RuntimeException("TemplateTargetChanged", "Eine Zieldatei wurde verändert oder neu angelegt. Bitte die Vorschau erneut öffnen.");
            // Skipped items must already hold exactly the source content. They are verified but
            // never staged or journaled.
            if (item.Skip)
            {
                if (previousHash != item.SourceSha256) throw new RuntimeException("TemplatePlanInvalid", "Ungültiger unveränderter Eintrag.");
                continue;
            }
            if (previous is not null && !confirmedOverwrite) throw new RuntimeException("ConfirmationRequired", "Überschreiben wurde nicht bestätigt.");
            writes.Add((item, payload, previous));
        }
        // Both new and previous bytes count because both are staged. For example, two 10 MiB
        // payloads that each replace a 5 MiB file count as 30 MiB.
        if (writes.Sum(p => (long)p.Payload.Bytes.Length + (p.Previous?.Length ?? 0)) > MaximumTemplateArchiveBytes)
            throw new IOException($"Die Übernahme einschließlich Rückfallkopien überschreitet {MaximumTemplateArchiveBytes / 1024 / 1024} MiB. Bitte kleinere Gruppen auswählen.");
        // When every item is skipped, nothing is staged and no journal is created.
        if (writes.Count == 0) return;
        var journal = new TemplateTransferJournal
        {
            ProfileId = target.Id, LibraryId = target.LibraryId, OperationId = Guid.NewGuid().ToString("N"),
            Files = writes.Select(p => new TemplateTransferFile(p.Item.TargetRelativePath, p.Item.SourceSha256, p.Item.ExistingSha256)).ToList()
        };
        // The transaction folder name is fixed, while the stage folder is unique per operation.
        // Recovery finds stray stages by this prefix.
        var transaction = SafeFiles.Resolve(root, ".template-transfer");
        var stage = SafeFiles.Resolve(root, ".template-stage-" + journal.OperationId);
        Directory.CreateDirectory(stage);
        try
        {
            // The journal goes into the stage first so that recovery can match a leftover stage
            // folder to its operation id.
            AtomicJson.Write(Path.Combine(stage, "transfer.json"), journal);
            for (var i = 0; i < writes.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Index i ties the files "{i}.next" and "{i}.previous" to journal.Files[i], which
                // was built in the same order as writes.
                File.WriteAllBytes(Path.Combine(stage, $"{i}.next"), writes[i].Payload.Bytes);
                if (writes[i].Previous is { } previous) File.WriteAllBytes(Path.Combine(stage, $"{i}.previous"), previous);
            }
            // A single rename publishes the complete staged set under the transaction name. A
            // failure before this point leaves only the stage, which the finally block removes.
            Directory.Move(stage, transaction);
            // The committing phase is persisted before any target is touched, so recovery knows
            // that targets may be partly replaced.
            journal.Phase = "committing"; AtomicJson.Write(Path.Combine(transaction, "transfer.json"), journal);
            for (var i = 0; i < journal.Files.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = journal.Files[i];
                var destination = ResolveProfileTemplate(root, file.Target);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The target is checked again right before its move, so a change made by another
                // writer between planning and commit aborts the copy and triggers rollback.
                var current = File.Exists(destination) ? HashTemplateFile(destination) : null;
                if (current != file.PreviousHash) throw new RuntimeException("TemplateTargetChanged", "Das Vorlagenziel hat sich während der Übernahme verändert.");
                var next = SafeFiles.Resolve(transaction, $"{i}.next");
                // The staged file is verified against the journal's new hash before it replaces
                // the target.
                if (HashTemplateFile(next) != file.NewHash) throw new IOException("Die vorbereitete Vorlage ist beschädigt.");
                File.Move(next, destination, overwrite: true);
            }
            // Once committed is persisted, recovery only finishes the backup step and never rolls
            // back.
            journal.Phase = "committed"; AtomicJson.Write(Path.Combine(transaction, "transfer.json"), journal);
            FinishTemplateTransfer(root, transaction, journal);
        }
        catch (Exception primary)
        {
            // Any failure rolls back under the still-held lock. If the rollback itself fails, both
            // exceptions are wrapped under TemplateRecoveryRequired; otherwise the original
            // exception is rethrown.
            try { RecoverTemplateTransferLocked(target); }
            catch (Exception recovery) { throw new RuntimeException("TemplateRecoveryRequired", "Vorlagenübernahme benötigt Wiederherstellung: " + recovery.Message, new AggregateException(primary, recovery)); }
            throw;
        }
        finally { if (Directory.Exists(stage)) SafeFiles.DeleteTree(stage); }
    }

    /// <summary>
    /// Stage folders are handled first, then the transaction folder according to its journal phase.
    /// </summary>
    private void RecoverTemplateTransferLocked(Profile profile)
    {
        // The caller already owns this profile lease. Never dispose it here.
        var root = RequireRoot(profile);
        var transaction = SafeFiles.Resolve(root, ".template-transfer");
        // A stage folder is deleted only when its name carries its own journal's operation id and
        // the phase is preparing. Folders without a journal are left in place, and an invalid
        // journal throws.
        foreach (var directory in Directory.EnumerateDirectories(root, ".template-stage-*"))
        {
            SafeFiles.RejectLinks(directory);
            var markerPath = SafeFiles.Resolve(directory, "transfer.json");
            if (!File.Exists(markerPath)) continue;
            var marker = AtomicJson.Read<TemplateTransferJournal>(markerPath, 8L * 1024 * 1024);
            ValidateTemplateJournal(root, profile, marker);
            if (Path.GetFileName(directory) == ".template-stage-" + marker.OperationId && marker.Phase == "preparing")
                SafeFiles.DeleteTree(directory);
        }
        if (!Directory.Exists(transaction)) return;
        var journal = AtomicJson.Read<TemplateTransferJournal>(SafeFiles.Resolve(transaction, "transfer.json"), 8L * 1024 * 1024);
        ValidateTemplateJournal(root, profile, journal);
        // In the committed phase every target already holds its new content, so only the backups
        // and cleanup remain.
        if (journal.Phase == "committed")
        {
            FinishTemplateTransfer(root, transaction, journal);
            return;
        }
        // Each target is compared with both hashes. If it still holds the previous content it is
        // left alone; if it holds the new content it is reverted; anything else throws. A target
        // that was new (null previous hash) and now matches the new hash is deleted.
        if (journal.Phase == "committing")
        {
            for (var i = 0; i < journal.Files.Count; i++)
            {
                var file = journal.Files[i];
                var destination = ResolveProfileTemplate(root, file.Target);
                var current = File.Exists(destination) ? HashTemplateFile(destination) : null;
                if (current == file.PreviousHash) continue;
                if (current != file.NewHash) throw new RuntimeException("TemplateRecoveryRequired", "Ein Wiederherstellungsziel wurde außerhalb des Launchers verändert: " + file.Target);
                if (file.PreviousHash is null) File.Delete(destination);
                else
                {
                    var previous = SafeFiles.Resolve(transaction, $"{i}.previous");
                    if (HashTemplateFile(previous) != file.PreviousHash) throw new IOException("Rückfallkopie der Vorlage ist beschädigt.");
                    // The previous copy is duplicated to "{i}.restore" and then moved, so
                    // "{i}.previous" survives an interruption and the restore can be repeated.
                    var candidate = SafeFiles.Resolve(transaction, $"{i}.restore");
                    File.Copy(previous, candidate, true); File.Move(candidate, destination, true);
                }
            }
        }
        // Reached after a rollback, or in the preparing phase, where no target has been touched
        // yet because committing is written before the first move.
        SafeFiles.DeleteTree(transaction);
    }

    private static string HashTemplateFile(string path) => Convert.ToHexStringLower(SHA256.HashData(ReadTemplateBytes(path)));

    /// <summary>
    /// Checks the identity, the operation id format, the phase and the 1 to 256 file count. Each
    /// target is passed through ResolveProfileTemplate, and its result is discarded. Targets must
    /// be unique regardless of case, and hashes must pass ValidTemplateHash, with a null previous
    /// hash allowed.
    /// </summary>
    private static void ValidateTemplateJournal(string root, Profile profile, TemplateTransferJournal journal)
    {
        if (journal.ProfileId != profile.Id || journal.LibraryId != profile.LibraryId || !Guid.TryParseExact(journal.OperationId, "N", out _)
            || journal.Phase is not ("preparing" or "committing" or "committed")
            || journal.Files is null || journal.Files.Count is < 1 or > 256)
            throw new RuntimeException("TemplateRecoveryRequired", "Ungültiges Vorlagenjournal.");
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in journal.Files)
        {
            ResolveProfileTemplate(root, file.Target);
            if (!targets.Add(file.Target) || !ValidTemplateHash(file.NewHash) || (file.PreviousHash is not null && !ValidTemplateHash(file.PreviousHash)))
                throw new IOException("Widersprüchliches Vorlagenjournal.");
        }
    }

    /// <summary>
    /// Moves each previous copy into Backups/TemplateTransfers/{operationId}, named by index plus
    /// the lower-cased extension. For example, file 2 targeting "x/Foo.XML" becomes "2.xml". A
    /// repeated run accepts an already moved copy if its hash matches. No backup folder is created
    /// when every target was new.
    /// </summary>
    private static void FinishTemplateTransfer(string root, string transaction, TemplateTransferJournal journal)
    {
        if (journal.Files.Any(f => f.PreviousHash is not null))
        {
            var destination = SafeFiles.Resolve(root, $"Backups/TemplateTransfers/{journal.OperationId}");
            Directory.CreateDirectory(destination);
            for (var i = 0; i < journal.Files.Count; i++)
            {
                if (journal.Files[i].PreviousHash is not { } previousHash) continue;
                var source = SafeFiles.Resolve(transaction, $"{i}.previous");
                var final = SafeFiles.Resolve(destination, i + Path.GetExtension(journal.Files[i].Target).ToLowerInvariant());
                if (File.Exists(source))
                { if (HashTemplateFile(source) != previousHash) throw new IOException("Vorlagen-Rückfallkopie ist beschädigt."); File.Move(source, final); }
                else if (!File.Exists(final) || HashTemplateFile(final) != previousHash) throw new IOException("Vorlagensicherung ist unvollständig.");
            }
            AtomicJson.Write(Path.Combine(destination, "transfer.json"), journal);
        }
        // The transaction folder is deleted last, so an interrupted finish can be rerun from the
        // journal.
        SafeFiles.DeleteTree(transaction);
    }

    /// <summary>
    /// Ordering by a boolean in descending order puts installed profiles first. Among equals, the
    /// ListProfiles order decides.
    /// </summary>
    public Profile? FindVanillaProfile(string libraryId, string gameLine, string rid) =>
        ListProfiles()
            .Where(p => p.Type == "vanilla" && p.LibraryId == libraryId && p.GameLine == gameLine && p.Rid == rid)
            .OrderByDescending(p => p.InstallationState == "installed")
            .FirstOrDefault();

    public bool NeedsVanillaPreparation(BaseInstallation installation)
    {
        var library = Libraries.Require(installation.LibraryId);
        var vanilla = FindVanillaProfile(library.Id, installation.GameLine, installation.Rid);
        // A vanilla profile is needed when none exists, or when the automatically created one is
        // still pending.
        return vanilla is null || IsPendingAutomaticVanilla(library, installation.GameLine, installation.Rid, vanilla);
    }

    /// <summary>
    /// Computes the extra library space needed. It counts the base size unless this release is
    /// already installed, plus the larger of the biggest component's staging space and the vanilla
    /// copy, plus 1 MiB. For example, with 4 GiB unpacked, a largest component of 1 GiB, nothing
    /// installed and no vanilla profile, the result is 4 + max(1, 4) GiB + 1 MiB.
    /// </summary>
    public BaseInstallationPlan PlanBaseInstallation(Library library, GameRelease release)
    {
        library = Libraries.Require(library.Id);
        var vanilla = FindVanillaProfile(library.Id, release.GameLine, release.Rid);
        var pending = IsPendingAutomaticVanilla(library, release.GameLine, release.Rid, vanilla);
        var vanillaReady = vanilla is not null && !pending;
        var installed = ListInstallations().Any(i => i.LibraryId == library.Id && i.ReleaseId == release.ReleaseId);
        // The larger of the release total and the component sum is used, so an understated release
        // total cannot shrink the estimate.
        var unpackedBytes = Math.Max(release.UnpackedSizeBytes, release.Components.Sum(c => c.UnpackedSizeBytes));
        if (unpackedBytes <= 0) throw new RuntimeException("ManifestInvalid", "Entpackte Spielgröße fehlt für die Installationsplanung.");
        var vanillaBytes = vanillaReady ? 0L : unpackedBytes;
        var baseBytes = installed ? 0L : unpackedBytes;
        var stagingBytes = installed ? 0L : release.Components.Max(c => c.UnpackedSizeBytes);
        var libraryBytes = checked(baseBytes + Math.Max(stagingBytes, vanillaBytes) + 1024 * 1024);
        // The vanilla path uses the existing profile's id, or else the deterministic automatic id.
        return new BaseInstallationPlan(SafeFiles.Resolve(library.RootPath, $"Installations/{release.ReleaseId}/Game"),
            PlanProfilePath(library, vanilla?.Id ?? AutomaticVanillaId(library.Id, release.GameLine, release.Rid)),
            vanillaReady, libraryBytes, vanillaBytes);
    }

    /// <summary>
    /// The manifest must match the offer's release, line and RID. Download space counts only
    /// archives missing from the cache, and nothing at all when the release is already installed.
    /// </summary>
    public async Task<BaseInstallationResult> InstallBaseWithVanillaAsync(Library library, CatalogClient distribution, CatalogGame offer,
        CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null, string? expectedProfilePath = null)
    {
        library = Libraries.Require(library.Id);
        var release = await distribution.GetManifestAsync<GameRelease>(offer.Manifest, "gameRelease", cancellationToken);
        if (release.ReleaseId != offer.CurrentReleaseId || release.GameLine != offer.Line || release.Rid != offer.Rid)
            throw new RuntimeException("ManifestMismatch", "Spielangebot und Manifest passen nicht zusammen.");
        var plan = PlanBaseInstallation(library, release);
        RequireExpectedProfilePath(plan.VanillaPath, expectedProfilePath);
        var downloadBytes = ListInstallations().Any(i => i.LibraryId == library.Id && i.ReleaseId == release.ReleaseId)
            ? 0L
            : release.Components.Where(c => !distribution.Cache.Contains(c.Archive)).Sum(c => c.Archive.SizeBytes);
        var sameVolume = string.Equals(Path.GetPathRoot(library.RootPath), Path.GetPathRoot(distribution.Cache.Root), SafeFiles.PathComparison);
        // When the library and cache share a volume, one combined check covers both. Otherwise
        // each volume is checked separately.
        SafeFiles.RequireSpace(library.RootPath, checked(plan.LibraryAdditionalBytes + (sameVolume ? downloadBytes : 0L)));
        if (!sameVolume) SafeFiles.RequireSpace(distribution.Cache.Root, downloadBytes);
        var installation = await InstallBaseAsync(library, distribution, offer, cancellationToken, progress);
        try
        {
            // After the base is installed, I/O, access, cancellation and JSON failures in vanilla
            // preparation still return a result with a null profile and a message. Other
            // exceptions propagate.
            var vanilla = await EnsureVanillaFromBaseAsync(installation, cancellationToken, progress, expectedProfilePath);
            return new BaseInstallationResult(installation, vanilla.Profile, vanilla.Created, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or JsonException)
        {
            return new BaseInstallationResult(installation, null, false, ex is OperationCanceledException
                ? "Vanilla-Profil wurde abgebrochen. Die vollständige Basis bleibt installiert; Profilvorbereitung kann erneut gestartet werden."
                : "Basis installiert; Vanilla-Profil noch nicht bereit: " + ex.Message);
        }
    }

    /// <summary>
    /// The library use and the per-id lock file serialize concurrent provisioning of the same
    /// vanilla profile. A ready existing profile is returned with Created false.
    /// </summary>
    public async Task<VanillaProvisionResult> EnsureVanillaFromBaseAsync(BaseInstallation installation, CancellationToken cancellationToken = default,
        IProgress<OperationProgress>? progress = null, string? expectedProfilePath = null)
    {
        using var libraryUse = Libraries.AcquireUse(installation.LibraryId, false);
        var library = Libraries.Require(installation.LibraryId);
        var id = AutomaticVanillaId(library.Id, installation.GameLine, installation.Rid);
        using var automaticLock = await AcquireAutomaticVanillaLockAsync(library, id, cancellationToken);
        var existing = FindVanillaProfile(library.Id, installation.GameLine, installation.Rid);
        RequireExpectedProfilePath(PlanProfilePath(library, existing?.Id ?? id), expectedProfilePath);
        if (existing is not null && !IsPendingAutomaticVanilla(library, installation.GameLine, installation.Rid, existing))
            return new VanillaProvisionResult(existing, false);
        using var baseLease = InstallationLock(installation, false);
        RequireInstallationRoot(installation);
        // Required space is the size of the base installation plus 1 MiB.
        SafeFiles.RequireSpace(library.RootPath, checked(SafeFiles.Size(installation.Root) + 1024 * 1024));
        var markerPath = AutomaticVanillaMarker(library, id);
        var marker = new AutomaticVanillaState(id, library.Id, installation.GameLine, installation.Rid, false);
        // The marker is written with Completed false before creation or provisioning, so an
        // interruption leaves a pending marker. The next call then reuses the existing profile and
        // provisions it again.
        AtomicJson.Write(markerPath, marker);
        var profile = existing ?? CreateProfileWithId(library, "Vanilla · RimWorld " + installation.GameLine, "vanilla",
            installation.GameLine, installation.Rid, id, expectedProfilePath);
        await ProvisionFromBaseAsync(profile, installation, cancellationToken, progress);
        AtomicJson.Write(markerPath, marker with { Completed = true });
        return new VanillaProvisionResult(profile, true);
    }

    /// <summary>
    /// Only the profile carrying the automatic id, not yet installed and with a marker file, can be
    /// pending. A marker describing a different library, line or RID throws OwnershipInvalid.
    /// </summary>
    private bool IsPendingAutomaticVanilla(Library library, string gameLine, string rid, Profile? profile)
    {
        if (profile is null) return false;
        var id = AutomaticVanillaId(library.Id, gameLine, rid);
        var markerPath = AutomaticVanillaMarker(library, id);
        if (profile.Id != id || profile.InstallationState == "installed" || !File.Exists(markerPath)) return false;
        var marker = AtomicJson.Read<AutomaticVanillaState>(markerPath, 8L * 1024 * 1024);
        if (marker.ProfileId != id || marker.LibraryId != library.Id || marker.GameLine != gameLine || marker.Rid != rid)
            throw new RuntimeException("OwnershipInvalid", "Automatische Vanilla-Planung passt nicht zur Bibliothek.");
        return !marker.Completed;
    }

    /// <summary>
    /// The first 16 bytes of a SHA-256 digest over the NUL-joined parts become a Guid printed as 32
    /// hex digits. The NUL separator keeps ("ab", "c") and ("a", "bc") distinct.
    /// </summary>
    private static string AutomaticVanillaId(string libraryId, string line, string rid) =>
        new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(libraryId + "\0" + line + "\0" + rid)).AsSpan(0, 16)).ToString("N");

    private static string AutomaticVanillaMarker(Library library, string id) =>
        SafeFiles.Resolve(library.RootPath, $".automatic-vanilla-{id}.json");

    /// <summary>
    /// The open FileShare.None stream is the lock itself and is released when the caller disposes
    /// it, while the lock file stays on disk. Only the listed low-word error codes are retried,
    /// every 250 ms; other IOExceptions propagate, and cancellation is honoured both before each
    /// attempt and during the delay.
    /// </summary>
    private static async Task<FileStream> AcquireAutomaticVanillaLockAsync(Library library, string id, CancellationToken token)
    {
        var path = SafeFiles.Resolve(library.RootPath, $".automatic-vanilla-{id}.lock");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 11 or 32 or 33)
            {
                await Task.Delay(250, token);
            }
        }
    }

    public sealed record DiagnosticSnapshot(string Relative, string Status, byte[]? Bytes,
        string[]? CandidateSessions = null, DateTimeOffset? ModifiedUtc = null);
}
