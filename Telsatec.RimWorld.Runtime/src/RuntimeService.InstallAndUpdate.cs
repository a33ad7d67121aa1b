/*
 * Installs shared base game releases into a library and builds or updates profiles from them, with
 * optional modpack releases applied on top. InstallBaseAsync pulls each component archive through
 * the distribution cache, extracts it into a staging directory beside the target, writes
 * installation.json and game-release.json there, and renames the stage into place. An existing
 * target is validated and returned instead. The profile methods take the profile lock, ensure the
 * base exists, then either copy the game into the profile or install the pack. When the game must
 * also be provisioned, the pack install receives the base root and release.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Xml.XPath;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    public LibraryRegistry Libraries { get; }

    internal TimeSpan ActivationRetryWindow { get; set; } = TimeSpan.FromSeconds(30);

    private readonly ProfileProcessReconciler profileProcesses = new(new SystemProfileProcesses(), null);

    public int SessionRetentionCount { get; set; } = 5;

    /// <summary>
    /// 500L * 1024 * 1024 is 524,288,000 bytes; the long literal keeps the product from being
    /// computed in int.
    /// </summary>
    public long SessionHistoryMaximumBytes { get; set; } = 500L * 1024 * 1024;

    public IReadOnlyList<string> DiagnosticSecrets { get; set; } = [];

    private readonly ConcurrentDictionary<string, TemplateDefinitionContext> templateDefinitions = new();

    public RuntimeService(string stateRoot)
    {
        // The root is canonicalized before it is created, so the registry and every later path are
        // resolved against the same normalized path.
        this.stateRoot = SafeFiles.Canonical(stateRoot);
        Directory.CreateDirectory(this.stateRoot);
        Libraries = new LibraryRegistry(this.stateRoot);
    }

    public async Task<BaseInstallation> InstallBaseAsync(Library library, CatalogClient distribution,
        CatalogGame offer, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        // The library use is held for the whole install, and the record is then re-read so later
        // paths use the registry's current root rather than the caller's copy.
        using var libraryUse = Libraries.AcquireUse(library.Id);
        library = Libraries.Require(library.Id);
        var release = await distribution.GetManifestAsync<GameRelease>(offer.Manifest, "gameRelease", cancellationToken);
        // The fetched manifest must describe exactly the offer that was chosen: same line, runtime
        // id and current release id.
        if (release.GameLine != offer.Line || release.Rid != offer.Rid || release.ReleaseId != offer.CurrentReleaseId)
            throw new RuntimeException("ManifestMismatch", "Spielmanifest und Katalog passen nicht zusammen.");
        // The release id becomes both a directory name and a lock file name, so it must be
        // relative and also a single segment without either slash kind.
        SafeFiles.ValidateRelative(release.ReleaseId);
        if (release.ReleaseId.Contains('/') || release.ReleaseId.Contains('\\'))
            throw new RuntimeException("ManifestInvalid", "Ungültige Releaseidentität.");
        var target = SafeFiles.Resolve(library.RootPath, "Installations/" + release.ReleaseId);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The lock file is opened with FileShare.None and held until return. A second install of
        // the same release in this library fails to open it while the first runs.
        using var handle = new FileStream(Path.Combine(Path.GetDirectoryName(target)!, release.ReleaseId + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The cache use is keyed per library and release and covers every component archive. It is
        // completed only on success paths, both the reuse return and the fresh install.
        using var cacheUse = await distribution.Cache.BeginUseAsync("base/" + library.Id + "/" + release.ReleaseId, release.Components.Select(c => c.Archive), cancellationToken);
        // A target that already exists is treated as finished and is reused only if its metadata
        // matches this release and library and the executable is present. Otherwise the call fails
        // with BaseInvalid rather than reinstalling.
        if (Directory.Exists(target))
        {
            var existing = AtomicJson.Read<BaseInstallation>(Path.Combine(target, "installation.json"));
            RequireInstallationRoot(existing);
            if (existing.ReleaseId != release.ReleaseId || existing.LibraryId != library.Id || !File.Exists(SafeFiles.Resolve(existing.Root, existing.ExecutableRelativePath)))
                throw new RuntimeException("BaseInvalid", "Vorhandene Basisinstallation ist unvollständig.");
            cacheUse.Complete();
            return existing;
        }
        // Each component gets three progress steps, followed by the activate and cleanup steps.
        // With two components the plan is 0.download, 0.extract, 0.copy, 1.download, 1.extract,
        // 1.copy, base.activate, base.cleanup: eight steps.
        var steps = release.Components.SelectMany((_, index) => new[] { $"{index}.download", $"{index}.extract", $"{index}.copy" }).Concat(["base.activate", "base.cleanup"]).ToArray();
        var work = new OperationPlanProgress(progress, steps);
        // The stage is a uniquely named sibling of the target, so the later Directory.Move is a
        // rename within the same parent directory.
        var stage = target + "." + Guid.NewGuid().ToString("N") + ".next";
        Directory.CreateDirectory(stage);
        try
        {
            // The required space is the sum of the declared unpacked sizes plus 1 MiB. For
            // components of 2 GiB and 1 GiB that is 3,222,274,048 bytes; checked makes an
            // overflowing sum throw instead of wrapping.
            SafeFiles.RequireSpace(stage, checked(release.Components.Sum(c => c.UnpackedSizeBytes) + 1048576));
            var gameRoot = Path.Combine(stage, "Game");
            Directory.CreateDirectory(gameRoot);
            var componentIds = new HashSet<string>(StringComparer.Ordinal);
            var componentIndex = 0;
            foreach (var component in release.Components)
            {
                var step = componentIndex++.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Component ids must be unique within the release, and only base and dlc kinds are
                // accepted.
                if (!componentIds.Add(component.Id) || component.Kind is not ("base" or "dlc")) throw new RuntimeException("ManifestInvalid", "Ungültige Spielkomponente.");
                progress?.Report(new OperationProgress("Spielkomponente herunterladen", component.Id));
                using (
                    var lease = await distribution.Cache.AcquireAsync(distribution.BaseUri, component.Archive, cancellationToken, work.For(step + ".download")))
                {
                    work.Complete(step + ".download");
                    var destination = Path.Combine(target, "Game");
                    // The compatibility check uses the final location under target/Game, because
                    // the stage becomes the target after the move.
                    if (!string.IsNullOrEmpty(component.TargetRelativePath) && component.TargetRelativePath != ".")
                        destination = SafeFiles.Resolve(destination, component.TargetRelativePath);
                    RuntimePathPreflight.CheckArchive(lease.Path, destination, component.StripPrefix,
                        cancellationToken).EnsureCompatible(progress);
                    var unpack = Path.Combine(stage, "component-" + Guid.NewGuid().ToString("N"));
                    // A declared unpacked size of zero or less falls back to a 100 GiB extraction
                    // cap.
                    await SafeFiles.ExtractZipAsync(lease.Path, unpack, component.UnpackedSizeBytes > 0 ? component.UnpackedSizeBytes : 100L * 1024 * 1024 * 1024, component.StripPrefix, cancellationToken, work.For(step + ".extract"));
                    work.Complete(step + ".extract");
                    // Files are placed under the stage's Game directory, optionally in a
                    // component-specific subfolder. The temporary unpack folder is deleted once
                    // its tree has been copied.
                    var destinationRoot = string.IsNullOrEmpty(component.TargetRelativePath) || component.TargetRelativePath == "."
                        ? gameRoot
                        : SafeFiles.Resolve(gameRoot, component.TargetRelativePath);
                    await SafeFiles.CopyTreeAsync(unpack, destinationRoot, null, cancellationToken, work.For(step + ".copy"));
                    SafeFiles.DeleteTree(unpack);
                    work.Complete(step + ".copy");
                }
            }
            // After all components are merged, the manifest's executable and mod root must both
            // exist, or nothing is activated.
            if (!File.Exists(SafeFiles.Resolve(gameRoot, release.ExecutableRelativePath)) || !Directory.Exists(SafeFiles.Resolve(gameRoot, release.ModRootRelativePath)))
                throw new RuntimeException("GameLayoutUnresolved", "Spielmanifest ergibt keine startbare Installation.");
            // Root records the final target/Game path, not the stage path, so the record is valid
            // once the move has happened.
            var installation = new BaseInstallation(release.ReleaseId, library.Id, release.GameLine, release.Rid,
                release.ReleaseId, release.Build, Path.Combine(target, "Game"), release.ExecutableRelativePath);
            // Both metadata files go into the stage so they appear in the target together with the
            // game files in one rename.
            AtomicJson.Write(Path.Combine(stage, "installation.json"), installation);
            AtomicJson.Write(Path.Combine(stage, "game-release.json"), release);
            work.For("base.activate").Report(new OperationProgress("Basis aktivieren", target));
            Directory.Move(stage, target);
            work.Complete("base.activate");
            work.Complete("base.cleanup");
            cacheUse.Complete();
            return installation;
        }
        catch
        {
            // Any failure before activation removes the stage, leaving no partial target behind;
            // the original exception is rethrown.
            if (Directory.Exists(stage)) SafeFiles.DeleteTree(stage);
            throw;
        }
    }

    public async Task<Profile> InstallAsync(Library library, string name, CatalogClient distribution,
        CatalogGame gameOffer, CatalogPackRelease? packOffer = null, bool pinModpack = false, CancellationToken cancellationToken = default,
        string? profileId = null, IProgress<OperationProgress>? progress = null, string? expectedProfilePath = null)
    {
        // Passing a known profile id lets an interrupted install resume. That profile is locked
        // and recovered before the base is touched.
        var id = profileId ?? Guid.NewGuid().ToString("N");
        var existing = ListProfiles().SingleOrDefault(p => p.Id == id && p.LibraryId == library.Id);
        using var existingHandle = existing == null ? null : Lock(existing);
        if (existing != null) { RecoverLocked(existing); Current(existing); }
        // The planned profile path is compared with the path the caller expects before any work
        // starts.
        RequireExpectedProfilePath(PlanProfilePath(library, id), expectedProfilePath);
        return await InstallProfileLockedAsync(library, name, distribution, gameOffer, packOffer, pinModpack,
            cancellationToken, id, existing, progress, expectedProfilePath);
    }

    private async Task<Profile> InstallProfileLockedAsync(Library library, string name, CatalogClient distribution,
        CatalogGame gameOffer, CatalogPackRelease? packOffer, bool pinModpack, CancellationToken cancellationToken,
        string id, Profile? existing, IProgress<OperationProgress>? progress, string? expectedProfilePath)
    {
        var work = new OperationPlanProgress(progress, ["base", "profile"]);
        var installed = await InstallBaseAsync(library, distribution, gameOffer, cancellationToken, work.For("base"));
        work.Complete("base");
        var pack = packOffer == null ? null : await distribution.GetManifestAsync<ModpackRelease>(packOffer.Manifest, "modpackRelease", cancellationToken);
        // A modpack must match the offer's release id and sequence, the base's game line, and list
        // the base's runtime id.
        if (pack != null && (pack.ReleaseId != packOffer!.ReleaseId || pack.Sequence != packOffer.Sequence || pack.GameLine != installed.GameLine || !pack.Rids.Contains(installed.Rid)))
            throw new RuntimeException("ModpackNotApplicable", "Modpack und Basis passen nicht zusammen.");
        // The profile type follows the request. Without a pack it is vanilla, a pinned pack gives
        // officialPinned, and otherwise officialLatest.
        var profile = existing ?? CreateProfileWithId(library, name, pack == null ? "vanilla" : pinModpack ? "officialPinned" : "officialLatest",
            installed.GameLine, installed.Rid, id, expectedProfilePath);
        // Only a newly created profile is locked here; an existing one is already locked by
        // InstallAsync, and the finally block releases only this handle.
        var handle = existing == null ? Lock(profile) : null;
        try
        {
            RecoverLocked(profile); Current(profile);
            // A resumed profile must match the request: same game line and runtime id, vanilla
            // exactly when there is no pack, and no different pack already bound.
            if (profile.GameLine != installed.GameLine || profile.Rid != installed.Rid
                || (pack == null) != (profile.Type == "vanilla")
                || (profile.ModBinding.PackId.Length > 0 && profile.ModBinding.PackId != pack?.PackId))
                throw new RuntimeException("ProfileResumeMismatch", "Das vorhandene Profil gehört nicht zu diesem Installationsauftrag.");
            if (pack != null)
            {
                // The desired binding is saved before any files change, so an interrupted run
                // leaves the profile marked incomplete with its target release recorded.
                profile.ModBinding.Mode = pinModpack ? "pinned" : "latest";
                profile.ModBinding.PackId = pack.PackId;
                profile.ModBinding.DesiredReleaseId = pack.ReleaseId;
                if (!IsProfileComplete(profile)) profile.InstallationState = "incomplete";
                Save(profile);
            }
            // The game is provisioned again when the profile has no Game directory or records a
            // different installed release.
            var needsGameProvision = !Directory.Exists(Path.Combine(RequireRoot(profile), "Game"))
                || profile.InstalledGameReleaseId != installed.ReleaseId;
            if (pack != null && needsGameProvision)
            {
                using var _ = InstallationLock(installed, false);
                RequireInstallationRoot(installed);
                // game-release.json sits in the installation directory, the parent of the Game
                // root where InstallBaseAsync wrote it.
                var release = AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installed.Root)!, "game-release.json"));
                // With a pack and a stale game, the pack install also lays down the game from the
                // base root, so no separate provisioning step runs.
                await InstallPackLockedAsync(profile, distribution, pack, cancellationToken, work.For("profile"),
                    installed.Root, release);
                work.Complete("profile"); return profile;
            }
            // Only a profile without a pack reaches this branch, because the pack case returned
            // above.
            if (needsGameProvision)
            {
                using var _ = InstallationLock(installed, false);
                RequireInstallationRoot(installed);
                profile.InstalledGameBuild = installed.Build;
                profile.InstalledGameReleaseId = installed.ReleaseId;
                await ProvisionLockedAsync(profile, installed.Root, null, null, null, cancellationToken, work.For("profile"));
                // The release manifest is copied into the profile root, where a later pack install
                // reads it to check the DLC inventory.
                AtomicJson.Write(Path.Combine(RequireRoot(profile), "game-release.json"),
                    AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installed.Root)!, "game-release.json")));
            }
            // With the game current, a pack is still applied if the profile is incomplete or bound
            // to another release.
            if (pack != null && (!IsProfileComplete(profile) || profile.ModBinding.ReleaseId != pack.ReleaseId))
                await InstallPackLockedAsync(profile, distribution, pack, cancellationToken, work.For("profile"));
            work.Complete("profile");
            return profile;
        }
        finally { handle?.Dispose(); }
    }

    public async Task InstallPackAsync(Profile profile, CatalogClient distribution, ModpackRelease pack, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        using var handle = Lock(profile); RecoverLocked(profile); Current(profile);
        await InstallPackLockedAsync(profile, distribution, pack, cancellationToken, progress);
    }

    private async Task InstallPackLockedAsync(Profile profile, CatalogClient distribution, ModpackRelease pack,
        CancellationToken cancellationToken, IProgress<OperationProgress>? progress,
        string? gameSource = null, GameRelease? gameRelease = null)
    {
        // The pending desired release takes precedence over the installed one. A pinned profile
        // with desired R1 therefore rejects R2 even if R1 never finished installing.
        var previous = string.IsNullOrEmpty(profile.ModBinding.DesiredReleaseId) ? profile.ModBinding.ReleaseId : profile.ModBinding.DesiredReleaseId;
        if (profile.ModBinding.Mode == "pinned" && previous.Length > 0 && previous != pack.ReleaseId)
            throw new RuntimeException("ModpackPinned", "Dieses Profil ist an einen anderen Modpackrelease gebunden.");
        // Personal, vanilla and external profiles never take a modpack, and the pack must fit the
        // profile's game line, runtime id and existing pack id.
        if (profile.Type is "personal" or "vanilla" or "external" || pack.GameLine != profile.GameLine || !pack.Rids.Contains(profile.Rid)
            || (profile.ModBinding.PackId.Length > 0 && profile.ModBinding.PackId != pack.PackId))
            throw new RuntimeException("ModpackNotApplicable", "Dieses Modpack darf nicht auf das Profil angewendet werden.");
        profile.ModBinding.DesiredReleaseId = pack.ReleaseId;
        if (!IsProfileComplete(profile)) profile.InstallationState = "incomplete";
        Save(profile);
        var work = new OperationPlanProgress(progress, PackUpdateSteps(profile));
        work.For("download").Report(new OperationProgress("Modpack herunterladen", pack.ReleaseId));
        var root = RequireRoot(profile);
        // The cache use is keyed per profile and pack release. It is always disposed in the
        // finally block, but only completed after the pack has been applied.
        var cacheUse = await distribution.Cache.BeginUseAsync("pack/" + profile.LibraryId + "/" + profile.Id + "/" + pack.ReleaseId,
            [pack.Package], cancellationToken);
        try
        {
            using var lease = await distribution.Cache.AcquireAsync(distribution.BaseUri, pack.Package, cancellationToken, work.For("download"));
            work.Complete("download");
            var stage = await OwnedModpackStaging.ExtractVerifiedAsync(root, lease.Path, pack, cancellationToken, progress, work);
            try
            {
                var releasePath = Path.Combine(root, "game-release.json");
                // Required DLC package ids are matched case-insensitively against the package ids
                // of every component. The component list comes from the freshly passed release or
                // from the profile's stored game-release.json.
                if (pack.RequiredDlcPackageIds.Count > 0)
                {
                    if (gameRelease == null && !File.Exists(releasePath)) throw new RuntimeException("DlcUnknown", "DLC-Inventar der Basis fehlt.");
                    var available = (gameRelease ?? AtomicJson.Read<GameRelease>(releasePath))
                        .Components.SelectMany(c => c.PackageIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    if (pack.RequiredDlcPackageIds.Any(id => !available.Contains(id))) throw new RuntimeException("DlcMissing", "Das Modpack benötigt ein nicht bereitgestelltes DLC.");
                }
                await ApplyModpackLockedAsync(profile, stage.ModsRoot, stage.ConfigRoot, pack, cancellationToken, progress, stage, gameSource, gameRelease, work);
                cacheUse.Complete();
            }
            catch (Exception first) { stage.CleanupAfterFailure(first); throw; }
        }
        finally { cacheUse.Dispose(); }
    }

    /// <summary>
    /// The same decisions as UpdateAsync produce the progress plan. A stale or missing game yields
    /// base and profile, a pack change yields the pack steps, and otherwise the plan is empty.
    /// </summary>
    public IReadOnlyList<string> PlanUpdateSteps(Profile profile, Catalog catalog)
    {
        var gameOffer = UpdatePolicy.GameFor(profile, catalog);
        if (gameOffer == null) return [];
        var needsProfileGame = gameOffer.CurrentReleaseId != profile.InstalledGameReleaseId || !Directory.Exists(Path.Combine(RequireRoot(profile), "Game"));
        if (needsProfileGame) return ["base", "profile"];
        var packOffer = UpdatePolicy.PackFor(profile, catalog);
        var needsPack = packOffer != null && (packOffer.ReleaseId != profile.ModBinding.ReleaseId || !IsProfileComplete(profile));
        return needsPack ? PackUpdateSteps(profile) : [];
    }

    private string[] PackUpdateSteps(Profile profile)
    {
        // Backup is planned only when the profile already has a Game directory and automatic
        // backups are enabled. That gives eight steps; otherwise the plan has seven.
        var steps = new List<string> { "download", "extract", "verify", "prepare", "config" };
        if (Directory.Exists(Path.Combine(RequireRoot(profile), "Game")) && profile.BackupPolicy.AutomaticEnabled) steps.Add("backup");
        steps.AddRange(["activate", "cleanup"]);
        return steps.ToArray();
    }

    public async Task UpdateAsync(Profile profile, CatalogClient distribution, Catalog catalog,
        CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null)
    {
        // Profile processes are dealt with before the profile lock is taken.
        await PrepareProfileProcessesAsync(
            profile,
            cancellationToken,
            progress);
        using var handle = Lock(profile);
        RecoverLocked(profile); Current(profile);
        var gameOffer = UpdatePolicy.GameFor(profile, catalog);
        if (gameOffer == null) return;
        var packOffer = UpdatePolicy.PackFor(profile, catalog);
        // A game update is needed when the catalog's current release differs from the installed
        // one or the Game directory is gone. A pack update is needed when the offered release
        // differs or the profile is incomplete.
        var needsGame = gameOffer.CurrentReleaseId != profile.InstalledGameReleaseId || !Directory.Exists(Path.Combine(RequireRoot(profile), "Game"));
        var needsPack = packOffer != null && (packOffer.ReleaseId != profile.ModBinding.ReleaseId || !IsProfileComplete(profile));
        if (!needsGame && !needsPack) return;
        // Only the pack changed, so the base is left alone and the pack installs with its own
        // progress plan.
        if (!needsGame && needsPack)
        {
            var pack = await distribution.GetManifestAsync<ModpackRelease>(packOffer!.Manifest, "modpackRelease", cancellationToken);
            await InstallPackLockedAsync(profile, distribution, pack, cancellationToken, progress);
            return;
        }
        var work = new OperationPlanProgress(progress, ["base", "profile"]);
        if (needsGame)
        {
            var installed = await InstallBaseAsync(Libraries.Require(profile.LibraryId), distribution, gameOffer!, cancellationToken, work.For("base"));
            work.Complete("base");
            using var _ = InstallationLock(installed, false);
            RequireInstallationRoot(installed);
            var release = AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installed.Root)!, "game-release.json"));
            // When a pack is offered, its install also provisions the new game from the base root.
            // A profile without a pack has its game updated directly, and the release manifest is
            // stored afterward.
            if (packOffer != null)
            {
                var pack = await distribution.GetManifestAsync<ModpackRelease>(packOffer.Manifest, "modpackRelease", cancellationToken);
                await InstallPackLockedAsync(profile, distribution, pack, cancellationToken, work.For("profile"), installed.Root, release);
                work.Complete("profile");
                return;
            }
            await UpdateGameLockedAsync(profile, installed.Root, release, cancellationToken, work.For("profile"));
            work.Complete("profile");
            AtomicJson.Write(Path.Combine(RequireRoot(profile), "game-release.json"), release);
        }
        if (needsPack)
        {
            var pack = await distribution.GetManifestAsync<ModpackRelease>(packOffer!.Manifest, "modpackRelease", cancellationToken);
            await InstallPackLockedAsync(profile, distribution, pack, cancellationToken, work.For("profile"));
            work.Complete("profile");
        }
    }

    public async Task<Profile> CreateVanillaFromBaseAsync(Library library, string name, BaseInstallation installation,
        CancellationToken cancellationToken = default, string? profileId = null, string? expectedProfilePath = null)
    {
        // The installation is looked up again among the registered ones by id and library, so the
        // registered record, not the argument, supplies the root and metadata.
        var registered = ListInstallations().SingleOrDefault(i => i.Id == installation.Id && i.LibraryId == installation.LibraryId)
            ?? throw new RuntimeException("BaseInvalid", "Basisinstallation ist nicht registriert.");
        using var baseLease = InstallationLock(registered, false);
        RequireInstallationRoot(registered);
        library = Libraries.Require(library.Id);
        // The space needed is the size of the base tree plus 1 MiB, checked against overflow.
        SafeFiles.RequireSpace(library.RootPath, checked(SafeFiles.Size(registered.Root) + 1048576));
        var profile = CreateProfileWithId(
            library,
            name,
            "vanilla",
            registered.GameLine,
            registered.Rid,
            profileId ?? Guid.NewGuid().ToString("N"),
            expectedProfilePath);
        await ProvisionFromBaseAsync(profile, registered, cancellationToken);
        return profile;
    }

    private async Task ProvisionFromBaseAsync(Profile profile, BaseInstallation installation,
        CancellationToken cancellationToken,
        IProgress<OperationProgress>? progress = null)
    {
        using var handle = Lock(profile);
        RecoverLocked(profile); Current(profile);
        var release = AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installation.Root)!, "game-release.json"));
        // The base's stored manifest must agree with its own record and with the profile's game
        // line and runtime id before any copy.
        if (release.ReleaseId != installation.ReleaseId || release.Build != installation.Build || release.GameLine != profile.GameLine || release.Rid != profile.Rid)
            throw new RuntimeException("ManifestMismatch", "Basis-Metadaten passen nicht zum geplanten Profil.");
        // Changes go to a copy carrying the new release, installed state and incremented revision.
        // ReplaceAsync builds the profile from the base root, and the caller's object is updated
        // only after it completes.
        var next = Copy(profile);
        next.InstalledGameBuild = release.Build; next.InstalledGameReleaseId = release.ReleaseId;
        next.InstallationState = "installed"; next.Revision++;
        await ReplaceAsync(profile, next, installation.Root, null, null, [], false,
            cancellationToken, null, release, progress);
        UpdateCaller(profile, next);
    }
}
