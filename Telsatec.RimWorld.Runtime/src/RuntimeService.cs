/*
 * Moves profiles into short "Profiles/<name>" folders, deletes libraries, reads a local game
 * folder into a release description, and retries a blocked game-folder move during activation.
 * Short names are kept per profile id in ".profile-storage/names.json". PlanProfilePath only
 * previews a name, and ReserveCompactProfileName records one while it holds "names.lock". A
 * migration writes a journal with the profile before and after, moves the folder, and
 * FinishCompactMigration then writes the matching manifest and index entry and deletes the
 * journal. RecoverCompactMigrations finishes journals left by an interrupted run. Library deletion
 * works the same way: the tree is checked, each path is written to a journal, and then the paths
 * are deleted.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
public sealed partial class RuntimeService
{
    /// <summary>
    /// Directory that holds the library removal journals and "profiles-index.json".
    /// </summary>
    private readonly string stateRoot;
    /// <summary>
    /// 100 * 1024 * 1024 = 104,857,600 bytes.
    /// </summary>
    const long MaximumTemplateArchiveBytes=100*1024*1024;
    /// <summary>
    /// Hook that the launcher sets so that ActivationBlocked can show a blocked move to the user.
    /// If it is left null, a blocked move raises a RuntimeException instead.
    /// </summary>
    public Func<ActivationBlockInfo,CancellationToken,Task>? ActivationBlockedAsync { get; set; }
    async Task MoveFirstForActivationAsync(Profile profile,string source,string target,CancellationToken token,IProgress<OperationProgress>? progress)
    {
        // A bare denial is retried every second within ActivationRetryWindow, since a scanner may
        // hold the folder briefly. Locked source files, or a denial that outlasts the window, are
        // shown to the user, and the move is tried again after every retry. A cancel propagates
        // OperationCanceledException, so ReplaceAsync rolls back. Every other failure propagates
        // unchanged.
        var label=Path.GetFileName(source)=="Game"?"Alten Spielordner verschieben":"Vorbereiteten Spielordner aktivieren";
        // The deadline is set once, before the first attempt, and is never reset. Once the window
        // has passed, each later transient failure goes straight to the user instead of being
        // retried silently.
        for(var retryUntil=DateTime.UtcNow+ActivationRetryWindow;;)
        {
            // Only FileTransactionException is caught. A successful move returns at once.
            try{ await FileTransaction.MoveWithProgressAsync(source,target,label,token,progress); return; }
            catch(FileTransactionException ex)
            {
                // The delay takes the token, so a cancel during the wait throws immediately
                // instead of after the second.
                if(ex.IsTransient && DateTime.UtcNow<retryUntil){ await Task.Delay(1000,token); continue; }
                // Only the low 16 bits of the HResult are passed on. For example, 0x80070005
                // becomes 0x0005. When the call returns normally, the loop tries the move again.
                await ActivationBlocked(new(profile.Id,source,target,ex.HResult&0xffff,ex.Message){Items=ex.Items},token);
            }
        }
    }
    /// <summary>
    /// Completes when the launcher's user retries and throws OperationCanceledException on a
    /// cancel. Without a launcher hook the block is raised as an error.
    /// </summary>
    Task ActivationBlocked(ActivationBlockInfo info,CancellationToken token)=>ActivationBlockedAsync?.Invoke(info,token)??throw new RuntimeException("ActivationBlocked",info.Details);
    /// <summary>
    /// Normalises backslashes, then requires exactly two segments: "Profiles" and a suffix. For
    /// example, "Profiles\ab12" gives ["Profiles","ab12"]. The suffix must equal the profile id or
    /// pass CompactNames.IsValid with 4, and a deeper path such as "Profiles/x/y" fails the
    /// pattern.
    /// </summary>
    private static bool ValidProfileRoot(Profile profile)=>profile.Paths.Root.Replace('\\','/').Split('/') is ["Profiles",var suffix] && (suffix==profile.Id || CompactNames.IsValid(suffix,4));
    /// <summary>
    /// Resolves ".profile-storage" under the library root, rejects links, and creates the folder if
    /// it is missing.
    /// </summary>
    private static string CompactControlRoot(Library library) { var path=SafeFiles.Resolve(library.RootPath,".profile-storage"); SafeFiles.RejectLinks(path); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// The id must parse as a 32-digit "N" GUID before it becomes part of a file name, so it can
    /// contain no path separators. FileShare.None makes a second open of the same lock fail with an
    /// IOException, which becomes ProfileBusy. The caller owns the returned stream and must dispose
    /// it to release the lock.
    /// </summary>
    private static FileStream AcquireIdentityLock(Library library,string id) { if(!Guid.TryParseExact(id,"N",out _)) throw new RuntimeException("ProfileInvalid","Ungültige Profilidentität."); var lockPath=SafeFiles.Resolve(CompactControlRoot(library),id+".lock"); try{return new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException ex){throw new RuntimeException("ProfileBusy","Dieses Profil wird bereits verwendet oder migriert.",ex);} }
    /// <summary>
    /// Returns the folder that already holds this profile's manifest, or else the compact folder it
    /// would get. Nothing is reserved or written, so a later ReserveCompactProfileName can still
    /// pick a different name.
    /// </summary>
    public string PlanProfilePath(Library library,string profileId)
    {
        // Loads the registered library by id, so the root path comes from the registry and not
        // from the object passed in.
        library=Libraries.Require(library.Id);
        if(!Guid.TryParseExact(profileId,"N",out _)) throw new ArgumentException("Ungültige Profil-ID.",nameof(profileId));
        var compact=PlannedCompactProfileRoot(library,profileId);
        var old=SafeFiles.Resolve(library.RootPath,"Profiles/"+profileId);
        // The compact location is checked before the old "Profiles/<id>" location.
        foreach(var root in new[]{compact,old})
        {
            var manifestPath=SafeFiles.Resolve(root,"profile.json");
            if(File.Exists(manifestPath))
            {
                var existing=AtomicJson.Read<Profile>(manifestPath,8*1024*1024);
                // A manifest that belongs to another profile id is skipped.
                if(existing.Id!=profileId) continue;
                // A manifest for this id that names another library, or whose stored root resolves
                // to a different folder, is an error rather than a match.
                if(existing.LibraryId!=library.Id || !string.Equals(RequireRoot(existing),root,SafeFiles.PathComparison))
                    throw new RuntimeException("OwnershipInvalid","Profilmetadaten liegen im falschen Ordner.");
                return root;
            }
        }
        return compact;
    }
    /// <summary>
    /// Reads the id-to-name map. A missing file gives an empty map. Every key must be an "N" GUID,
    /// every value must pass CompactNames.IsValid with 4, and no two ids may share a name when case
    /// is ignored; otherwise the whole map is rejected.
    /// </summary>
    private static Dictionary<string,string> ReadCompactNames(Library library)
    {
        var path=SafeFiles.Resolve(library.RootPath,".profile-storage/names.json");
        var values=File.Exists(path)?AtomicJson.Read<Dictionary<string,string>>(path,8*1024*1024):new();
        if(values.Any(p=>!Guid.TryParseExact(p.Key,"N",out _) || !CompactNames.IsValid(p.Value,4)) || values.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=values.Count)
            throw new RuntimeException("OwnershipInvalid","Ungültige Kurzordnerreservierung.");
        return values;
    }
    private static string PlannedCompactProfileRoot(Library library,string id)
        =>SafeFiles.Resolve(library.RootPath,"Profiles/"+SelectCompactProfileName(library,id,ReadCompactNames(library)));
    /// <summary>
    /// An existing reservation always wins. Otherwise salts from 0 upward are tried, at most
    /// 1,679,616 of them. The first candidate that is valid, not reserved for another id and not
    /// present on disk is returned.
    /// </summary>
    private static string SelectCompactProfileName(Library library,string id,Dictionary<string,string> names)
    {
        if(names.TryGetValue(id,out var reserved)) return reserved;
        for(int salt=0;salt<1679616;salt++)
        {
            var candidate=CompactNames.Candidate(id,4,salt);
            var path=SafeFiles.Resolve(library.RootPath,"Profiles/"+candidate);
            // Path.Exists is true for files as well as folders, so a stray file with the
            // candidate's name also blocks that name.
            if(!CompactNames.IsValid(candidate,4) || names.Values.Contains(candidate,StringComparer.OrdinalIgnoreCase) || Path.Exists(path)) continue;
            return candidate;
        }
        throw new RuntimeException("ProfileStorageFull","Keine freie Kurzkennung für Profile verfügbar.");
    }
    /// <summary>
    /// A null expected path skips the check. Otherwise the expected path is canonicalised before
    /// the comparison, so differences in separators or relative segments do not count as a change.
    /// </summary>
    private static void RequireExpectedProfilePath(string actual,string? expected)
    {
        if(expected!=null && !string.Equals(actual,SafeFiles.Canonical(expected),SafeFiles.PathComparison))
            throw new RuntimeException("ProfilePlanChanged","Der geplante Profilordner ist nicht mehr verfügbar. Bitte den Installationsdialog erneut öffnen und den neuen Pfad bestätigen.");
    }
    /// <summary>
    /// Holds "names.lock" exclusively while it reads, selects and writes, so two reservers cannot
    /// pick the same name. The map is re-read under the lock, so reservations made after an earlier
    /// preview are taken into account.
    /// </summary>
    private static string ReserveCompactProfileName(Library library,string id,string? expectedProfilePath=null)
    {
        var control=CompactControlRoot(library);
        using(new FileStream(SafeFiles.Resolve(control,"names.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            var namesPath=SafeFiles.Resolve(control,"names.json");
            var values=ReadCompactNames(library);
            var resolved=SelectCompactProfileName(library,id,values);
            var resolvedPath=SafeFiles.Resolve(library.RootPath,"Profiles/"+resolved);
            // For example, if a dialog showed "Profiles/ab12" and another profile has since
            // reserved that name, the new choice differs and the user must confirm the new path.
            RequireExpectedProfilePath(resolvedPath,expectedProfilePath);
            // This also throws when the id already had a reservation whose folder now exists.
            // Reserving a name therefore requires the folder to be absent.
            if(Path.Exists(resolvedPath)) throw new RuntimeException("ProfileStorageConflict","Der geplante Profilordner ist bereits belegt: "+resolvedPath);
            // names.json is written only when a new entry is added. A repeated call for the same
            // id leaves the file unchanged.
            if(!values.ContainsKey(id)) { values.Add(id,resolved); AtomicJson.Write(namesPath,values); }
            return resolved;
        }
    }
    public async Task<IReadOnlyList<ProfileMigrationResult>> MigrateCompactProfilesAsync(CancellationToken token=default,IProgress<OperationProgress>? progress=null)
    {
        return await Task.Run(()=>
        {
            var results=new List<ProfileMigrationResult>();
            // Leftover journals are finished first, so profiles that are half-migrated have their
            // final root before the candidates are listed.
            foreach(var library in Libraries.List().Where(l=>Libraries.IsAvailable(l)&&!IsLibraryRemovalPending(l.Id)))
                results.AddRange(RecoverCompactMigrations(library));
            // Candidates are the profiles whose root is still exactly "Profiles/<id>" and whose
            // state is not unavailable, migrating or removing.
            var candidates=ListProfiles().Where(p=>p.InstallationState is not ("unavailable" or "migrating" or "removing") && p.Paths.Root.Replace('\\','/')=="Profiles/"+p.Id).ToArray();
            foreach(var old in candidates)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Takes the library's use in non-exclusive mode, then the identity lock. Both
                    // are held until this profile's migration ends.
                    using var use=Libraries.AcquireUse(old.LibraryId,false);
                    var library=Libraries.Require(old.LibraryId);
                    using var _=AcquireIdentityLock(library,old.Id);
                    var oldPath=RequireRoot(old);
                    // The profile's own lock is held only for the checks. It is closed before
                    // Directory.Move because the lock file lives inside the folder being moved.
                    using(new FileStream(Path.Combine(oldPath,".profile.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                    {
                        EnsureQuiet(old);RecoverLocked(old);Current(old);
                    }
                    // Copies the profile, sets the reserved compact root and adds one to Revision.
                    // FinishCompactMigration requires after.Revision to be exactly before.Revision
                    // + 1.
                    var after=Copy(old); after.Paths.Root="Profiles/"+ReserveCompactProfileName(library,old.Id); after.Revision++;
                    var target=SafeFiles.Resolve(library.RootPath,after.Paths.Root);
                    if(Path.Exists(target)) throw new RuntimeException("ProfileStorageConflict","Reserviertes Migrationsziel ist bereits belegt: "+target);
                    token.ThrowIfCancellationRequested();
                    progress?.Report(new("Profilordner verkürzen",oldPath));
                    var journal=SafeFiles.Resolve(CompactControlRoot(library),old.Id+".migration.json");
                    // The journal is written before the move, so a crash after the move leaves
                    // enough information for RecoverCompactMigrations to finish it.
                    AtomicJson.Write(journal,new ProfileMigrationJournal{Before=old,After=after});
                    try { Directory.Move(oldPath,target); }
                    catch { if(Directory.Exists(oldPath) && !Path.Exists(target)) File.Delete(journal); throw; }
                    FinishCompactMigration(library,journal);
                    results.Add(new(old.Id,true,$"{old.Name}: {after.Paths.Root}"));
                    progress?.Report(new("Profilordner verkürzt",target));
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
                { results.Add(new(old.Id,false,$"{old.Name}: Migration zurückgestellt · {ex.Message}\nHRESULT: 0x{ex.HResult:X8}\n{ex}")); }
            }
            return results;
        },token);
    }
    private IReadOnlyList<ProfileMigrationResult> RecoverCompactMigrations(Library library)
    {
        using var use=Libraries.AcquireUse(library.Id,false);
        var control=SafeFiles.Resolve(library.RootPath,".profile-storage");
        var results=new List<ProfileMigrationResult>();
        if(!Directory.Exists(control)) return results;
        foreach(var journal in Directory.EnumerateFiles(control,"*.migration.json"))
        {
            // Strips the suffix, so "<id>.migration.json" gives "<id>". AcquireIdentityLock then
            // rejects an id that is not an "N" GUID.
            var id=Path.GetFileName(journal)[..^".migration.json".Length];
            // Invalid JSON in a journal is also only recorded. That journal stays in place and
            // blocks library deletion.
            try { using var _=AcquireIdentityLock(library,id);FinishCompactMigration(library,journal); }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException) { results.Add(new(id,false,"Profilmigration benötigt Wiederaufnahme: "+ex.Message)); }
        }
        return results;
    }
    /// <summary>
    /// Decides from which folder exists whether the move happened. If only the new folder exists,
    /// the "after" profile is written; if only the old one exists, "before" is written back.
    /// Running it again on the same journal gives the same result, because the manifest may already
    /// hold either revision.
    /// </summary>
    private void FinishCompactMigration(Library library,string journalPath)
    {
        var mutation=AtomicJson.Read<ProfileMigrationJournal>(journalPath,8*1024*1024);
        var before=mutation.Before;
        var after=mutation.After;
        // Checks that the journal is self-consistent: same library and id, a file name that
        // matches the id, the old root exactly "Profiles/<id>", a valid and different new root,
        // and a revision raised by one.
        if(before.LibraryId!=library.Id || after.LibraryId!=library.Id || before.Id!=after.Id ||
            Path.GetFileName(journalPath)!=before.Id+".migration.json" || !Guid.TryParseExact(before.Id,"N",out _) ||
            before.Paths.Root!="Profiles/"+before.Id || !ValidProfileRoot(after) || after.Paths.Root==before.Paths.Root ||
            after.Revision!=before.Revision+1)
            throw new RuntimeException("RecoveryRequired","Ungültiges Profilmigrationsjournal.");
        var oldPath=SafeFiles.Resolve(library.RootPath,before.Paths.Root); var newPath=SafeFiles.Resolve(library.RootPath,after.Paths.Root);
        // If both folders or neither exist, the move cannot be decided, and both are left as they
        // are.
        if(Path.Exists(oldPath)==Path.Exists(newPath)) throw new RuntimeException("RecoveryRequired","Profilmigration nicht eindeutig; beide Pfade bleiben erhalten.");
        var ownerPath=Directory.Exists(oldPath)?oldPath:newPath; SafeFiles.RejectLinks(ownerPath);
        var manifest=AtomicJson.Read<Profile>(Path.Combine(ownerPath,"profile.json"),8*1024*1024);
        using var owner=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(ownerPath,".telsatec-profile.json")));
        // Accepts either revision, because a crash may have happened after the manifest was
        // rewritten but before the journal was deleted.
        if(manifest.Id!=before.Id || manifest.LibraryId!=library.Id || (manifest.Revision!=before.Revision && manifest.Revision!=after.Revision) ||
            owner.RootElement.GetProperty("profileId").GetString()!=before.Id || owner.RootElement.GetProperty("libraryId").GetString()!=library.Id)
            throw new RuntimeException("OwnershipInvalid","Migrationsbestand gehört nicht zum erwarteten Profilstand.");
        var final=ownerPath==newPath?after:before;
        // The manifest is written first, then the index, and the journal is deleted last. A
        // failure before the delete leaves the journal, so the next recovery repeats these steps.
        AtomicJson.Write(Path.Combine(ownerPath,"profile.json"),final);UpdateProfileIndex(final,false);File.Delete(journalPath);
    }
    /// <summary>
    /// The id is checked as an "N" GUID before it is placed in a file name under stateRoot.
    /// </summary>
    private string RemovalJournal(string id)
    {
        if(!Guid.TryParseExact(id,"N",out _)) throw new RuntimeException("LibraryInvalid","Ungültige Bibliotheks-ID.");
        return Path.Combine(stateRoot,"library-removal-"+id+".json");
    }
    public bool IsLibraryRemovalPending(string id) => File.Exists(RemovalJournal(id));
    /// <summary>
    /// Single throws if the id is not registered. For a pending removal the counts come from the
    /// journal's remaining paths, and no size is given. An unavailable library reports zeros, and
    /// the size is measured only when measureBytes is set.
    /// </summary>
    public LibraryRemovalPreview InspectLibraryRemoval(string id,bool measureBytes=false)
    {
        var library=Libraries.List().Single(l=>l.Id==id);
        if(IsLibraryRemovalPending(id))
        {
            var files=AtomicJson.Read<LibraryRemovalJournal>(RemovalJournal(id),8*1024*1024).Files.Select(p=>p.Replace('\\','/')).ToArray();
            return new(library,files.Count(p=>p.StartsWith("Profiles/",StringComparison.Ordinal)&&p.EndsWith("/profile.json",StringComparison.Ordinal)),files.Count(p=>p.StartsWith("Installations/",StringComparison.Ordinal)&&p.EndsWith("/installation.json",StringComparison.Ordinal)),null,true);
        }
        if(!Libraries.IsAvailable(library)) return new(library,0,0,null,false);
        return new(library,ListProfiles().Count(p=>p.LibraryId==id),ListInstallations().Count(i=>i.LibraryId==id),measureBytes?SafeFiles.Size(library.RootPath):null,false);
    }
    public async Task RemoveLibraryAsync(string id,bool deleteFiles,string? confirmedName=null,CancellationToken token=default)
    {
        await Task.Run(()=>RemoveLibrary(id,deleteFiles,confirmedName,token),token);
    }
    private void RemoveLibrary(string id,bool deleteFiles,string? confirmedName,CancellationToken token)
    {
        var library=Libraries.List().SingleOrDefault(l=>l.Id==id)??throw new RuntimeException("LibraryNotRegistered","Bibliothek ist nicht registriert.");
        var journalPath=RemovalJournal(id);
        if(deleteFiles)
        {
            // The name must match exactly, including case.
            if(confirmedName!=library.Name) throw new RuntimeException("ConfirmationRequired","Zur Löschung muss der vollständige Bibliotheksname eingegeben werden.");
            // Exclusive use keeps profiles and installations of this library from being opened
            // during the deletion.
            using(Libraries.AcquireUse(id,true))
            {
                // A new removal checks the tree and journals every file and directory below the root
                // before anything is deleted; an interrupted one resumes from its journal. The
                // library marker and the use lock stay until the end, so a resume can still take
                // the exclusive use.
                var journal=File.Exists(journalPath)?AtomicJson.Read<LibraryRemovalJournal>(journalPath,8*1024*1024):null;
                if(journal==null)
                {
                    ValidateLibraryTree(library);
                    // The use lock and the marker are left out of the file list and are deleted
                    // last. Sorting by length, longest first, puts each child directory before its
                    // parent, because a child's path is always longer than its parent's.
                    journal=new(){Library=library,Files=SafeFiles.EnumerateFiles(library.RootPath).Select(f=>Path.GetRelativePath(library.RootPath,f)).Where(f=>f is not (".telsatec-library-use.lock" or ".telsatec-library.json")).ToArray(),
                        Directories=Directory.EnumerateDirectories(library.RootPath,"*",SearchOption.AllDirectories).Select(d=>Path.GetRelativePath(library.RootPath,d)).OrderByDescending(d=>d.Length).ToArray()};
                    AtomicJson.Write(journalPath,journal);
                }
                // Directories are removed without recursion, deepest first, so content that is not
                // in the journal stops the removal instead of being deleted.
                foreach(var file in journal.Files){ token.ThrowIfCancellationRequested(); var path=SafeFiles.Resolve(library.RootPath,file); if(File.Exists(path)) File.Delete(path); }
                // Directory.Delete without recursion throws on a directory that is not empty, and
                // the journal stays for a retry.
                foreach(var directory in journal.Directories){ var path=SafeFiles.Resolve(library.RootPath,directory); if(Directory.Exists(path)) Directory.Delete(path); }
            }
        }
        // Without deleteFiles only the registration and the profile index entries go; the files
        // and a pending removal's journal stay. A finished removal then drops its journal, the
        // marker, the use lock and the now empty root.
        Libraries.Unregister(id);
        // Rewrites the index without this library's profiles, under the gate object shared for
        // this stateRoot.
        lock(ProfileIndexGates.GetOrAdd(stateRoot,_=>new object())){ var index=Path.Combine(stateRoot,"profiles-index.json"); if(File.Exists(index)) AtomicJson.Write(index,AtomicJson.Read<List<Profile>>(index).Where(p=>p.LibraryId!=id).ToList()); }
        if(!deleteFiles) return;
        File.Delete(journalPath);
        File.Delete(Path.Combine(library.RootPath,".telsatec-library-use.lock")); File.Delete(Path.Combine(library.RootPath,".telsatec-library.json")); Directory.Delete(library.RootPath);
    }
    /// <summary>
    /// Throws unless the library holds only known content that no one is using. This covers an
    /// allow-list of top-level names, lock files that can be opened exclusively, profiles and
    /// installations whose manifests belong to this library and this folder, no open transaction or
    /// migration, and no loose files in Profiles.
    /// </summary>
    private void ValidateLibraryTree(Library library)
    {
        foreach(var entry in Directory.EnumerateFileSystemEntries(library.RootPath))
        {
            var name=Path.GetFileName(entry);
            if(name is "Profiles" or "Installations" or ".profile-storage" or ".telsatec-library.json" or ".telsatec-library-use.lock") continue;
            // For example, ".automatic-vanilla-x.json" and ".automatic-vanilla-x.lock" pass, but
            // ".automatic-vanilla-x.tmp" fails.
            if(!name.StartsWith(".automatic-vanilla-",StringComparison.Ordinal)||!(name.EndsWith(".json")||name.EndsWith(".lock")))
                throw new RuntimeException("LibraryForeignContent","Fremder oder unvollständiger Inhalt verhindert die Löschung: "+name);
        }
        foreach(var file in SafeFiles.EnumerateFiles(library.RootPath))
        {
            if(file.EndsWith(".lock",StringComparison.OrdinalIgnoreCase) && Path.GetFileName(file)!=".telsatec-library-use.lock")
                using(new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) { }
        }
        var profiles=Path.Combine(library.RootPath,"Profiles");
        if(Directory.Exists(profiles))foreach(var dir in Directory.EnumerateDirectories(profiles))
        {
            var manifest=Path.Combine(dir,"profile.json"); if(!File.Exists(manifest)) throw new RuntimeException("LibraryForeignContent","Unbekannter Profilordner: "+dir);
            var profile=AtomicJson.Read<Profile>(manifest,8*1024*1024); if(profile.LibraryId!=library.Id || !string.Equals(RequireRoot(profile),dir,SafeFiles.PathComparison)) throw new RuntimeException("OwnershipInvalid","Profilbesitz stimmt nicht überein.");
            if(Directory.Exists(Path.Combine(dir,".transaction"))) throw new RuntimeException("LibraryBusy","Profiltransaktion zuerst abschließen.");
        }
        var installations=Path.Combine(library.RootPath,"Installations");
        if(Directory.Exists(installations))foreach(var dir in Directory.EnumerateFileSystemEntries(installations))
        {
            // Lock files directly in Installations are allowed. Every other entry must be a folder
            // with an owned manifest.
            if(File.Exists(dir)&&dir.EndsWith(".lock",StringComparison.Ordinal)) continue;
            var manifest=Path.Combine(dir,"installation.json"); if(!File.Exists(manifest)) throw new RuntimeException("LibraryForeignContent","Unbekannte Basisinstallation: "+dir);
            var installation=AtomicJson.Read<BaseInstallation>(manifest,8*1024*1024); if(installation.LibraryId!=library.Id || !string.Equals(RequireInstallationRoot(installation),dir,SafeFiles.PathComparison)) throw new RuntimeException("OwnershipInvalid","Basisbesitz stimmt nicht überein.");
        }
        var control=Path.Combine(library.RootPath,".profile-storage");
        if(Directory.Exists(control))foreach(var entry in Directory.EnumerateFileSystemEntries(control))
        {
            var name=Path.GetFileName(entry);
            if(name.EndsWith(".migration.json",StringComparison.Ordinal)) throw new RuntimeException("LibraryBusy","Profilmigration zuerst abschließen.");
            // name[..^5] removes ".lock", which is five characters, so "<guid>.lock" must hold an
            // "N" GUID.
            bool ok=File.Exists(entry) && (name is "names.json" or "names.lock" || name.EndsWith(".lock") && Guid.TryParseExact(name[..^5],"N",out _));
            if(!ok) throw new RuntimeException("LibraryForeignContent","Unbekannte Bibliothekssteuerdatei: "+name);
        }
        if(Directory.Exists(profiles)&&Directory.EnumerateFiles(profiles).Any()) throw new RuntimeException("LibraryForeignContent","Unbekannte Datei im Profilverzeichnis.");
    }
    /// <summary>
    /// Builds a release from a local game folder. The folder needs Version.txt, an x64 executable
    /// and Core metadata. Each Data subfolder whose About.xml has a Ludeon package id becomes a
    /// base or DLC component.
    /// </summary>
    public GameRelease ReadLocalGameRelease(string gameSourceRoot)
    {
        gameSourceRoot=SafeFiles.Canonical(gameSourceRoot); SafeFiles.RejectLinks(gameSourceRoot);
        var version=SafeFiles.Resolve(gameSourceRoot,"Version.txt"); var exe=SafeFiles.Resolve(gameSourceRoot,"RimWorldWin64.exe");
        // Version.txt is limited to 64 * 1024 = 65,536 bytes.
        if(!File.Exists(version)||new FileInfo(version).Length>64L*1024||!File.Exists(exe)) throw new RuntimeException("GameLayoutUnresolved","Lokale Spielquelle benötigt Version.txt und RimWorldWin64.exe.");
        // Takes the first three dotted numbers that are not preceded by a digit. For example,
        // "1.5.4104 rev435" gives major 1, minor 5 and build 4104, and build must be above zero.
        var raw=File.ReadAllText(version);var match=Regex.Match(raw,@"(?<!\d)(?<major>\d+)\.(?<minor>\d+)\.(?<build>\d+)(?:\D|$)");
        if(!match.Success||!long.TryParse(match.Groups["build"].Value,out var build)||build<=0) throw new RuntimeException("GameLayoutUnresolved","Version.txt enthält keinen eindeutigen RimWorld-Build.");
        // Requires an AMD64 machine type and an optional PE header. Either failure is raised as
        // BadImageFormatException and reported as GameLayoutUnresolved.
        try{using var s=File.OpenRead(exe);using var pe=new System.Reflection.PortableExecutable.PEReader(s);if(pe.PEHeaders.CoffHeader.Machine != System.Reflection.PortableExecutable.Machine.Amd64 || pe.PEHeaders.PEHeader==null) throw new BadImageFormatException();}
        catch(BadImageFormatException ex){throw new RuntimeException("GameLayoutUnresolved","Die lokale Spieldatei ist keine gültige Windows-x64-EXE.",ex);}
        var data=SafeFiles.Resolve(gameSourceRoot,"Data");var coreAbout=SafeFiles.Resolve(gameSourceRoot,"Data/Core/About/About.xml");
        if(!File.Exists(coreAbout)||LocalPackageId(coreAbout)!="ludeon.rimworld") throw new RuntimeException("GameLayoutUnresolved","Verifizierbare Core-Metadaten der lokalen Quelle fehlen.");
        var components=new List<GameComponent>();
        foreach(var dir in Directory.EnumerateDirectories(data))
        {
            SafeFiles.RejectLinks(dir);var about=Path.Combine(dir,"About","About.xml"); if(!File.Exists(about)) continue;
            var id=LocalPackageId(about); if(id!="ludeon.rimworld" && !id.StartsWith("ludeon.rimworld.",StringComparison.Ordinal)) continue;
            components.Add(new GameComponent{Id=Path.GetFileName(dir),Kind=id=="ludeon.rimworld"?"base":"dlc",PackageIds=[id],TargetRelativePath="Data/"+Path.GetFileName(dir),UnpackedSizeBytes=SafeFiles.Size(dir)});
        }
        // SHA-256 is taken over the Version.txt text, the executable's hash and the sorted package
        // ids, with NUL between the parts. The release id keeps the first 24 hex characters, so
        // the same folder content gives the same id, while PublishedUtc is the time of reading.
        var signature=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw+"\0"+SafeFiles.Hash(exe)+"\0"+string.Join('\n',components.SelectMany(c=>c.PackageIds).Order(StringComparer.Ordinal)))));
        return new GameRelease{ReleaseId="local-"+signature[..24],GameLine=match.Groups["major"].Value+"."+match.Groups["minor"].Value,Build=build,Rid="win-x64",PublishedUtc=DateTimeOffset.UtcNow,Components=components,
            ExecutableRelativePath="RimWorldWin64.exe",ModRootRelativePath="Mods",VersionFileRelativePath="Version.txt",UnpackedSizeBytes=SafeFiles.Size(gameSourceRoot)};
    }
    /// <summary>
    /// Requires exactly one non-blank packageId element directly under the root, with the element
    /// name matched case-insensitively. Returns the id trimmed and lower-cased.
    /// </summary>
    private static string LocalPackageId(string about)
    {
        var ids=ConfigRules.ReadXml(about).Root?.Elements().Where(e=>e.Name.LocalName.Equals("packageId",StringComparison.OrdinalIgnoreCase)).ToList();
        if(ids==null||ids.Count!=1||string.IsNullOrWhiteSpace(ids[0].Value)) throw new RuntimeException("GameLayoutUnresolved","Core-/DLC-PackageId ist nicht eindeutig.");
        return ids[0].Value.Trim().ToLowerInvariant();
    }
}
/// <summary>
/// Completed is false both for a deferred migration and for a journal that still needs recovery. In
/// that case Message carries the reason.
/// </summary>
public sealed record ProfileMigrationResult(string ProfileId,bool Completed,string Message);
/// <summary>The profile before and after a compact-folder move, written before the folder moves.</summary>
public sealed class ProfileMigrationJournal { public Profile Before { get; set; } = new(); public Profile After { get; set; } = new(); }
