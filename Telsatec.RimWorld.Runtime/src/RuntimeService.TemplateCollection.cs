/*
 * Keeps a collection of game templates, each keyed by the lowercase SHA-256 that
 * TemplateFormats.Inspect reports. It reads templates from a profile's UserData folders or from
 * the collection store, exports them as ZIP packages with a JSON manifest, parses imported files
 * and packages, stores title, notes and tags, and plans copies into a target profile. ReadTemplate
 * inspects the bytes again on every read, so a collection entry whose content no longer hashes to
 * its folder name is rejected. Collection writes hold an exclusive lock file, and new entries are
 * staged in a temporary folder before being moved into place.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService {
  /// <summary>
  /// Writes one ZIP holding payload/&lt;hash&gt;&lt;ext&gt; per distinct template, followed by
  /// manifest.json, which records path, hash, size, original name, kind, format version and
  /// annotations. The archive is built in a uniquely named .partial file beside the target. It is
  /// moved onto the final name only after it is complete.
  /// </summary>
  public void ExportTemplates(IReadOnlyList<TemplateReference> references, string destinationPath) {
    if (references.Count is < 1 or > 256) throw new ArgumentException("Bitte 1 bis 256 Vorlagen auswählen.");
    // DistinctBy keeps the first payload per hash, so the same template selected twice becomes one
    // entry; the 1 to 256 check above counts references, not distinct payloads.
    TemplatePayload[] payloads = [.. references.Select(reference => ReadTemplate(reference)).DistinctBy(payload => payload.Info.Sha256)];
    // The long cast keeps the sum from overflowing int; original bytes must stay at least 1 MiB
    // under MaximumTemplateArchiveBytes.
    if (payloads.Sum(payload => (long)payload.Bytes.Length) > MaximumTemplateArchiveBytes - 1024 * 1024)
      throw new InvalidDataException("Ein Vorlagenpaket darf höchstens 99 MiB Originaldateien enthalten.");
    string target = SafeFiles.Canonical(destinationPath); SafeFiles.RejectLinks(target);
    if (File.Exists(target) || Directory.Exists(target)) throw new IOException("Die ZIP-Zieldatei existiert bereits. Bitte einen neuen Namen wählen.");
    if (!Directory.Exists(Path.GetDirectoryName(target))) throw new DirectoryNotFoundException("ZIP-Zielordner ist nicht verfügbar.");
    // Example: C:\x\a.zip is built as C:\x\a.zip.<32 hex digits>.partial in the same folder as the
    // target.
    string work = target + "." + Guid.NewGuid().ToString("N") + ".partial";
    // After a successful move the work path no longer exists, so the finally block only removes
    // the leftovers of a failed export.
    try {
      // CreateNew fails if the work file already exists, and FileShare.None keeps other openers
      // out while it is written.
      using (FileStream stream = new(work, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      using (ZipArchive archive = new(stream, ZipArchiveMode.Create, false)) {
        TemplateArchiveManifest manifest = new();
        foreach (TemplatePayload payload in payloads) {
          string relative = "payload/" + payload.Info.Sha256 + TemplateFormats.Extension(payload.Info.Kind);
          // Entry names come only from the hash and the kind's extension; the user's original file
          // name travels only inside the manifest.
          using (Stream part = archive.CreateEntry(relative, CompressionLevel.Optimal).Open()) part.Write(payload.Bytes);
          manifest.Entries.Add(new(relative, payload.Info.Sha256, payload.Bytes.Length, payload.Info.OriginalFilename, payload.Info.Kind, payload.Info.FormatVersion, payload.Annotations));
        }
        using Stream manifestStream = archive.CreateEntry("manifest.json").Open();
        JsonSerializer.Serialize(manifestStream, manifest, AtomicJson.Options);
      }
      // Runs after both using blocks have disposed the archive, which is when ZipArchive writes
      // its central directory; the file is only complete from that point.
      File.Move(work, target);
    } finally { if (File.Exists(work)) File.Delete(work); }
  }
  /// <summary>
  /// Loads an import file fully into memory after checking its length. A .zip may reach
  /// MaximumTemplateArchiveBytes plus 2 MiB, and any other extension is held to the single-document
  /// limit.
  /// </summary>
  private static byte[] ReadTemplateImportSource(string path) {
    SafeFiles.RejectLinks(path);
    using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    long maximum = Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) ? MaximumTemplateArchiveBytes + 2L * 1024 * 1024 : TemplateFormats.MaximumDocumentBytes;
    if (stream.Length > maximum) throw new InvalidDataException("Die Importdatei überschreitet die erlaubte Größe.");
    using MemoryStream result = new();
    stream.CopyTo(result);
    return result.ToArray();
  }
  /// <summary>
  /// A non-.zip source is one template, inspected under its own file name, with empty title and
  /// notes and no tags. A ZIP must contain manifest.json and exactly the payloads it declares.
  /// Every declared payload is re-read, re-hashed and re-inspected, and the result keeps manifest
  /// order.
  /// </summary>
  private static IReadOnlyList<TemplatePayload> ReadTemplateImportPayloads(string source, byte[] bytes) {
    if (!Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase)) {
      TemplateInfo single = TemplateFormats.Inspect(bytes, Path.GetFileName(source));
      return [new(single, bytes, new(string.Empty, string.Empty, null))];
    }
    using MemoryStream memory = new(bytes, false);
    using ZipArchive archive = new(memory, ZipArchiveMode.Read);
    // Entry count and the sum of declared uncompressed lengths are checked before anything is
    // inflated; ReadZipEntry separately limits the bytes actually produced.
    if (archive.Entries.Count > 1024) throw new InvalidDataException("Das ZIP überschreitet die Grenze von 1024 Einträgen oder 100 MiB Inhalt.");
    if (archive.Entries.Sum(entry => entry.Length) > MaximumTemplateArchiveBytes)
      throw new InvalidDataException("Das ZIP überschreitet die Grenze von 1024 Einträgen oder 100 MiB Inhalt.");
    // Case-insensitive keys make payload/ABC and payload/abc collide, so TryAdd rejects names that
    // differ only in case.
    Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
    foreach (ZipArchiveEntry entry in archive.Entries) {
      // Directory entries end in a slash, which is stripped only for validation; the stored key
      // keeps it.
      SafeFiles.ValidateRelative(entry.FullName.TrimEnd('/'));
      // Rejects backslashes, entries whose Unix file-type bits in the upper 16 bits of
      // ExternalAttributes mark a symbolic link, entries carrying the DOS reparse-point attribute,
      // and repeated names.
      if (entry.FullName.Contains('\\') || ((entry.ExternalAttributes >> 16) & 0xf000) == 0xa000
          || (entry.ExternalAttributes & 0x0400) != 0 || !entries.TryAdd(entry.FullName, entry))
        throw new InvalidDataException("ZIP enthält Links, doppelte oder unsichere Pfade.");
    }
    if (!entries.TryGetValue("manifest.json", out ZipArchiveEntry? manifestEntry)) throw new InvalidDataException("Dies ist kein Launcher-Vorlagenpaket: manifest.json fehlt.");
    // The manifest is capped at 1 MiB of inflated JSON, and a JSON null document deserializes to
    // null and is rejected.
    TemplateArchiveManifest manifest = JsonSerializer.Deserialize<TemplateArchiveManifest>(ReadZipEntry(manifestEntry, 1024 * 1024), AtomicJson.Options)
      ?? throw new InvalidDataException("Vorlagenmanifest fehlt.");
    // Accepts only schema version 1 with this exact kind string and 1 to 256 entries, the same
    // range export allows.
    if (manifest.SchemaVersion != 1 || manifest.Kind != "telsatec-rimworld-templates" || manifest.Entries == null || manifest.Entries.Count is < 1 or > 256)
      throw new InvalidDataException("Unbekannte oder ungültige Vorlagenpaketversion.");
    List<TemplatePayload> result = [];
    // expected collects every path the manifest accounts for, so a false Add catches two items
    // that point at one payload.
    HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase) { "manifest.json" };
    foreach (TemplateArchiveItem item in manifest.Entries) {
      // Each item needs a lowercase 64-hex hash, a bare file name, exactly the path export would
      // generate, and a size equal to the entry's declared length. Example: hash h with kind whose
      // Extension is .rid must be at payload/h.rid.
      if (item is null || item.Sha256 is null || !ValidTemplateHash(item.Sha256) || item.Filename is null || Path.GetFileName(item.Filename) != item.Filename
          || item.Path != "payload/" + item.Sha256 + TemplateFormats.Extension(item.TemplateKind) || !expected.Add(item.Path)
          || !entries.TryGetValue(item.Path, out ZipArchiveEntry? fileEntry) || item.SizeBytes != fileEntry.Length)
        throw new InvalidDataException("Vorlagenmanifest und ZIP-Inhalt sind widersprüchlich.");
      // Enforces the per-document limit on inflated bytes and requires the inflated length to
      // equal the declared one.
      byte[] data = ReadZipEntry(fileEntry, TemplateFormats.MaximumDocumentBytes);
      TemplateInfo info = TemplateFormats.Inspect(data, item.Filename);
      // Manifest values count only where inspection of the real bytes agrees on hash, kind and
      // format version.
      if (info.Sha256 != item.Sha256 || info.Kind != item.TemplateKind || info.FormatVersion != item.FormatVersion)
        throw new RuntimeException("TemplateHashMismatch", "Prüfsumme oder Format einer ZIP-Vorlage stimmt nicht.");
      result.Add(new(info, data, ValidateAnnotations(item.Annotations)));
    }
    // Undeclared directory entries are tolerated, but any other undeclared file fails the whole
    // import.
    if (entries.Keys.Any(path => !expected.Contains(path) && !path.EndsWith('/'))) throw new InvalidDataException("ZIP enthält nicht deklarierte Dateien.");
    return result;
  }
  /// <summary>
  /// Inflates in 80 KiB chunks while counting. Example with limit 1 MiB: an entry declaring 500 KB
  /// that inflates to 2 MiB stops once the running total would pass 1 MiB. One that inflates to
  /// only 400 KB fails the final length comparison.
  /// </summary>
  private static byte[] ReadZipEntry(ZipArchiveEntry entry, int limit) {
    if (entry.Length > limit) throw new InvalidDataException("Ein ZIP-Eintrag überschreitet die erlaubte Größe.");
    using Stream stream = entry.Open();
    using MemoryStream memory = new();
    byte[] buffer = new byte[81920];
    int read;
    while ((read = stream.Read(buffer)) > 0) {
      if (memory.Length + read > limit) throw new InvalidDataException("Ein ZIP-Eintrag expandiert über seine erlaubte Größe.");
      memory.Write(buffer, 0, read);
    }
    if (memory.Length != entry.Length) throw new InvalidDataException("Die ZIP-Eintragsgröße stimmt nicht.");
    return memory.ToArray();
  }
  /// <summary>
  /// Only empties templateDefinitions; nothing is reloaded here.
  /// </summary>
  public void RefreshTemplateDefinitions() => templateDefinitions.Clear();
  /// <summary>
  /// Without a reference profile every section goes through MarkUnknownLabels; with one, labels
  /// come from that profile's definition context. The with-expression leaves all other fields of
  /// the read info as they are.
  /// </summary>
  public TemplateInfo ResolveTemplateDetails(TemplateReference reference, Profile? referenceProfile, CancellationToken cancellationToken = default) {
    TemplateInfo info = ReadTemplate(reference).Info;
    if (referenceProfile is null)
      return info with { Sections = [.. info.Sections.Select(MarkUnknownLabels)] };
    TemplateDefinitionContext context = TemplateDefinitionsFor(referenceProfile, cancellationToken);
    return info with { Sections = [.. info.Sections.Select(section => ApplyDefinitionLabels(section, context))] };
  }
  /// <summary>
  /// Blocking problems go to missing and warnings to advisory. The HashSets collapse identical
  /// messages, so ten Ideology templates against a profile lacking the DLC report it once.
  /// </summary>
  public TemplateCompatibility InspectTemplateCompatibility(Profile target, IReadOnlyList<TemplateReference> references, CancellationToken cancellationToken = default) {
    HashSet<string> missing = new();
    HashSet<string> advisory = new();
    TemplateDefinitionContext context = TemplateDefinitionsFor(target, cancellationToken);
    foreach (TemplateReference reference in references) {
      cancellationToken.ThrowIfCancellationRequested();
      TemplateInfo info = ReadTemplate(reference).Info;
      // Ideology templates need the ideology package and every other kind is treated as needing
      // Prepare Carefully. Not installed and installed-but-inactive give different messages, and
      // at most one is added per template.
      string requiredPackage = info.Kind == TemplateKind.Ideology ? "ludeon.rimworld.ideology" : "EdB.PrepareCarefully";
      if (!context.Installed.Contains(requiredPackage)) missing.Add(info.Kind == TemplateKind.Ideology ? "Das Zielprofil enthält das Ideology-DLC nicht." : "Prepare Carefully ist im Zielprofil nicht installiert.");
      else if (!context.Active.Contains(requiredPackage)) missing.Add(requiredPackage + " ist im Zielprofil nicht aktiviert.");
      string? gameVersion = info.GameVersion;
      if (gameVersion is not null && !gameVersion.StartsWith(target.GameLine + ".", StringComparison.Ordinal) && gameVersion != target.GameLine)
        advisory.Add("Die gespeicherte Spielversion " + gameVersion + " weicht vom Zielprofil " + target.GameLine + " ab.");
      if (info.Kind == TemplateKind.Ideology && target.GameLine != "1.6")
        advisory.Add("Die Ideologieauswertung wurde für RimWorld 1.6 geprüft. Die Zielversion weicht ab.");
      // At most twelve unresolved definition ids are named per template.
      string[] unresolved = [.. info.Definitions.Where(id => !context.Definitions.Contains(id)).Take(12)];
      if (unresolved.Length > 0) advisory.Add(info.Name + ": Nicht aufgelöste Definitionen: " + string.Join(", ", unresolved) + ". Mod-Patches und dynamische Definitionen können nicht vollständig statisch geprüft werden.");
      if (!string.IsNullOrWhiteSpace(info.ModContext))
        advisory.Add(info.Name + ": Enthält einen historischen Modkontext. Daraus lässt sich keine vollständige Pflicht-Modliste ableiten.");
    }
    if (context.Incomplete) advisory.Add("Ein Teil der Definitions- oder Sprachdateien konnte nicht ausgewertet werden. Die Spielkompatibilität ist nicht vollständig belegt.");
    return new([.. missing], [.. advisory]);
  }

  private string TemplateCollectionRoot => SafeFiles.Resolve(stateRoot, "Templates");

  /// <summary>
  /// Opens .collection.lock with FileShare.None, so while one caller holds the returned stream
  /// another open fails with IOException, reported as TemplateCollectionBusy. Callers keep it in a
  /// using for the length of their write; the file itself stays on disk.
  /// </summary>
  private FileStream LockTemplateCollection() {
    Directory.CreateDirectory(TemplateCollectionRoot);
    try { return new(SafeFiles.Resolve(TemplateCollectionRoot, ".collection.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    catch (IOException error) { throw new RuntimeException("TemplateCollectionBusy", "Die Vorlagensammlung wird gerade bearbeitet. Bitte erneut versuchen.", error); }
  }

  public TemplateInfo ReadTemplateDetails(TemplateReference reference) => ReadTemplate(reference).Info;

  /// <summary>
  /// Collection references load &lt;hash&gt;/template.json and the payload next to it, and the
  /// bytes must hash to the reference id. Profile references use knownProfile if given, else the
  /// single profile matching both profile and library id. SingleOrDefault throws if several match.
  /// A library use is held while reading, and annotations come from the hash-keyed sidecar.
  /// </summary>
  private TemplatePayload ReadTemplate(TemplateReference reference, Profile? knownProfile = null) {
    if (reference.Source == "collection") {
      string folder = CollectionFolder(reference.Id);
      // 8L << 20 caps the metadata file at 8 MiB.
      StoredTemplate stored = AtomicJson.Read<StoredTemplate>(SafeFiles.Resolve(folder, "template.json"), 8L << 20);
      ValidateStored(stored, reference.Id);
      // The payload name takes the lowercased extension of the stored original filename, which
      // must equal the name the payload was written under.
      string payload = SafeFiles.Resolve(folder, "payload" + Path.GetExtension(stored.Filename).ToLowerInvariant());
      byte[] collected = ReadTemplateBytes(payload);
      TemplateInfo collectedInfo = TemplateFormats.Inspect(collected, stored.Filename);
      if (collectedInfo.Sha256 != reference.Id) throw new RuntimeException("TemplateHashMismatch", "Die Sammlungskopie wurde außerhalb des Launchers verändert.");
      return new(collectedInfo, collected, ValidateAnnotations(stored.Annotations));
    }
    if (reference.Source != "profile") throw new ArgumentException("Unbekannte Vorlagenquelle.");
    Profile source = knownProfile ?? ListProfiles().SingleOrDefault(p => p.Id == reference.ProfileId && p.LibraryId == reference.LibraryId)
      ?? throw new RuntimeException("ProfileMissing", "Das Quellprofil ist nicht mehr verfügbar.");
    using IDisposable library = Libraries.AcquireUse(source.LibraryId);
    string root = RequireRoot(source);
    // RelativePath is assumed non-null for profile references.
    string path = ResolveProfileTemplate(root, reference.RelativePath!);
    byte[] bytes = ReadTemplateBytes(path);
    TemplateInfo info = TemplateFormats.Inspect(bytes, Path.GetFileName(path));
    return new(info, bytes, ReadProfileAnnotations(reference, info.Sha256));
  }

  private static byte[] ReadTemplateBytes(string path) {
    SafeFiles.RejectLinks(path);
    using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    if (stream.Length > TemplateFormats.MaximumDocumentBytes) throw new InvalidDataException("Die Vorlage ist größer als 16 MiB.");
    using MemoryStream memory = new();
    stream.CopyTo(memory);
    return memory.ToArray();
  }

  /// <summary>
  /// Validating first keeps the id to 64 lowercase hex characters, so it cannot carry separators or
  /// dots into the resolved path.
  /// </summary>
  private string CollectionFolder(string id) {
    if (!ValidTemplateHash(id)) throw new ArgumentException("Ungültige Sammlungskennung.");
    return SafeFiles.Resolve(TemplateCollectionRoot, id);
  }

  /// <summary>
  /// IsAsciiHexDigit also accepts A-F, so !IsUpper limits letters to a-f; digits pass both checks.
  /// </summary>
  private static bool ValidTemplateHash(string value) => value.Length == 64 && value.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c));

  /// <summary>
  /// The metadata must name the folder's hash and a bare file name ending in .pcc, .pcp or .rid, in
  /// any case.
  /// </summary>
  private static void ValidateStored(StoredTemplate stored, string id) {
    if (stored.Sha256 != id || Path.GetFileName(stored.Filename) != stored.Filename) throw new InvalidDataException("Sammlungsmetadaten sind widersprüchlich.");
    SafeFiles.ValidateRelative(stored.Filename);
    string extension = Path.GetExtension(stored.Filename).ToLowerInvariant();
    if (extension is not (".pcc" or ".pcp" or ".rid")) throw new InvalidDataException("Sammlungsformat ist ungültig.");
  }

  /// <summary>
  /// Accepts only UserData/Ideos/&lt;name&gt;.rid and UserData/PrepareCarefully/&lt;name&gt;.pcc or
  /// .pcp. Folder names are compared case-sensitively and extensions case-insensitively, so
  /// UserData/Ideos/a.pcc and userdata/Ideos/a.rid are both rejected.
  /// </summary>
  private static string ResolveProfileTemplate(string root, string relative) {
    SafeFiles.ValidateRelative(relative);
    string[] segments = relative.Split('/');
    if (segments.Length != 3 || segments[0] != "UserData" || (segments[1] != "Ideos" && segments[1] != "PrepareCarefully")
        || (segments[1] == "Ideos" ? Path.GetExtension(segments[2]).ToLowerInvariant() != ".rid"
          : Path.GetExtension(segments[2]).ToLowerInvariant() is not (".pcc" or ".pcp")))
      throw new RuntimeException("TemplatePathRejected", "Vorlagen dürfen nur in den vorgesehenen Profilordnern liegen.");
    return SafeFiles.Resolve(root, relative);
  }

  /// <summary>
  /// Title and notes must be non-null, with at most 200 and 4096 characters. Tags may be null or up
  /// to 32 non-null strings of at most 64 characters. The copy trims tags, drops empty ones and
  /// removes case-insensitive duplicates, keeping the first. " Farm", "farm", " " become just Farm,
  /// and null tags become an empty array.
  /// </summary>
  private static TemplateAnnotations ValidateAnnotations(TemplateAnnotations? data) {
    if (data is null || data.Title is null || data.Notes is null || data.Title.Length > 200 || data.Notes.Length > 4096
        || data.Tags?.Length > 32 || data.Tags?.Any(t => t is null || t.Length > 64) == true)
      throw new InvalidDataException("Titel, Notiz oder Tags sind zu lang oder ungültig.");
    return data with { Tags = [.. (data.Tags ?? []).Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)] };
  }

  /// <summary>
  /// The sidecar name is the lowercase SHA-256 hex of library/profile/path/hash. Annotations
  /// therefore belong to one content at one location, and editing the file leaves the earlier ones
  /// unreachable.
  /// </summary>
  private string ProfileAnnotationsPath(TemplateReference reference, string hash) {
    string identity = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(reference.LibraryId + "/" + reference.ProfileId + "/" + reference.RelativePath + "/" + hash)));
    return SafeFiles.Resolve(TemplateCollectionRoot, "Annotations/" + identity + ".json");
  }

  private TemplateAnnotations ReadProfileAnnotations(TemplateReference reference, string hash) {
    string path = ProfileAnnotationsPath(reference, hash);
    // A missing sidecar yields empty title and notes with no tags.
    return File.Exists(path) ? ValidateAnnotations(AtomicJson.Read<TemplateAnnotations>(path, 8L << 20)) : new TemplateAnnotations(string.Empty, string.Empty, null);
  }

  /// <summary>
  /// Validates first, then reads the template before locking, which also throws for a damaged
  /// collection entry. Collection entries get template.json rewritten with the freshly read hash
  /// and name; profile templates get a sidecar under Annotations.
  /// </summary>
  public void SaveTemplateAnnotations(TemplateReference reference, TemplateAnnotations annotations) {
    annotations = ValidateAnnotations(annotations);
    TemplatePayload current = ReadTemplate(reference);
    using FileStream _ = LockTemplateCollection();
    if (reference.Source == "collection") {
      string folder = CollectionFolder(reference.Id);
      AtomicJson.Write(SafeFiles.Resolve(folder, "template.json"), new StoredTemplate(current.Info.Sha256, current.Info.OriginalFilename, annotations));
    } else {
      string path = ProfileAnnotationsPath(reference, current.Info.Sha256);
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      AtomicJson.Write(path, annotations);
    }
  }

  public TemplateReference SaveTemplateToCollection(TemplateReference reference) => SaveTemplatesToCollection([reference]).Single();

  /// <summary>
  /// Returns one collection reference per distinct hash in first-seen order, so the result can be
  /// shorter than the input.
  /// </summary>
  public IReadOnlyList<TemplateReference> SaveTemplatesToCollection(IReadOnlyList<TemplateReference> references) {
    if (references.Count is < 1 or > 256) throw new ArgumentException("Bitte 1 bis 256 Vorlagen auswählen.");
    TemplatePayload[] payloads = [.. references.Select(reference => ReadTemplate(reference)).DistinctBy(payload => payload.Info.Sha256)];
    // Uses the full archive limit, without the 1 MiB margin that export keeps.
    if (payloads.Sum(payload => (long)payload.Bytes.Length) > MaximumTemplateArchiveBytes) throw new IOException("Die Sammlungssicherung überschreitet 100 MiB.");
    using FileStream _ = LockTemplateCollection();
    CommitTemplateCollection(payloads);
    return [.. payloads.Select(payload => new TemplateReference("collection", payload.Info.Sha256, null, null, null))];
  }

  /// <summary>
  /// New hashes are written into a fresh .import-&lt;guid&gt; staging folder, then moved into the
  /// collection root one folder at a time. Hashes already present are only re-read, which throws if
  /// that copy fails verification, and they are never overwritten. If any step throws, folders
  /// moved during this call are deleted; staging is removed in every case.
  /// </summary>
  private void CommitTemplateCollection(IReadOnlyList<TemplatePayload> payloads) {
    string staging = SafeFiles.Resolve(TemplateCollectionRoot, ".import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
    List<string> moved = [];
    try {
      foreach (TemplatePayload payload in payloads.DistinctBy(p => p.Info.Sha256)) {
        if (Directory.Exists(CollectionFolder(payload.Info.Sha256))) { ReadTemplate(new("collection", payload.Info.Sha256, null, null, null)); continue; }
        string folder = SafeFiles.Resolve(staging, payload.Info.Sha256); Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "payload" + TemplateFormats.Extension(payload.Info.Kind)), payload.Bytes);
        // Annotations pass through ValidateAnnotations again before being stored.
        AtomicJson.Write(Path.Combine(folder, "template.json"), new StoredTemplate(payload.Info.Sha256, payload.Info.OriginalFilename, ValidateAnnotations(payload.Annotations)));
      }
      foreach (string folder in Directory.EnumerateDirectories(staging)) {
        // The staged folder name is the hash, so CollectionFolder validates it again before the
        // move.
        string target = CollectionFolder(Path.GetFileName(folder)); Directory.Move(folder, target); moved.Add(target);
      }
    } catch {
      foreach (string target in moved) SafeFiles.DeleteTree(target);
      throw;
    } finally { if (Directory.Exists(staging)) SafeFiles.DeleteTree(staging); }
  }

  /// <summary>
  /// Needs explicit confirmation, then re-reads the entry under the lock, so a missing or altered
  /// entry throws instead of being deleted.
  /// </summary>
  public void RemoveCollectionTemplate(string id, bool confirmed) {
    if (!confirmed) throw new RuntimeException("ConfirmationRequired", "Entfernen aus der Sammlung muss bestätigt werden.");
    using FileStream _ = LockTemplateCollection();
    ReadTemplate(new("collection", id, null, null, null));
    SafeFiles.DeleteTree(CollectionFolder(id));
  }

  /// <summary>
  /// Builds a copy plan without writing files. Each item targets the kind's ProfileDirectory plus
  /// the original name. Identical existing bytes mark it unchanged; otherwise, without overwrite, a
  /// free name is chosen. The plan carries library, profile id and revision together with the
  /// compatibility report.
  /// </summary>
  public TemplateCopyPlan PreviewTemplateCopy(Profile target, IReadOnlyList<TemplateReference> references, bool overwrite = false, CancellationToken cancellationToken = default) {
    if (references.Count is < 1 or > 256) throw new ArgumentException("Bitte 1 bis 256 Vorlagen auswählen.");
    using IDisposable library = Libraries.AcquireUse(target.LibraryId);
    string targetRoot = RequireRoot(target);
    Current(target);
    TemplateCompatibility compatibility = InspectTemplateCompatibility(target, references, cancellationToken);
    List<TemplateCopyItem> items = []; HashSet<string> targetNames = new(StringComparer.OrdinalIgnoreCase);
    foreach (TemplateReference reference in references) {
      cancellationToken.ThrowIfCancellationRequested();
      TemplatePayload source = ReadTemplate(reference);
      string folder = TemplateFormats.ProfileDirectory(source.Info.Kind), requested = source.Info.OriginalFilename;
      string relative = folder + "/" + requested, path = ResolveProfileTemplate(targetRoot, relative);
      string? existing = File.Exists(path) ? HashTemplateFile(path) : null;
      bool unchanged = existing == source.Info.Sha256;
      if (!overwrite && !unchanged) {
        int suffix = 2;
        // Names are checked against the disk and against earlier items of this plan. Example: with
        // Colony.pcc on disk and Colony (2).pcc already planned, the next one becomes Colony
        // (3).pcc.
        while (File.Exists(path) || targetNames.Contains(relative)) { relative = folder + "/" + Path.GetFileNameWithoutExtension(requested) + " (" + suffix++ + ")" + Path.GetExtension(requested); path = ResolveProfileTemplate(targetRoot, relative); }
        // A null existing hash marks the item as a new file.
        existing = null;
      }
      // With overwrite, or for unchanged files, no renaming happens, so two references with the
      // same original name in one folder collide here and the whole preview fails.
      if (!targetNames.Add(relative)) throw new RuntimeException("TemplateTargetConflict", "Mehrere Vorlagen hätten denselben Zieldateinamen. Bitte getrennt übernehmen oder beide behalten.");
      items.Add(new(reference, source.Info.Sha256, relative, existing, unchanged));
    }
    return new(target.LibraryId, target.Id, target.Revision, items, compatibility);
  }
}
