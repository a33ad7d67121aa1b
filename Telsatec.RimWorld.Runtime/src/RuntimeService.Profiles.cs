/*
 * Lists, creates, validates, locks and updates game profiles that live in "Profiles" folders under
 * each library's root, with a shared profiles-index.json under stateRoot. Listing reads
 * profile.json from the libraries it scans and takes profiles that can't be read there from the
 * index, with a synthetic state. Creation builds a complete folder in a temporary directory and
 * moves it into place. The three public update operations lock the profile, recover, check the
 * revision, then change a copy and pass it to ReplaceAsync. The caller's object is updated only
 * after ReplaceAsync succeeds.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    public IReadOnlyList<Profile> ListProfiles()
    {
        var result = new List<Profile>();
        var migrating = new HashSet<string>();
        var libraries = Libraries.List();
        // Only libraries that are available and not pending removal are scanned on disk; profiles
        // of the other libraries come from the index further down.
        foreach (var library in libraries.Where(l => Libraries.IsAvailable(l) && !IsLibraryRemovalPending(l.Id)))
        {
            // Each profile ID returned by recovery is treated as migrating, so it is reported from
            // the index instead of from disk.
            foreach (var recovered in RecoverCompactMigrations(library))
                migrating.Add(recovered.ProfileId);
            var root = Path.Combine(library.RootPath, "Profiles");
            if (Directory.Exists(root)) foreach (var dir in Directory.EnumerateDirectories(root))
            {
                SafeFiles.RejectLinks(dir);
                var file = Path.Combine(dir, "profile.json");
                if (File.Exists(file))
                {
                    var profile = AtomicJson.Read<Profile>(file);
                    // A pending migration marker means the folder's metadata may be in transit, so
                    // the profile is skipped here and reported from the index as "migrating".
                    if (File.Exists(SafeFiles.Resolve(library.RootPath, ".profile-storage/" + profile.Id + ".migration.json")))
                    {
                        migrating.Add(profile.Id);
                        continue;
                    }
                    // A profile.json whose stored root does not resolve to the folder it was found
                    // in makes the whole listing throw rather than skipping that entry.
                    if (!string.Equals(RequireRoot(profile), dir, SafeFiles.PathComparison))
                        throw new RuntimeException("OwnershipInvalid", "Profilmetadaten liegen im falschen Ordner.");
                    result.Add(profile);
                }
            }
        }
        var indexPath = Path.Combine(stateRoot, "profiles-index.json");
        var index = File.Exists(indexPath) ? AtomicJson.Read<List<Profile>>(indexPath) : new();
        foreach (var profile in index.Where(p => migrating.Contains(p.Id)))
        { profile.InstallationState = "migrating"; result.Add(profile); }
        // Only index entries whose library is still listed but unavailable match here; entries for
        // libraries no longer listed are dropped.
        foreach (var profile in index.Where(p => libraries.Any(l => l.Id == p.LibraryId && !Libraries.IsAvailable(l))))
        { profile.InstallationState = "unavailable"; result.Add(profile); }
        // RemoveAll matches by Id alone. For example, a profile whose library is both unavailable
        // and pending removal was added above as "unavailable" and is replaced here by a single
        // "removing" entry.
        foreach (var saved in index.Where(p => IsLibraryRemovalPending(p.LibraryId)))
        {
            result.RemoveAll(p => p.Id == saved.Id);
            saved.InstallationState = "removing";
            result.Add(saved);
        }
        // Only profiles read from disk are written back, so the synthetic states are never
        // persisted and the index keeps the last real record.
        foreach (var profile in result.Where(p => p.InstallationState is not ("unavailable" or "migrating" or "removing")))
            UpdateProfileIndex(profile);
        return result;
    }

    /// <summary>
    /// The default ID is a fresh GUID in "N" format (32 hex digits, no hyphens), which is the only
    /// format CreateProfileWithId accepts.
    /// </summary>
    public Profile CreateProfile(Library library, string name, string type, string gameLine, string rid, string? profileId = null, string? expectedProfilePath = null)
        => CreateProfileWithId(library, name, type, gameLine, rid, profileId ?? Guid.NewGuid().ToString("N"), expectedProfilePath);

    private Profile CreateProfileWithId(Library library, string name, string type, string gameLine, string rid, string id, string? expectedProfilePath = null)
    {
        // The library use is held for the whole creation, and the library is re-read by Id so that
        // paths come from the registered record, not the caller's copy.
        using var libraryUse = Libraries.AcquireUse(library.Id, false);
        library = Libraries.Require(library.Id);
        // "external" is not an accepted type here, even though later checks test for it.
        if (string.IsNullOrWhiteSpace(name) || type is not ("vanilla" or "official" or "personal" or "localTest" or "officialLatest" or "officialPinned"))
            throw new ArgumentException("Profilname oder Profiltyp ist ungültig.");
        if (string.IsNullOrWhiteSpace(gameLine) || string.IsNullOrWhiteSpace(rid))
            throw new ArgumentException("Spiellinie und Plattform fehlen.");
        // The "N" format guarantees the ID has no separators, so it can be embedded in the temp
        // folder name and the owner marker.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Profil-ID muss eine reservierte UUID sein.", nameof(id));
        // The identity lock covers both the duplicate check and the move, so two creations with
        // the same ID cannot both pass.
        using var identity = AcquireIdentityLock(library, id);
        // ListProfiles also returns index entries (migrating, unavailable, removing), so an ID
        // that is only in the index still counts as taken in this library.
        if (ListProfiles().Any(p => p.Id == id && p.LibraryId == library.Id)) throw new RuntimeException("ProfileAlreadyExists", "Profil existiert bereits.");
        // Paths.Root stays relative to the library root; only final is resolved to an absolute
        // path.
        var root = "Profiles/" + ReserveCompactProfileName(library, id, expectedProfilePath);
        var final = SafeFiles.Resolve(library.RootPath, root);
        // Either a directory or a plain file at the target blocks creation, because Directory.Move
        // would fail on both.
        if (Directory.Exists(final)) throw new RuntimeException("ProfileAlreadyExists", "Der geplante Profilordner existiert bereits.");
        if (File.Exists(final)) throw new RuntimeException("ProfileAlreadyExists", "Der geplante Profilordner existiert bereits.");
        // Revision starts at 1, and Current later compares against it to detect concurrent
        // changes.
        var profile = new Profile
        {
            Id = id,
            Name = name,
            Type = type,
            LibraryId = library.Id,
            GameLine = gameLine,
            Rid = rid,
            Paths = new ProfilePaths { Root = root },
            InstallationState = "notInstalled",
            Revision = 1,
            BackupPolicy = new BackupPolicy { AutomaticEnabled = true, AutomaticRetentionCount = 3, KeepManualUntilDeleted = true },
            ModBinding = new ModBinding { Mode = "none" },
        };
        // The profile is built fully in a uniquely named temp folder, so the final folder appears
        // in one move with the owner marker and profile.json already inside.
        var tmp = SafeFiles.Resolve(library.RootPath, ".profile-create-" + id + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try {
        // RequireRoot rejects a profile folder without this ownership marker, or one whose
        // profileId or libraryId differ.
        AtomicJson.Write(Path.Combine(tmp, ".telsatec-profile.json"), new { profileId = id, libraryId = library.Id });
        foreach (var directory in new[] { "UserData", "Sessions", "Backups" })
            Directory.CreateDirectory(Path.Combine(tmp, directory));
        AtomicJson.Write(Path.Combine(tmp, "profile.json"), profile);
            // The Profiles parent folder may not exist yet when the first profile of a library is
            // created.
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // After a successful move tmp no longer exists, so the finally block deletes nothing;
            // any failure before the move removes the partial temp tree.
            Directory.Move(tmp, final);
            UpdateProfileIndex(profile);
            return profile;
        } finally { if (Directory.Exists(tmp)) SafeFiles.DeleteTree(tmp); }
    }

    /// <summary>
    /// Resolves the absolute profile folder after validating the ID and the relative root. The
    /// folder's existence is checked only while the library is available, so an unavailable library
    /// still yields an unchecked path.
    /// </summary>
    public string GetProfileRoot(Profile profile)
    {
        var library = Libraries.List().SingleOrDefault(l => l.Id == profile.LibraryId) ?? throw new RuntimeException("LibraryNotRegistered", "Bibliothek ist nicht registriert.");
        SafeFiles.ValidateRelative(profile.Id); SafeFiles.ValidateRelative(profile.Paths.Root);
        if (profile.Id.Contains('/') || profile.Id.Contains('\\') || !ValidProfileRoot(profile))
            throw new RuntimeException("ProfileInvalid", "Ungültige Profilwurzel.");
        var candidate = SafeFiles.Resolve(library.RootPath, profile.Paths.Root);
        if (Libraries.IsAvailable(library) && !Directory.Exists(candidate))
            throw new RuntimeException("ProfileRevisionConflict", "Profilordner wurde geändert oder ist nicht verfügbar; Profil neu laden.");
        return candidate;
    }
    /// <summary>
    /// Extends GetProfileRoot with the ownership marker check and with the fixed subfolder names
    /// Game, UserData, Sessions and Backups.
    /// </summary>
    private string RequireRoot(Profile profile)
    {
        Libraries.Require(profile.LibraryId);
        SafeFiles.ValidateRelative(profile.Id);
        if (profile.Id.Contains('/') || profile.Id.Contains('\\')) throw new RuntimeException("ProfileInvalid", "Ungültige Profilidentität.");
        var root = GetProfileRoot(profile);
        var ownerFile = Path.Combine(root, ".telsatec-profile.json");
        if (!File.Exists(ownerFile)) throw new RuntimeException("OwnershipMissing", "Der Profileigentumsnachweis fehlt.");
        // GetProperty throws KeyNotFoundException if either property is missing, so a truncated
        // marker fails with an exception rather than a mismatch.
        using var owner = JsonDocument.Parse(File.ReadAllBytes(ownerFile));
        if (owner.RootElement.GetProperty("profileId").GetString() != profile.Id || owner.RootElement.GetProperty("libraryId").GetString() != profile.LibraryId)
            throw new RuntimeException("OwnershipInvalid", "Der Profileigentumsnachweis stimmt nicht überein.");
        if (profile.Paths.Game != "Game" || profile.Paths.UserData != "UserData" || profile.Paths.Sessions != "Sessions" || profile.Paths.Backups != "Backups")
            throw new RuntimeException("ProfileInvalid", "Nicht unterstützte Profilpfade.");
        return root;
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip with the same options used on disk. Edits to the copy
    /// stay invisible to the caller until UpdateCaller runs, and members the serializer skips are
    /// lost.
    /// </summary>
    private static Profile Copy(Profile profile) => JsonSerializer.Deserialize<Profile>(JsonSerializer.SerializeToUtf8Bytes(profile, AtomicJson.Options), AtomicJson.Options)!;
    private void Save(Profile profile) { AtomicJson.Write(Path.Combine(RequireRoot(profile), "profile.json"), profile); UpdateProfileIndex(profile); }

    /// <summary>
    /// The read-modify-write of the index is serialized through one lock object per stateRoot,
    /// which covers only this process. Entries are keyed by Id plus LibraryId, and remove drops the
    /// entry without adding one.
    /// </summary>
    private void UpdateProfileIndex(Profile profile, bool remove = false)
    {
        lock (ProfileIndexGates.GetOrAdd(stateRoot, _ => new object()))
        {
            var index = Path.Combine(stateRoot, "profiles-index.json");
            var all = File.Exists(index) ? AtomicJson.Read<List<Profile>>(index) : new();
            all.RemoveAll(p => p.Id == profile.Id && p.LibraryId == profile.LibraryId);
            if (!remove) all.Add(Copy(profile));
            AtomicJson.Write(index, all);
        }
    }

    /// <summary>
    /// Acquires in order: library use, identity lock, migration check, the exclusive .profile.lock,
    /// and an optional quiet check. A failure at any step releases what was already taken.
    /// </summary>
    private ProfileLease AcquireProfileLease(Profile profile, bool requireQuiet)
    {
        var library = Libraries.Require(profile.LibraryId);
        var use = Libraries.AcquireUse(profile.LibraryId, false);
        FileStream identity;
        try { identity = AcquireIdentityLock(library, profile.Id); }
        catch { use.Dispose(); throw; }
        try {
            if (File.Exists(SafeFiles.Resolve(library.RootPath, ".profile-storage/" + profile.Id + ".migration.json")))
                throw new RuntimeException("RecoveryRequired", "Profilmigration muss vor weiteren Änderungen wiederhergestellt werden.");
            // FileShare.None makes a second opener fail with IOException, which the catch below
            // reports as ProfileBusy.
            var handle = new FileStream(Path.Combine(RequireRoot(profile), ".profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var lease = new ProfileLease(identity, handle, use);
            try { if (requireQuiet) EnsureQuiet(profile); return lease; } catch { lease.Dispose(); throw; }
        }
        catch (RuntimeException) { identity.Dispose(); use.Dispose(); throw; }
        catch (IOException ex) { identity.Dispose(); use.Dispose(); throw new RuntimeException("ProfileBusy", "Dieses Profil wird bereits verwendet.", ex); }
        catch { identity.Dispose(); use.Dispose(); throw; }
    }

    private ProfileLease Lock(Profile profile) => AcquireProfileLease(profile, true);

    /// <summary>
    /// Optimistic concurrency check: if the caller holds revision 3 while profile.json says 4, this
    /// throws and the caller must reload.
    /// </summary>
    private Profile Current(Profile profile)
    {
        var saved = AtomicJson.Read<Profile>(Path.Combine(RequireRoot(profile), "profile.json"));
        if (saved.Revision != profile.Revision) throw new RuntimeException("ProfileRevisionConflict", "Das Profil wurde inzwischen geändert. Bitte neu laden.");
        return saved;
    }

    /// <summary>
    /// Each public operation follows the same order: take the lock with the quiet check, recover
    /// pending work, verify the revision, then run the locked variant.
    /// </summary>
    public async Task ProvisionAsync(Profile profile, string gameSourceRoot, string? modSourceRoot = null, string? configTemplateRoot = null, IReadOnlyList<ConfigRule>? rules = null, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        using var _ = Lock(profile);
        RecoverLocked(profile);
        Current(profile);
        await ProvisionLockedAsync(profile, gameSourceRoot, modSourceRoot, configTemplateRoot, rules, cancellationToken, progress);
    }

    private async Task ProvisionLockedAsync(Profile profile, string gameSourceRoot, string? modSourceRoot, string? configTemplateRoot, IReadOnlyList<ConfigRule>? rules, CancellationToken cancellationToken, IProgress<OperationProgress>? progress)
    {
        var next = Copy(profile);
        // Official profile types stay "incomplete" after provisioning; every other type becomes
        // "installed".
        next.InstallationState = profile.Type is "official" or "officialLatest" or "officialPinned" ? "incomplete" : "installed";
        next.Revision++;
        // The boolean argument is true only for localTest profiles.
        await ReplaceAsync(profile, next, gameSourceRoot, modSourceRoot, configTemplateRoot, rules ?? Array.Empty<ConfigRule>(), profile.Type == "localTest", cancellationToken, progress: progress);
        // If ReplaceAsync throws, the caller's profile keeps its old revision and state.
        UpdateCaller(profile, next);
    }

    public async Task UpdateGameAsync(Profile profile, string sourceRoot, GameRelease release, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        using var _ = Lock(profile);
        RecoverLocked(profile);
        Current(profile);
        await UpdateGameLockedAsync(profile, sourceRoot, release, cancellationToken, progress);
    }

    private async Task UpdateGameLockedAsync(Profile profile, string sourceRoot, GameRelease release, CancellationToken cancellationToken, IProgress<OperationProgress>? progress)
    {
        if (profile.Type == "external" || release.GameLine != profile.GameLine || release.Rid != profile.Rid)
            throw new RuntimeException("GameLineMismatch", "Spielpaket passt nicht zur Spiellinie/Plattform.");
        // An equal build passes, so reinstalling the same build is allowed; only a lower build is
        // rejected.
        if (release.Build < profile.InstalledGameBuild) throw new RuntimeException("GameDowngradeRejected", "Ein älterer Spielbuild wird nicht automatisch aktiviert.");
        var next = Copy(profile);
        next.InstalledGameBuild = release.Build;
        next.InstalledGameReleaseId = release.ReleaseId;
        next.Revision++;
        // The "is" pattern binds tighter than "&&", so "incomplete" is chosen only for official
        // types that IsProfileComplete does not confirm.
        next.InstallationState = profile.Type is "official" or "officialLatest" or "officialPinned" && !IsProfileComplete(profile) ? "incomplete" : "installed";
        var mods = Path.Combine(RequireRoot(profile), "Game", "Mods");
        // The existing Game/Mods folder is passed as the mod source so that the game update keeps
        // the installed mods; no config template is used.
        await ReplaceAsync(profile, next, sourceRoot, Directory.Exists(mods) ? mods : null, null, Array.Empty<ConfigRule>(), false, cancellationToken, newGameRelease: release, progress: progress);
        UpdateCaller(profile, next);
    }

    public async Task ApplyModpackAsync(Profile profile, string modsSourceRoot, string? configRoot, ModpackRelease release, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        using var _ = Lock(profile);
        RecoverLocked(profile);
        Current(profile);
        await ApplyModpackLockedAsync(profile, modsSourceRoot, configRoot, release, cancellationToken, progress);
    }

    private async Task ApplyModpackLockedAsync(Profile profile, string modsSourceRoot, string? configRoot, ModpackRelease release, CancellationToken cancellationToken, IProgress<OperationProgress>? progress, OwnedModpackStaging? ownedMods = null, string? gameSource = null, GameRelease? gameRelease = null, OperationPlanProgress? work = null)
    {
        // Only the official types and localTest pass the type check, and the release must list the
        // profile's Rid.
        if (profile.Type is "personal" or "vanilla" or "external" || release.GameLine != profile.GameLine || !release.Rids.Contains(profile.Rid))
            throw new RuntimeException("ModpackNotApplicable", "Dieses Modpack darf nicht auf das Profil angewendet werden.");
        // The effective pin is DesiredReleaseId when it is set, otherwise ReleaseId. For example,
        // pinned with ReleaseId "A", an empty desired ID and an incoming "B" throws; if both are
        // empty, any release is accepted.
        if (profile.ModBinding.Mode == "pinned" && (string.IsNullOrEmpty(profile.ModBinding.DesiredReleaseId) ? profile.ModBinding.ReleaseId : profile.ModBinding.DesiredReleaseId) is { Length: >0 } pinnedRelease && pinnedRelease != release.ReleaseId)
            throw new RuntimeException("ModpackPinned", "Dieses Profil ist an einen anderen Modpackrelease gebunden.");
        var next = Copy(profile);
        next.InstallationState = "installed";
        next.ModBinding.PackId = release.PackId;
        next.ModBinding.ReleaseId = release.ReleaseId;
        next.ModBinding.Sequence = release.Sequence;
        next.ModBinding.DesiredReleaseId = release.ReleaseId;
        // A profile with no binding switches to "latest", while a pinned profile stays pinned.
        if (next.ModBinding.Mode == "none") next.ModBinding.Mode = "latest";
        next.Revision++;
        // A game release bundled with the modpack gets the same line, platform and downgrade
        // checks as UpdateGameLockedAsync.
        if (gameRelease is not null)
        {
            if (gameRelease.GameLine != profile.GameLine || gameRelease.Rid != profile.Rid)
                throw new RuntimeException("GameLineMismatch", "Spielpaket passt nicht zur Spiellinie/Plattform.");
            if (gameRelease.Build < profile.InstalledGameBuild) throw new RuntimeException("GameDowngradeRejected", "Ein älterer Spielbuild wird nicht automatisch aktiviert.");
            next.InstalledGameBuild = gameRelease.Build;
            next.InstalledGameReleaseId = gameRelease.ReleaseId;
        }
        // Without a separate game source, the profile's current Game folder is reused.
        await ReplaceAsync(profile, next, gameSource ?? Path.Combine(RequireRoot(profile), "Game"), modsSourceRoot, configRoot, release.ConfigRules, profile.Type == "localTest", cancellationToken, release, gameRelease, progress, ownedMods, work: work);
        UpdateCaller(profile, next);
    }

    /// <summary>
    /// Copies back only the fields the update operations change; ModBinding is shared by reference
    /// with the updated copy.
    /// </summary>
    private static void UpdateCaller(Profile target, Profile updated)
    {
        target.Revision = updated.Revision;
        target.InstallationState = updated.InstallationState;
        target.InstalledGameBuild = updated.InstalledGameBuild;
        target.InstalledGameReleaseId = updated.InstalledGameReleaseId;
        target.ModBinding = updated.ModBinding;
    }
}
