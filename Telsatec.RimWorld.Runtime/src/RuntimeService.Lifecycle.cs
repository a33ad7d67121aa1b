/*
 * Manages a profile folder's lifecycle: cloning, backup and verified restore of UserData, removal
 * of the Game folder, full deletion and size measurement. Each changing operation holds the
 * profile lease from Lock for its whole run, and CloneAsync waits for that lease instead of
 * failing. The *Locked helpers expect the caller to hold it already. A backup is built in an
 * "<id>.next" directory and moved into place in one step. The files.json inventory it writes is
 * what RestoreAsync checks twice before it replaces the live UserData: once against the backup and
 * once against the staged copy.
 */
using Telsatec.RimWorld.Shared;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// Keeps the target library in use for the whole clone and waits for the source lease. UserData
    /// is copied, and any path with a "Saves" segment is skipped unless includeSaves is set. The
    /// segment match ignores case and either slash, so both "Saves/a.rws" and "x\saves\b" are
    /// skipped.
    /// </summary>
    public async Task<Profile> CloneAsync(Profile source, Library library, string name, bool includeSaves = false, CancellationToken cancellationToken = default)
    {
        using var targetLibraryUse = Libraries.AcquireUse(library.Id);
        var handle = await WaitForQuietLockAsync(source, cancellationToken);
        // The mod binding is taken from a copy of the source with Mode reset to "none", and the
        // clone's Game is provisioned from the source's Game folder. The release and modpack JSON
        // files are copied only when they exist.
        try { RecoverLocked(source); Current(source); var clone = CreateProfile(library, name, "personal", source.GameLine, source.Rid); clone.InstalledGameBuild = source.InstalledGameBuild; clone.InstalledGameReleaseId = source.InstalledGameReleaseId; clone.ClonedFromProfileId = source.Id; clone.ModBinding = Copy(source).ModBinding; clone.ModBinding.Mode = "none"; var sourceRoot = RequireRoot(source); var target = RequireRoot(clone); await SafeFiles.CopyTreeAsync(Path.Combine(sourceRoot, "UserData"), Path.Combine(target, "UserData"), p => includeSaves || !p.Replace('\\', '/').Split('/').Any(s => s.Equals("Saves", StringComparison.OrdinalIgnoreCase)), cancellationToken); await ProvisionAsync(clone, Path.Combine(sourceRoot, "Game"), null, null, null, cancellationToken); foreach (var f in new[] { "game-release.json", "installed-modpack.json" }) if (File.Exists(Path.Combine(sourceRoot, f))) File.Copy(Path.Combine(sourceRoot, f), Path.Combine(target, f)); Save(clone); return clone; }
        finally { handle?.Dispose(); }
    }

    /// <summary>
    /// Retries Lock once per second while it fails with ProfileBusy, ProfileRunning or
    /// ProfileProcessUncertain. Any other error propagates, and cancellation ends the wait through
    /// the token check or Task.Delay.
    /// </summary>
    async Task<ProfileLease> WaitForQuietLockAsync(Profile profile, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try { return Lock(profile); }
            catch (RuntimeException ex) when (ex.Code is "ProfileBusy" or "ProfileRunning" or "ProfileProcessUncertain") { await Task.Delay(1000, token); }
        }
    }

    public async Task<BackupInfo> BackupAsync(Profile profile, bool automatic = false, CancellationToken cancellationToken = default)
    {
        using var handle = Lock(profile);
        return await BackupLockedAsync(profile, automatic, cancellationToken);
    }

    /// <summary>
    /// The caller must hold the profile lease.
    /// </summary>
    async Task<BackupInfo> BackupLockedAsync(Profile profile, bool automatic, CancellationToken token, IProgress<OperationProgress>? progress = null)
    {
        var root = RequireRoot(profile); var id = Guid.NewGuid().ToString("N");
        var backups = Path.Combine(root, "Backups");
        var pending = Path.Combine(backups, id + ".next");
        var final = Path.Combine(backups, id);
        // Requires free space of the current UserData size plus 1 MiB before anything is copied.
        SafeFiles.RequireSpace(root, SafeFiles.Size(Path.Combine(root, "UserData")) + 1_048_576);
        // If the copy or a write fails, the finally removes the half-built ".next" directory.
        // After a successful Move that directory no longer exists.
        try
        {
            await SafeFiles.CopyTreeAsync(Path.Combine(root, "UserData"), Path.Combine(pending, "UserData"), null, token, progress);
            var backup = new BackupInfo(id, profile.Id, DateTimeOffset.UtcNow, automatic, profile.InstalledGameReleaseId, profile.ModBinding.ReleaseId, SafeFiles.Size(pending), final);
            AtomicJson.Write(Path.Combine(pending, "backup.json"), backup);
            // files.json holds the relative path ('/'-separated on every system), SHA hash and
            // length of every copied file; RestoreAsync checks the backup against exactly this list.
            AtomicJson.Write(Path.Combine(pending, "files.json"), SafeFiles.EnumerateFiles(Path.Combine(pending, "UserData")).Select(p => new { Path = Path.GetRelativePath(Path.Combine(pending, "UserData"), p).Replace(Path.DirectorySeparatorChar, '/'), ShaHex = SafeFiles.Hash(p), new FileInfo(p).Length }).ToList());
            // The backup becomes visible only once backup.json and files.json are written, and
            // ListBackups ignores ".next" names.
            Directory.Move(pending, final);
            if (automatic)
            {
                // Only automatic backups are pruned, and the one just made counts toward the
                // limit, which keeps the newest. The retention count is clamped to 1..100, so a
                // policy of 0 keeps 1 and 250 keeps 100.
                foreach (var old in ListBackups(profile).Where(b => b.Automatic).OrderByDescending(b => b.CreatedUtc).Skip((int)Math.Clamp(profile.BackupPolicy.AutomaticRetentionCount, 1, 100))) DeleteBackupLocked(profile, old);
            }
            return backup;
        }
        finally { if (Directory.Exists(pending)) SafeFiles.DeleteTree(pending); }
    }

    /// <summary>
    /// Path is replaced with the directory actually found, so a backup.json that was moved or
    /// edited cannot point somewhere else.
    /// </summary>
    public IReadOnlyList<BackupInfo> ListBackups(Profile profile) => Directory.EnumerateDirectories(Path.Combine(RequireRoot(profile), "Backups")).Where(p => File.Exists(Path.Combine(p, "backup.json")) && !p.EndsWith(".next", StringComparison.Ordinal)).Select(p => AtomicJson.Read<BackupInfo>(Path.Combine(p, "backup.json")) with { Path = p }).OrderByDescending(b => b.CreatedUtc).ToList();
    public void DeleteBackup(Profile profile, string backupId, bool confirmed)
    {
        if (!confirmed) throw new RuntimeException("ConfirmationRequired", "Löschen der Sicherung muss bestätigt sein.");
        // Single throws when no backup, or more than one, has that id.
        using var handle = Lock(profile); DeleteBackupLocked(profile, ListBackups(profile).Single(b => b.Id == backupId));
    }

    void DeleteBackupLocked(Profile profile, BackupInfo backup)
    {
        // The path is resolved from the Id under Backups, not from the stored Path, and must still
        // hold backup.json and belong to this profile.
        var path = SafeFiles.Resolve(Path.Combine(RequireRoot(profile), "Backups"), backup.Id);
        if (backup.ProfileId != profile.Id || !File.Exists(Path.Combine(path, "backup.json"))) throw new RuntimeException("OwnershipInvalid", "Sicherung gehört nicht zum Profil.");
        SafeFiles.DeleteTree(path);
    }

    public async Task RestoreAsync(
        Profile profile, string backupPath, bool confirmed,
        CancellationToken cancellationToken = default)
    {
        if (!confirmed) { throw new RuntimeException("ConfirmationRequired", "Wiederherstellung muss bestätigt werden."); }
        using var handle = Lock(profile); Current(profile); cancellationToken.ThrowIfCancellationRequested(); var backup = AtomicJson.Read<BackupInfo>(Path.Combine(backupPath, "backup.json")); if (backup.ProfileId != profile.Id) throw new RuntimeException("BackupForeignProfile", "Sicherung gehört zu einem anderen Profil.");
        // Set equality fails on an extra file as well as a missing one. This check and the hash
        // checks all run before anything on disk changes.
        var files = AtomicJson.Read<List<BackupFileEntry>>(Path.Combine(backupPath, "files.json")); var userData = Path.Combine(backupPath, "UserData"); var actual = SafeFiles.EnumerateFiles(userData).Select(p => p.Replace(userData + Path.DirectorySeparatorChar, "", StringComparison.Ordinal).Replace(Path.DirectorySeparatorChar, '/')).ToHashSet(); if (!actual.SetEquals(files.Select(f => f.Path))) throw new RuntimeException("BackupInventoryMismatch", "Sicherungsinhalt entspricht nicht der Inventarliste."); foreach (var f in files) if (SafeFiles.Hash(SafeFiles.Resolve(userData, f.Path)) != f.ShaHex) throw new RuntimeException("BackupCorrupt", "Prüfsumme einer Sicherungsdatei ist fehlerhaft.");
        // A restore point is made before the live UserData is touched. A leftover
        // "UserData.restore.next" is the staging copy of an interrupted restore; the backup holds
        // the same files, so it is removed and the copy starts afresh. A restore stopped after the
        // live UserData was deleted leaves none; the restore point it made holds that state, so
        // an empty UserData stands in for the new restore point.
        var target = Path.Combine(RequireRoot(profile), "UserData"); var staging = Path.Combine(Path.GetDirectoryName(target)!, "UserData.restore.next"); Directory.CreateDirectory(target);
        // The restore point is a non-automatic backup, so automatic retention never prunes it.
        SafeFiles.RequireSpace(RequireRoot(profile), SafeFiles.Size(userData) + 1_048_576); await BackupLockedAsync(profile, false, cancellationToken); if (Directory.Exists(staging)) SafeFiles.DeleteTree(staging);
        // The staged copy is verified again before the live UserData is deleted. On any failure
        // the staging folder is removed and the exception rethrown.
        try { await SafeFiles.CopyTreeAsync(userData, staging, null, cancellationToken); if (!SafeFiles.EnumerateFiles(staging).Select(p => p.Replace(staging + Path.DirectorySeparatorChar, "", StringComparison.Ordinal).Replace(Path.DirectorySeparatorChar, '/')).ToHashSet().SetEquals(files.Select(f => f.Path))) throw new RuntimeException("BackupInventoryMismatch", "Sicherungsinhalt entspricht nicht der Inventarliste."); foreach (var f in files) if (SafeFiles.Hash(SafeFiles.Resolve(staging, f.Path)) != f.ShaHex) throw new RuntimeException("BackupCorrupt", "Prüfsumme einer Sicherungsdatei ist fehlerhaft."); SafeFiles.DeleteTree(target); Directory.Move(staging, target); } catch { if (Directory.Exists(staging)) SafeFiles.DeleteTree(staging); throw; }
    }

    /// <summary>
    /// Removes only Game. UserData, Sessions and Backups stay.
    /// </summary>
    public Task UninstallAsync(Profile profile, bool confirmed, CancellationToken cancellationToken = default)
    {
        if (!confirmed) { throw new RuntimeException("ConfirmationRequired", "Deinstallation muss bestätigt werden."); }
        using var handle = Lock(profile); RecoverLocked(profile); Current(profile); cancellationToken.ThrowIfCancellationRequested();
        var game = Path.Combine(RequireRoot(profile), "Game");
        // Durable “not installed” revision is committed before any bytes are
        // removed; otherwise a deletion failure would leave Game present while
        // profile.json still declares the installation complete.
        profile.InstallationState = "notInstalled"; profile.Revision++; Save(profile);
        if (Directory.Exists(game)) SafeFiles.DeleteTree(game);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes delete-plan.json first, then deletes every top-level entry except .profile.lock while
    /// still holding the lease.
    /// </summary>
    public Task DeleteAsync(Profile profile, bool confirmed, CancellationToken cancellationToken = default)
    {
        if (!confirmed) throw new RuntimeException("ConfirmationRequired", "Vollständiges Löschen einschließlich Saves und Backups muss bestätigt werden.");
        var root = RequireRoot(profile); using (Lock(profile)) { cancellationToken.ThrowIfCancellationRequested();
        AtomicJson.Write(Path.Combine(root, "delete-plan.json"), new { profile.Id, Scope = "deleteEntireOwnedProfile", Category = new[] { "Game", "UserData", "Saves", "Sessions", "Backups" } });
        // RejectLinks runs on each top-level entry before it is deleted.
        foreach (var path in Directory.EnumerateFileSystemEntries(root).Where(p => Path.GetFileName(p) != ".profile.lock")) { SafeFiles.RejectLinks(path); if (Directory.Exists(path)) SafeFiles.DeleteTree(path); else File.Delete(path); } }
        // The lock file and the now-empty root are removed only after the using block has released
        // the lease. The profile is then dropped from the index.
        File.Delete(Path.Combine(root, ".profile.lock"));
        Directory.Delete(root); UpdateProfileIndex(profile, remove: true); return Task.CompletedTask;
    }

    /// <summary>
    /// Mods lies inside Game, so its size is subtracted. For example, a 5 GB Game with 1 GB of Mods
    /// reports 4 GB of game and 1 GB of mods.
    /// </summary>
    public Task<ProfileSize> MeasureAsync(Profile profile, CancellationToken cancellationToken = default) => Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); var root = RequireRoot(profile); var game = SafeFiles.Size(Path.Combine(root, "Game")); var mods = SafeFiles.Size(Path.Combine(root, "Game", "Mods")); return new ProfileSize(game - mods, mods, SafeFiles.Size(Path.Combine(root, "UserData")), SafeFiles.Size(Path.Combine(root, "Sessions")), SafeFiles.Size(Path.Combine(root, "Backups")), DateTimeOffset.UtcNow); }, cancellationToken);
}
/// <summary>One entry of a backup's files.json, as BackupLockedAsync writes it.</summary>
public sealed record BackupFileEntry(string Path, string ShaHex, long Length);
