/*
 * Provisions profiles from a local game tree, detects the active multiplayer mod, reads and saves
 * settings, removes mods, registers external executables, checks profile processes, and lists,
 * removes and updates base installations kept in libraries. Profile changes take the profile lock,
 * then run RecoverLocked and Current before editing, and raise Revision before saving. Base
 * installations are checked against their library and their installation.json before use. Removal
 * renames a directory to a ".deleting" name before deleting it, and listing skips such names.
 * External installations are kept in external.json under the state root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// Local mod sources and a mod source tree cannot both be given. The release is read and its
    /// game line and RID checked before the profile lock is taken, so a mismatch fails without
    /// locking. Edits go to the copy next, with Revision raised. UpdateCaller runs only after
    /// ReplaceAsync returns without throwing.
    /// </summary>
    public async Task ProvisionLocalAsync(Profile profile, string gameSourceRoot, string? modSourceRoot, string configTemplateRoot, IReadOnlyList<ConfigRule> rules, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null, bool createAutomaticBackup = true, IReadOnlyList<LocalModSource>? localMods = null)
    {
        if (localMods != null && modSourceRoot != null) throw new ArgumentException("Projektmodquellen und ein Modquellbaum können nicht gleichzeitig übergeben werden.");
        // ToArray snapshots the caller's list, so later changes to it do not affect this
        // operation.
        localMods = localMods?.ToArray(); cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new OperationProgress("Lokale Spielquelle prüfen", gameSourceRoot));
        var release = ReadLocalGameRelease(gameSourceRoot);
        if (release.GameLine != profile.GameLine || release.Rid != profile.Rid) throw new RuntimeException("GameLineMismatch", "Tatsächliche lokale Spiellinie oder Architektur passt nicht zum Testprofil.");
        using var handle = Lock(profile);
        RecoverLocked(profile); Current(profile);
        var next = Copy(profile); next.InstalledGameReleaseId = release.ReleaseId; next.InstalledGameBuild = release.Build; next.InstallationState = "installed"; next.Revision++;
        await ReplaceAsync(profile, next, gameSourceRoot, modSourceRoot, configTemplateRoot, rules, true, cancellationToken, newGameRelease: release, progress: progress, createAutomaticBackup: createAutomaticBackup, localMods: localMods);
        UpdateCaller(profile, next);
    }
    /// <summary>
    /// IO, access, XML and invalid-operation failures give false instead of propagating.
    /// </summary>
    public bool HasActiveMultiplayer(Profile profile)
    {
        try { return FindActiveMultiplayer(profile) != null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidOperationException) { return false; }
    }
    /// <summary>
    /// The same failure set yields a capability with both flags false and a message telling the
    /// user to connect in the game.
    /// </summary>
    public MultiplayerCapability InspectMultiplayer(Profile profile)
    {
        try { var package = FindActiveMultiplayer(profile); return package == null ? new(false, false, "Der Multiplayer-Mod ist in diesem Profil nicht eindeutig aktiv.") : MultiplayerJoin.Inspect(package, profile.GameLine); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidOperationException) { return new(false, false, "Multiplayer-Konfiguration oder Dateien konnten nicht eindeutig geprüft werden. Im Spiel verbinden."); }
    }
    /// <summary>
    /// Returns a mod folder only when the match is unambiguous: the package id is listed exactly
    /// once in activeMods, and exactly one folder under Game/Mods declares it. Two folders both
    /// declaring it give null. Vanilla profiles return null without touching the disk.
    /// </summary>
    private string? FindActiveMultiplayer(Profile profile)
    {
        if (profile.Type == "vanilla") return null;
        var root = RequireRoot(profile); var modsConfig = SafeFiles.Resolve(root, "UserData/Config/ModsConfig.xml");
        if (!File.Exists(modsConfig)) return null;
        var active = ConfigRules.ReadXml(modsConfig).Root?.Element("activeMods")?.Elements("li").Select(e => e.Value.Trim()).ToArray() ?? [];
        // A duplicated entry in ModsConfig counts as ambiguous, not active.
        if (active.Count(id => id.Equals("rwmt.multiplayer", StringComparison.OrdinalIgnoreCase)) != 1) return null;
        var mods = SafeFiles.Resolve(root, "Game/Mods"); if (!Directory.Exists(mods)) return null;
        var matches = new List<string>();
        foreach (var folder in Directory.EnumerateDirectories(mods))
        {
            var about = SafeFiles.Resolve(folder, "About/About.xml"); if (!File.Exists(about)) continue;
            // Matching on LocalName ignores namespaces and case. The one-element pattern below
            // rejects an About.xml that has two packageId elements.
            var packages = ConfigRules.ReadXml(about).Root?.Elements().Where(e => e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (packages is [{ } package] && package.Value.Trim().Equals("rwmt.multiplayer", StringComparison.OrdinalIgnoreCase)) matches.Add(folder);
        }
        return matches.Count == 1 ? matches[0] : null;
    }
    /// <summary>
    /// Both methods run on the thread pool under the profile lock. Cancellation is checked only
    /// before the read or save starts.
    /// </summary>
    public Task<GameSettingsSnapshot> ReadPersonalSettingsAsync(Profile profile, CancellationToken token = default, GameSettingsValues? defaults = null) => Task.Run(() => { using var _ = Lock(profile); token.ThrowIfCancellationRequested(); return PersonalGameSettings.Read(RequireRoot(profile), defaults); }, token);
    public Task SavePersonalSettingsAsync(Profile profile, GameSettingsSnapshot expected, GameSettingsValues values, CancellationToken token = default) => Task.Run(() => { using var _ = Lock(profile); token.ThrowIfCancellationRequested(); PersonalGameSettings.Save(RequireRoot(profile), expected, values); }, token);
    public void SaveProfileSettings(Profile profile, string name, BackupPolicy policy)
    {
        // The retention count must be between 1 and 100 inclusive. A whitespace-only name is
        // rejected, and other names are stored trimmed.
        if (string.IsNullOrWhiteSpace(name) || policy is { AutomaticRetentionCount: < 1 or > 100 }) throw new ArgumentException("Profilname oder Sicherungsanzahl ist ungültig.");
        using var handle = Lock(profile); RecoverLocked(profile); Current(profile);
        profile.Name = name.Trim(); profile.BackupPolicy = policy; profile.Revision++; Save(profile);
    }
    /// <summary>
    /// Runs synchronously and returns a completed task. Only personal profiles are allowed, and
    /// only one mod folder is removed at a time. The folder must have About.xml with a single
    /// packageId; several packageId elements make SingleOrDefault throw. A missing id, or an id
    /// starting with "ludeon.rimworld", is refused. The ModsConfig entries are removed before the
    /// folder is deleted.
    /// </summary>
    public Task RemoveModAsync(Profile profile, string folder, bool removeFromModsConfig = false, CancellationToken cancellationToken = default)
    {
        RequirePersonal(profile);
        using var handle = Lock(profile); RecoverLocked(profile); Current(profile); cancellationToken.ThrowIfCancellationRequested();
        // Separators are refused outright so the name stays one folder segment, in addition to the
        // check SafeFiles.Resolve applies.
        if (folder.Contains('/') || folder.Contains('\\')) throw new RuntimeException("ModPathRejected", "Nur ein einzelner Modordner kann entfernt werden.");
        var root = RequireRoot(profile); var target = SafeFiles.Resolve(Path.Combine(root, "Game", "Mods"), folder);
        var about = Path.Combine(target, "About", "About.xml");
        if (!File.Exists(about)) throw new RuntimeException("AmbiguousModIdentity", "Modmetadaten fehlen.");
        var document = ConfigRules.ReadXml(about);
        var id = document.Root?.Elements().SingleOrDefault(e => e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase))?.Value.Trim();
        if (id is null || id.StartsWith("ludeon.rimworld", StringComparison.OrdinalIgnoreCase)) throw new RuntimeException("BaseComponentProtected", "Spiel- und DLC-Komponenten dürfen nicht als lokale Mods entfernt werden.");
        var modsConfig = Path.Combine(root, "UserData", "Config", "ModsConfig.xml");
        if (removeFromModsConfig && File.Exists(modsConfig))
        {
            var xml = ConfigRules.ReadXml(modsConfig);
            // ToList materializes the matches before Remove, so the tree is not changed while it
            // is being enumerated. Every case-insensitive match is removed, duplicates included.
            foreach (var entry in xml.Descendants("activeMods").Elements("li").Where(e => e.Value.Trim().Equals(id, StringComparison.OrdinalIgnoreCase)).ToList()) entry.Remove();
            // DisableFormatting writes the file without added indentation.
            xml.Save(modsConfig, SaveOptions.DisableFormatting);
        }
        SafeFiles.DeleteTree(target); profile.Revision++; Save(profile);
        return Task.CompletedTask;
    }
    private static void RequirePersonal(Profile profile) { if (profile.Type != "personal") throw new RuntimeException("OfficialProfileProtected", "Mods können nur in einer eigenen persönlichen Kopie bearbeitet werden."); }
    /// <summary>
    /// A missing external.json yields an empty list rather than an error.
    /// </summary>
    public IReadOnlyList<ExternalInstallation> ListExternalInstallations() => File.Exists(Path.Combine(stateRoot, "external.json")) ? AtomicJson.Read<List<ExternalInstallation>>(Path.Combine(stateRoot, "external.json")) : new List<ExternalInstallation>();
    public ExternalInstallation RegisterExternal(string executablePath, string name)
    {
        // Canonicalizing first lets different spellings of the same executable path match the
        // existing entry.
        executablePath = SafeFiles.Canonical(executablePath); if (!File.Exists(executablePath) || string.IsNullOrWhiteSpace(name)) throw new RuntimeException("ExecutableMissing", "Externe Spieldatei oder Name fehlt.");
        var list = ListExternalInstallations().ToList();
        // A path that is already registered returns the stored entry unchanged, and the new name
        // is ignored.
        var existing = list.FirstOrDefault(e => string.Equals(e.ExecutablePath, executablePath, SafeFiles.PathComparison)); if (existing != null) return existing;
        // The id is a GUID in "N" format: 32 hex digits without hyphens.
        var item = new ExternalInstallation(Guid.NewGuid().ToString("N"), name, executablePath); list.Add(item); AtomicJson.Write(Path.Combine(stateRoot, "external.json"), list); return item;
    }
    public void StartExternal(string id)
    {
        // Single throws when the id is unknown or registered twice.
        var item = ListExternalInstallations().Single(e => e.Id == id);
        // The working directory is the executable's folder. Disposing the Process object only
        // releases the handle; the started game keeps running.
        Process.Start(new ProcessStartInfo(item.ExecutablePath) { WorkingDirectory = Path.GetDirectoryName(item.ExecutablePath), UseShellExecute = false })?.Dispose();
    }
    /// <summary>
    /// Six built-in servers, each on port 30502. Only "home-server" uses the "internet" transport;
    /// all others use "vpn".
    /// </summary>
    public static IReadOnlyList<Server> DefaultServers() => new[] { ("home-server", "Home Server", "home.example"), ("host-a", "HOST-A", "203.0.113.10"), ("host-b", "HOST-B", "203.0.113.11"), ("host-c", "HOST-C", "203.0.113.12"), ("host-d", "HOST-D", "203.0.113.13"), ("host-e", "HOST-E", "203.0.113.14") }.Select(s => new Server { Id = s.Item1, Name = s.Item2, Host = s.Item3, Port = 30502, Transport = s.Item1 == "home-server" ? "internet" : "vpn" }).ToList();
    public ProfileProcessStatus InspectProfileProcesses(Profile profile)
    {
        // Only processes under the profile's Game directory are captured. GameRunning is true if
        // any of them is not a crash handler, and crash handlers are counted separately.
        var processes = profileProcesses.Capture(Path.Combine(RequireRoot(profile), "Game"));
        return new(processes.Any(p => !p.CrashHandler), processes.Count(p => p.CrashHandler));
    }
    /// <summary>
    /// A running game is an error. With no crash handlers the method returns without taking a
    /// lease. Otherwise it reconciles the crash handlers against the profile's sessions while
    /// holding the lease, then calls EnsureQuiet.
    /// </summary>
    public async Task PrepareProfileProcessesAsync(Profile profile, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        var status = InspectProfileProcesses(profile);
        if (status.GameRunning) throw new RuntimeException("ProfileRunning", "Dieses Profil läuft bereits. Bitte die laufende Spielsitzung verwenden.");
        if (status.CrashHandlers == 0) return;
        using var lease = AcquireProfileLease(profile, false);
        await ReconcileCrashHandlersLockedAsync(profile, cancellationToken, progress);
        EnsureQuiet(profile);
    }
    /// <summary>
    /// The "Locked" suffix means callers hold the profile lease. The reconciled count is returned
    /// but PrepareProfileProcessesAsync discards it.
    /// </summary>
    private Task<int> ReconcileCrashHandlersLockedAsync(Profile profile, CancellationToken token, IProgress<OperationProgress>? progress = null)
        => profileProcesses.ReconcileAsync(Path.Combine(RequireRoot(profile), "Game"), ListSessions(profile), token, progress);
    public IReadOnlyList<BaseInstallation> ListInstallations()
    {
        var result = new List<BaseInstallation>();
        // Libraries that are unavailable or pending removal are skipped entirely.
        foreach (var library in Libraries.List().Where(l => Libraries.IsAvailable(l) && !IsLibraryRemovalPending(l.Id)))
        {
            var root = Path.Combine(library.RootPath, "Installations");
            if (!Directory.Exists(root)) continue;
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                SafeFiles.RejectLinks(directory);
                // Skips in-progress ".next" directories and ".deleting" directories left by
                // RemoveInstallationAsync.
                if (directory.EndsWith(".next", StringComparison.Ordinal) || directory.EndsWith(".deleting", StringComparison.Ordinal)) continue;
                var metadata = Path.Combine(directory, "installation.json"); if (!File.Exists(metadata)) continue;
                var installation = AtomicJson.Read<BaseInstallation>(metadata);
                // Metadata that points at a different directory fails the whole listing instead of
                // being skipped.
                if (!string.Equals(RequireInstallationRoot(installation), SafeFiles.Canonical(directory), SafeFiles.PathComparison))
                    throw new RuntimeException("OwnershipInvalid", "Ungültige Basisinstallation.");
                result.Add(installation);
            }
        }
        return result;
    }
    /// <summary>
    /// Id must be relative, a single segment, and equal to ReleaseId. The registered Root must
    /// canonically equal &lt;library&gt;/Installations/&lt;Id&gt;/Game. The stored
    /// installation.json must equal the given record. Returns the installation directory, not its
    /// Game subfolder.
    /// </summary>
    private string RequireInstallationRoot(BaseInstallation installation)
    {
        var library = Libraries.Require(installation.LibraryId);
        SafeFiles.ValidateRelative(installation.Id);
        if (installation.Id.Contains('/') || installation.Id.Contains('\\') || installation.Id != installation.ReleaseId)
            throw new RuntimeException("OwnershipInvalid", "Basisidentität stimmt nicht überein.");
        var installationRoot = SafeFiles.Resolve(library.RootPath, "Installations/" + installation.Id);
        if (!string.Equals(SafeFiles.Canonical(Path.Combine(installationRoot, "Game")),
            SafeFiles.Canonical(installation.Root), SafeFiles.PathComparison))
            throw new RuntimeException("OwnershipInvalid", "Basis liegt außerhalb ihrer registrierten Bibliothek.");
        var metadata = Path.Combine(installationRoot, "installation.json");
        if (!File.Exists(metadata) || AtomicJson.Read<BaseInstallation>(metadata) != installation)
            throw new RuntimeException("OwnershipInvalid", "Basisinstallation hat keine passenden Eigentumsmetadaten.");
        return installationRoot;
    }
    private IDisposable InstallationLock(BaseInstallation installation, bool exclusive)
    {
        var library = Libraries.Require(installation.LibraryId);
        SafeFiles.ValidateRelative(installation.Id);
        // The lock file sits beside the installation directory as "<Id>.lock", not inside it.
        var path = SafeFiles.Resolve(library.RootPath, "Installations/" + installation.Id + ".lock");
        var usage = Libraries.AcquireUse(library.Id, false);
        // Exclusive mode opens with FileShare.None, so it fails while any other handle is open.
        // Shared mode opens with ReadWrite, so it fails while an exclusive holder exists.
        try { return new ProfileLease(usage, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                exclusive ? FileShare.None : FileShare.ReadWrite), null); }
        catch (IOException ex) { usage.Dispose(); throw new RuntimeException("InstallationBusy", "Die Basisinstallation wird gerade kopiert oder geändert.", ex); }
    }
    public Task RemoveInstallationAsync(BaseInstallation installation, bool confirmed, CancellationToken cancellationToken = default)
    {
        if (!confirmed) throw new RuntimeException("ConfirmationRequired", "Entfernen der Basisinstallation muss bestätigt werden.");
        using var _ = InstallationLock(installation, true);
        var root = RequireInstallationRoot(installation);
        cancellationToken.ThrowIfCancellationRequested();
        // The plan is written inside the directory before the move, so it travels with the tree
        // being deleted.
        AtomicJson.Write(Path.Combine(root, "delete-plan.json"), new { plan = "removeOwnedBase", installation.Id, installation.LibraryId, installation.ReleaseId, preserves = "Alle Profile, UserData, Saves und Backups" });
        // The unique ".deleting" name keeps ListInstallations from returning the tree even if
        // DeleteTree is interrupted.
        var deleting = root + "." + Guid.NewGuid().ToString("N") + ".deleting"; Directory.Move(root, deleting); SafeFiles.DeleteTree(deleting);
        return Task.CompletedTask;
    }
    public async Task UpdateInstallationsAsync(CatalogClient distribution, Catalog catalog, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        // Installations are grouped by library, game line and RID. Each group whose line and RID
        // the catalog lists gets the catalog base installed, then loses every other installation
        // in the group.
        foreach (var group in ListInstallations().GroupBy(i => (i.LibraryId, i.GameLine, i.Rid)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // SingleOrDefault throws if the catalog lists the same line and RID twice.
            var game = catalog.Games.SingleOrDefault(g => g.Line == group.Key.GameLine && g.Rid == group.Key.Rid);
            if (game is null) continue;
            var current = await InstallBaseAsync(Libraries.Require(group.Key.LibraryId), distribution, game, cancellationToken, progress);
            // This check runs after the install. Example: existing builds 3 and 5 with catalog
            // build 4 throws, so neither old base is removed. Groups handled earlier stay updated.
            if (group.Any(old => old.Build > current.Build)) throw new RuntimeException("GameDowngradeRejected", "Katalog würde eine vorhandene Basis auf einen älteren Build zurücksetzen.");
            foreach (var old in group.Where(i => i.Id != current.Id)) await RemoveInstallationAsync(old, true, cancellationToken);
        }
    }
}
