/*
 * Replaces a profile's game folder, mods, official config template and release metadata as one
 * journaled transaction, and rolls back an unfinished one. ReplaceAsync builds the new game under
 * .transaction/Game.next and writes journal.json through WriteTransaction after each phase. Once
 * staging, config and backup are done, it swaps the folders and commits config, metadata and the
 * profile. StageConfigAsync copies the files that rules touch into Config.next and
 * Config.previous, and CommitConfig moves the staged files into UserData. RecoverLocked reads the
 * journal and, if the phase is not "committed", restores the old state from the saved copies
 * before deleting .transaction.
 */
using System.Text.Json;
using Telsatec.RimWorld;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// Precondition: no .transaction folder may exist under the profile root. Any failure inside
    /// the try block triggers RecoverLocked. After a successful rollback, cancellation is rethrown
    /// unchanged and other errors are wrapped with the last journal phase.
    /// </summary>
    private async Task ReplaceAsync(Profile old,
        Profile next,
        string source,
        string? mods,
        string? template,
        IReadOnlyList<ConfigRule> rules,
        bool preserveSettings,
        CancellationToken token,
        ModpackRelease? newModpack = null,
        GameRelease? newGameRelease = null,
        IProgress<OperationProgress>? progress = null,
        OwnedModpackStaging? ownedMods = null,
        bool createAutomaticBackup = true,
        OperationPlanProgress? work = null,
        IReadOnlyList<LocalModSource>? localMods = null)
    {
        var root = RequireRoot(old);
        source = SafeFiles.Canonical(source);
        SafeFiles.RejectLinks(source);
        // Staging happens under the root, so a source inside or equal to the root could contain
        // the staging target being written.
        if (SafeFiles.IsWithin(source, root) || string.Equals(source, root, SafeFiles.PathComparison)) throw new RuntimeException("PathOverlap", "Importquelle darf keine Profilwurzel enthalten.");
        var transactionRoot = Path.Combine(root, ".transaction");
        // An existing .transaction folder holds a journal that recovery still needs, and a new run
        // would overwrite it.
        if (Directory.Exists(transactionRoot)) throw new RuntimeException("RecoveryRequired", "Eine frühere Operation benötigt Wiederherstellung.");
        Directory.CreateDirectory(transactionRoot);
        // The operation label is chosen in order: a new modpack gives "updateModpack", otherwise
        // an existing Game folder gives "updateGame", otherwise "installProfile". TargetVersion
        // joins the game release id and the mod release id with "/", for example "g1/m2".
        var state = new TransactionState { OldProfile = Copy(old), NewProfile = Copy(next), HadGame = Directory.Exists(Path.Combine(root, "Game")), Journal = new OperationJournal { Id = Guid.NewGuid().ToString("N"), Operation = newModpack is null ? Directory.Exists(Path.Combine(root, "Game")) ? "updateGame" : "installProfile" : "updateModpack", TargetId = old.Id, ExpectedRevision = old.Revision, TargetVersion = next.InstalledGameReleaseId + "/" + next.ModBinding.ReleaseId, Phase = "planned", StagingRelativePath = ".transaction/Game.next", RollbackRelativePath = ".transaction/Game.previous", CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow } };
        state.HasTemplate = template is not null;
        state.HadTemplate = Directory.Exists(Path.Combine(root, "OfficialConfigTemplate"));
        state.NewModpack = newModpack;
        var oldModpackPath = Path.Combine(root, "installed-modpack.json");
        // The old metadata is kept so that recovery can write it back. When no old file exists,
        // recovery deletes the new file instead.
        if (File.Exists(oldModpackPath)) state.OldModpack = AtomicJson.Read<ModpackRelease>(oldModpackPath);
        // The step names must match the keys passed to work.For and work.Complete below. Example:
        // no local mods, a template and an existing game with automatic backup give prepare,
        // config, backup, activate, cleanup.
        work ??= new OperationPlanProgress(progress, new[] { "prepare" }.Concat(localMods is null ? Array.Empty<string>() : ["mods.copy", "mods.verify"]).Concat(template is null ? [] : ["config"]).Concat(state.HadGame && old.BackupPolicy.AutomaticEnabled && createAutomaticBackup ? ["backup"] : []).Concat(["activate", "cleanup"]).ToArray());
        state.NewGameRelease = newGameRelease;
        var oldGameReleasePath = Path.Combine(root, "game-release.json");
        if (File.Exists(oldGameReleasePath)) state.OldGameRelease = AtomicJson.Read<GameRelease>(oldGameReleasePath);
        // The journal is written with phase "planned" before any file changes, so a crash from
        // here on is recoverable.
        WriteTransaction(transactionRoot, state);
        try
        {
            // The filter reads as (mods and localMods both null) or not under Mods, so the
            // source's Mods subtree is imported only when no other mod source is given. Protected
            // segments are always skipped.
            RuntimePathPreflight.CheckTree(source, Path.Combine(root, "Game"), token, p => !IsProtectedImport(p) && (mods is null && localMods is null || !IsModPath(p))).EnsureCompatible(progress);
            if (mods is not null) RuntimePathPreflight.CheckTree(mods, Path.Combine(root, "Game", "Mods"), token, p => !IsProtectedImport(p)).EnsureCompatible(progress);
            progress?.Report(new OperationProgress("Speicherbedarf prüfen", source));
            var shouldBackUp = state.HadGame && old.BackupPolicy.AutomaticEnabled && createAutomaticBackup;
            var backupBytes = shouldBackUp ? SafeFiles.Size(Path.Combine(root, "UserData")) : 0L;
            var preparedMods = localMods is null ? null : new LocalModPreparation(localMods, root, p => !IsProtectedImport(p), token);
            if (preparedMods is not null)
                foreach (var mod in localMods!)
                    RuntimePathPreflight.CheckTree(mod.SourceRoot, SafeFiles.Resolve(Path.Combine(root, "Game"), mod.TargetRelativePath), token, p => !IsProtectedImport(p)).EnsureCompatible(progress);
            // The free-space check applies only to plain tree copies and adds 1 MiB of headroom.
            // The owned or prepared path passes its byte budget to PrepareGameBaseAsync instead.
            if (ownedMods is null && preparedMods is null) SafeFiles.RequireSpace(root, SafeFiles.Size(source) + (mods is null ? 0 : SafeFiles.Size(mods)) + backupBytes + 1024L * 1024L);
            var gameNext = Path.Combine(transactionRoot, "Game.next");
            progress?.Report(new OperationProgress("Basis vorbereiten", source));
            if (ownedMods is not null || preparedMods is not null)
                await SafeFiles.PrepareGameBaseAsync(source, gameNext, token, work.For("prepare"), backupBytes + (preparedMods?.Bytes ?? 0));
            else
                await SafeFiles.CopyTreeAsync(source, gameNext, p => !IsProtectedImport(p) && (mods is null && localMods is null || !IsModPath(p)), token, work.For("prepare"));
            if (mods is not null)
            {
                var modsTarget = Path.Combine(gameNext, "Mods");
                if (ownedMods is not null)
                {
                    progress?.Report(new OperationProgress("Geprüfte Mods übernehmen", modsTarget));
                    // The non-recursive Directory.Delete throws IOException if the folder is not
                    // empty, and that error goes to recovery.
                    if (Directory.Exists(modsTarget)) Directory.Delete(modsTarget);
                    ownedMods.TransferModsTo(modsTarget, token);
                    progress?.Report(new OperationProgress("Mods übernommen", modsTarget));
                    token.ThrowIfCancellationRequested();
                }
                else
                {
                    Directory.CreateDirectory(modsTarget);
                    await SafeFiles.CopyTreeAsync(mods, modsTarget, p => !IsProtectedImport(p), token, work.For("prepare"));
                }
            }
            work.Complete("prepare");
            if (preparedMods is not null) { await preparedMods.CopyAsync(gameNext, token, work.For("mods.copy")); work.Complete("mods.copy"); }
            // Phase "staged" means Game.next is complete, while the live Game and UserData are
            // still untouched.
            state.Journal.Phase = "staged"; WriteTransaction(transactionRoot, state);
            if (!SafeFiles.EnumerateFiles(gameNext).Any()) throw new RuntimeException("GameLayoutUnresolved", "Die Spielquelle enthält keine Dateien.");
            // For "local-" releases the staged copy is re-identified, so a game that changed
            // between identification and copy aborts the run.
            if (newGameRelease?.ReleaseId.StartsWith("local-", StringComparison.Ordinal) == true && ReadLocalGameRelease(gameNext).ReleaseId != newGameRelease.ReleaseId) throw new RuntimeException("SourceChangedDuringCopy", "Spielversion oder EXE änderte sich während der lokalen Bereitstellung.");
            if (template is not null)
            {
                RuntimePathPreflight.CheckTree(template, Path.Combine(root, "UserData"), token, p => !IsProtectedImport(p)).EnsureCompatible(progress);
                work.For("config").Report(new OperationProgress("Konfiguration vorbereiten", template));
                // Config is staged before the template is copied into Template.next. Both stay
                // inside .transaction until commit.
                await StageConfigAsync(root, transactionRoot, template, rules, preserveSettings, state, token);
                await SafeFiles.CopyTreeAsync(template, Path.Combine(transactionRoot, "Template.next"), p => !IsProtectedImport(p), token, work.For("config"));
                work.Complete("config");
            }
            ownedMods?.Dispose();
            state.Journal.Phase = "verified"; WriteTransaction(transactionRoot, state);
            // The phase becomes "backedUp" even when no backup was requested, so recovery sees one
            // ordered phase sequence.
            if (shouldBackUp) { work.For("backup").Report(new OperationProgress("Sicherung vorbereiten", root)); await BackupLockedAsync(old, true, token, work.For("backup")); work.Complete("backup"); }
            state.Journal.Phase = "backedUp"; WriteTransaction(transactionRoot, state);
            token.ThrowIfCancellationRequested();
            // The staged tree is checked again against the real Game path just before the swap.
            RuntimePathPreflight.CheckTree(gameNext, Path.Combine(root, "Game"), token).EnsureCompatible(progress);
            // Local mod sources are verified after copying, so a source that changed during the
            // copy fails before activation.
            if (preparedMods is not null) { await preparedMods.VerifySourcesAsync(token, work.For("mods.verify")); work.Complete("mods.verify"); }
            EnsureQuiet(old);
            work.For("activate").Report(new OperationProgress("Profil aktivieren", root));
            // The phases around the move tell recovery whether Game.previous holds the old game.
            if (state.HadGame)
            {
                state.Journal.Phase = "movingOld"; WriteTransaction(transactionRoot, state);
                await MoveFirstForActivationAsync(old, Path.Combine(root, "Game"), Path.Combine(transactionRoot, "Game.previous"), token, progress);
                state.Journal.Phase = "oldMoved"; WriteTransaction(transactionRoot, state);
            }
            state.Journal.Phase = "activatingNew"; WriteTransaction(transactionRoot, state);
            progress?.Report(new OperationProgress("Vorbereiteten Spielordner aktivieren", gameNext));
            if (!state.HadGame) await MoveFirstForActivationAsync(old, gameNext, Path.Combine(root, "Game"), token, progress);
            else { try { Directory.Move(gameNext, Path.Combine(root, "Game")); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new RuntimeException("ActivationFailed", $"Vorbereiteten Spielordner aktivieren: {gameNext} → {Path.Combine(root, "Game")}; Windows {ex.HResult & 0xffff}: {ex.Message}", ex); } }
            state.Journal.Phase = "newActivated"; WriteTransaction(transactionRoot, state);
            // Config is committed after the new game is live. Recovery restores config files for
            // the phases "oldMoved" through "newActivated".
            CommitConfig(root, transactionRoot, state);
            // With a new template, the old one moves to Template.previous (if it existed) and the
            // staged one takes its place.
            if (state.HasTemplate) { if (state.HadTemplate) Directory.Move(Path.Combine(root, "OfficialConfigTemplate"), Path.Combine(transactionRoot, "Template.previous")); Directory.Move(Path.Combine(transactionRoot, "Template.next"), Path.Combine(root, "OfficialConfigTemplate")); }
            if (state.NewModpack is not null) AtomicJson.Write(Path.Combine(root, "installed-modpack.json"), state.NewModpack);
            if (state.NewGameRelease is not null) AtomicJson.Write(Path.Combine(root, "game-release.json"), state.NewGameRelease);
            // If a crash happens after Save but before "committed" is written, recovery still
            // rolls back and saves the old profile again.
            Save(next); state.Journal.Phase = "committed"; WriteTransaction(transactionRoot, state);
            work.Complete("activate");
            work.For("cleanup").Report(new OperationProgress("Alten Bestand bereinigen", transactionRoot));
            // Deleting .transaction is what marks the operation as finished. A later call would
            // otherwise stop with RecoveryRequired.
            SafeFiles.DeleteTree(transactionRoot); work.Complete("cleanup");
        }
        catch (Exception ex)
        {
            // The phase is captured for the error message, before the rollback runs.
            var phase = state.Journal.Phase;
            try
            {
                RecoverLocked(old);
            }
            catch (Exception recoveryFailure)
            {
                // When rollback also fails, both exceptions are kept together in an
                // AggregateException.
                throw new RuntimeException("RecoveryFailed",
                    $"Phase {phase}, Ziel {root}: {ex.Message} (HRESULT 0x{ex.HResult:X8}). Wiederherstellung ebenfalls fehlgeschlagen: {recoveryFailure.Message}",
                    new AggregateException(ex, recoveryFailure));
            }
            // Callers see plain cancellation only after a successful rollback.
            if (ex is OperationCanceledException) throw;
            throw new RuntimeException("ProfileTransactionFailed",
                $"Phase {phase}, Ziel {root}: {ex.Message} (HRESULT 0x{ex.HResult:X8})", ex);
        }
    }

    /// <summary>
    /// Matches whole path segments case-insensitively after turning backslashes into slashes.
    /// "Mods/X/Saves/a" matches, "SavesOld/a" does not.
    /// </summary>
    internal static bool IsProtectedImport(string relative) =>
        relative.Replace('\\', '/').Split('/').Any(s =>
            s.Equals("Saves", StringComparison.OrdinalIgnoreCase) || s.Equals("AGENTS.md", StringComparison.OrdinalIgnoreCase)
            || s.Equals("CLAUDE.md", StringComparison.OrdinalIgnoreCase) || s.Equals(".codex", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first segment counts. "Mods/A" is a mod path, "Data/Mods/A" is not.
    /// </summary>
    internal static bool IsModPath(string relative) =>
        relative.Replace('\\', '/').Split('/')[0].Equals("Mods", StringComparison.OrdinalIgnoreCase);

    private static async Task StageConfigAsync(string root, string transactionRoot, string template, IReadOnlyList<ConfigRule> rules, bool preserveSettings, TransactionState state, CancellationToken token)
    {
        // When personal game settings exist, rules for Config/Prefs.xml are dropped so those
        // settings stay unchanged.
        if (PersonalGameSettings.HasState(root))
            rules = rules.Where(r => !r.Path.Replace('\\', '/').Equals("Config/Prefs.xml", StringComparison.OrdinalIgnoreCase)).ToList();
        var userData = Path.Combine(root, "UserData");
        var staged = Path.Combine(transactionRoot, "Config.next");
        var previous = Path.Combine(transactionRoot, "Config.previous");
        Directory.CreateDirectory(staged); Directory.CreateDirectory(previous);
        // Rules in "personal" or "exclude" mode get no copies, but the full rule list still goes
        // to ConfigRules.Apply.
        foreach (var rule in rules.Where(r => r.Mode is not "personal" and not "exclude"))
        {
            // Resolve runs before the Saves check, so it must be safe to call on any rule path.
            var current = SafeFiles.Resolve(userData, rule.Path);
            if (rule.Path.Replace('\\', '/').Split('/').Any(s => s.Equals("Saves", StringComparison.OrdinalIgnoreCase))) throw new RuntimeException("UserDataProtected", "Saves dürfen nicht durch Regeln verändert werden.");
            // A duplicate path throws instead of overwriting the first copy.
            if (state.ConfigFiles.Contains(rule.Path)) throw new RuntimeException("ConfigRuleDuplicate", "Doppelte Konfigurationsregel.");
            state.ConfigFiles.Add(rule.Path);
            // An existing file is copied both as the base to edit (Config.next) and as the
            // rollback copy (Config.previous). Files that do not exist yet are not recorded in
            // ExistingConfigFiles, so recovery deletes them instead of restoring them.
            if (File.Exists(current)) { var destination = SafeFiles.Resolve(staged, rule.Path); var backup = SafeFiles.Resolve(previous, rule.Path); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Copy(current, destination); File.Copy(current, backup); state.ExistingConfigFiles.Add(rule.Path); }
        }
        // The list of touched files is stored in the journal before Apply changes anything.
        WriteTransaction(transactionRoot, state);
        // The token passed to Task.Run only stops Apply from starting. It does not cancel Apply
        // once it is running.
        await Task.Run(() => ConfigRules.Apply(staged, template, rules, preserveSettings), token);
    }

    private static void CommitConfig(string root, string transactionRoot, TransactionState state)
    {
        // Paths without a staged file are skipped, so rules that produce no output leave UserData
        // unchanged.
        foreach (var relative in state.ConfigFiles)
        {
            var source = SafeFiles.Resolve(Path.Combine(transactionRoot, "Config.next"), relative);
            if (!File.Exists(source)) continue;
            var destination = SafeFiles.Resolve(Path.Combine(root, "UserData"), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Each file is written to a temporary name with the journal id and then moved over the
            // target. Recovery deletes any leftover temporary file with the same suffix.
            var temp = destination + ".telsatec-next-" + state.Journal.Id;
            File.Copy(source, temp, true); File.Move(temp, destination, true);
        }
    }

    /// <summary>
    /// Runs a config-only transaction through the same journal. HadGame is true and no
    /// Game.previous is created, so recovery leaves the Game folder alone. No template or metadata
    /// fields are set, so those are not touched either.
    /// </summary>
    private async Task PrepareOfficialConfigLockedAsync(Profile profile, ModpackRelease release, string template, CancellationToken token, bool personalPrefs = false)
    {
        var root = RequireRoot(profile);
        var transaction = Path.Combine(root, ".transaction"); Directory.CreateDirectory(transaction);
        var state = new TransactionState { OldProfile = Copy(profile), NewProfile = Copy(profile), HadGame = true, Journal = new OperationJournal { Id = Guid.NewGuid().ToString("N"), Operation = "updateModpack", TargetId = profile.Id, ExpectedRevision = profile.Revision, CreatedUtc = DateTimeOffset.UtcNow, Phase = "planned" } };
        WriteTransaction(transaction, state);
        try
        {
            var rules = personalPrefs
                ? release.ConfigRules.Where(r => !r.Path.Replace('\\', '/').Equals("Config/Prefs.xml", StringComparison.OrdinalIgnoreCase)).ToList()
                : release.ConfigRules;
            await StageConfigAsync(root, transaction, template, rules, false, state, token);
            token.ThrowIfCancellationRequested();
            // The phase jumps straight to "oldMoved" so that a failure during the commit restores
            // UserData from Config.previous.
            state.Journal.Phase = "oldMoved"; WriteTransaction(transaction, state);
            CommitConfig(root, transaction, state);
            state.Journal.Phase = "committed"; WriteTransaction(transaction, state);
            SafeFiles.DeleteTree(transaction);
        }
        catch { RecoverLocked(profile); throw; }
    }

    /// <summary>
    /// AtomicJson.Write replaces journal.json as a whole, stamped with the current UpdatedUtc.
    /// </summary>
    private static void WriteTransaction(string root, TransactionState state) { state.Journal.UpdatedUtc = DateTimeOffset.UtcNow; AtomicJson.Write(Path.Combine(root, "journal.json"), state); }

    public void Recover(Profile profile)
    {
        // The lock is held for the whole recovery.
        using var _ = Lock(profile);
        RecoverLocked(profile);
    }

    private void RecoverLocked(Profile profile)
    {
        // Recovery runs in order: the template transfer, then any restore journal, then the
        // transaction journal.
        RecoverTemplateTransferLocked(profile);
        var root = RequireRoot(profile); var transaction = Path.Combine(root, ".transaction");
        RecoverRestore(root, profile.Id);
        if (!Directory.Exists(transaction)) return;
        // Without a journal the phase is unknown, so all files are kept for manual review.
        var journalPath = Path.Combine(transaction, "journal.json"); if (!File.Exists(journalPath)) throw new RuntimeException("RecoveryRequired", "Transaktionsjournal fehlt; Dateien wurden zur manuellen Prüfung erhalten.");
        SafeFiles.RejectLinks(transaction);
        var state = AtomicJson.Read<TransactionState>(journalPath);
        // The journal must name this profile and library in the target, old profile and new
        // profile. Config paths with a protected segment are refused, so recovery never deletes or
        // overwrites under Saves.
        if (state.Journal.TargetId != profile.Id || state.OldProfile.Id != profile.Id || state.OldProfile.LibraryId != profile.LibraryId || state.NewProfile.Id != profile.Id || state.NewProfile.LibraryId != profile.LibraryId || state.ConfigFiles.Any(IsProtectedImport)) throw new RuntimeException("RecoveryRequired", "Transaktionsidentität oder Konfigurationsgrenze stimmt nicht überein.");
        if (state.Journal.Phase != "committed")
        {
            var previous = Path.Combine(transaction, "Game.previous"); var game = Path.Combine(root, "Game");
            // If Game.previous exists, it replaces whatever Game holds. For a first install that
            // reached "oldMoved" or later, the new Game is deleted. In "planned", "staged",
            // "verified" or "backedUp" the live Game is left as is.
            if (Directory.Exists(previous)) { if (Directory.Exists(game)) SafeFiles.DeleteTree(game); Directory.Move(previous, game); } else if (!state.HadGame && state.Journal.Phase is "oldMoved" or "activatingNew" or "newActivated" && Directory.Exists(game)) SafeFiles.DeleteTree(game);
            // Restoring in these phases is harmless even before CommitConfig has run, because the
            // backups equal the current files.
            if (state.Journal.Phase is "oldMoved" or "activatingNew" or "newActivated")
                foreach (var relative in state.ConfigFiles)
                {
                    var destination = SafeFiles.Resolve(Path.Combine(root, "UserData"), relative);
                    if (state.ExistingConfigFiles.Contains(relative))
                    {
                        var backup = SafeFiles.Resolve(Path.Combine(transaction, "Config.previous"), relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.Copy(backup, destination, true);
                    }
                    else if (File.Exists(destination)) File.Delete(destination);
                    var orphan = destination + ".telsatec-next-" + state.Journal.Id; if (File.Exists(orphan)) File.Delete(orphan);
                }
            var previousTemplate = Path.Combine(transaction, "Template.previous");
            var template = Path.Combine(root, "OfficialConfigTemplate");
            if (Directory.Exists(previousTemplate)) { if (Directory.Exists(template)) SafeFiles.DeleteTree(template); Directory.Move(previousTemplate, template); }
            else if (state.HasTemplate && !state.HadTemplate && state.Journal.Phase is "oldMoved" or "activatingNew" or "newActivated" && Directory.Exists(template)) SafeFiles.DeleteTree(template);
            var modpackPath = Path.Combine(root, "installed-modpack.json");
            // Metadata is rolled back in every unfinished phase: the old file is written back, or
            // the new file is deleted.
            if (state.OldModpack is not null) AtomicJson.Write(modpackPath, state.OldModpack);
            else if (state.NewModpack is not null && File.Exists(modpackPath)) File.Delete(modpackPath);
            var gameReleasePath = Path.Combine(root, "game-release.json");
            if (state.OldGameRelease is not null) AtomicJson.Write(gameReleasePath, state.OldGameRelease);
            else if (state.NewGameRelease is not null && File.Exists(gameReleasePath)) File.Delete(gameReleasePath);
            // The old profile is saved and copied into the caller's object, so both match the
            // files on disk.
            Save(state.OldProfile);
            UpdateCaller(profile, state.OldProfile);
        }
        else
        {
            // A committed transaction keeps its files, and the caller only receives the new
            // profile.
            UpdateCaller(profile, state.NewProfile);
        }
        SafeFiles.DeleteTree(transaction);
    }

    private static void RecoverRestore(string root, string profileId)
    {
        var journalPath = Path.Combine(root, "restore-journal.json");
        if (!File.Exists(journalPath)) return;
        // GetProperty throws when "profileId" is missing, so a damaged restore journal stops
        // recovery.
        using var document = JsonDocument.Parse(File.ReadAllBytes(journalPath));
        if (document.RootElement.GetProperty("profileId").GetString() != profileId) throw new RuntimeException("RecoveryRequired", "Wiederherstellungsidentität stimmt nicht.");
        var userData = Path.Combine(root, "UserData"); var rescue = Path.Combine(root, "UserData.restore-rescue"); var next = Path.Combine(root, "UserData.restore-next");
        // If UserData is missing, the rescue copy becomes UserData again. Otherwise the rescue
        // copy and the staged folder are discarded.
        if (!Directory.Exists(userData) && Directory.Exists(rescue)) Directory.Move(rescue, userData);
        if (!Directory.Exists(userData)) throw new RuntimeException("RecoveryRequired", "Persönliche Daten müssen manuell wiederhergestellt werden.");
        if (Directory.Exists(rescue)) SafeFiles.DeleteTree(rescue);
        if (Directory.Exists(next)) SafeFiles.DeleteTree(next);
        File.Delete(journalPath);
    }
}
