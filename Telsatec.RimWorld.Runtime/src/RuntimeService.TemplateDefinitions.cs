using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService {
  /// <summary>
  /// Lists the collection and the UserData templates of the given profile, or of every listed
  /// profile when none is given. A file or source that cannot be read becomes an issue instead of
  /// failing the whole listing.
  /// </summary>
  public TemplateCatalog ListTemplates(Profile? profile, CancellationToken token = default) {
    List<TemplateEntry> entries = []; List<string> issues = [];
    void Add(string source, string item, Func<TemplateEntry> read) {
      token.ThrowIfCancellationRequested();
      try { entries.Add(read()); }
      catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or XmlException or JsonException) { issues.Add(source + " · " + item + ": " + error.Message); }
    }
    // Only folders named by a content hash are templates; staging folders, annotations and the
    // lock file are skipped.
    if (Directory.Exists(TemplateCollectionRoot))
      foreach (string id in Directory.EnumerateDirectories(TemplateCollectionRoot).Select(f => Path.GetFileName(f)).Where(ValidTemplateHash))
        Add("Sammlung", id, () => { TemplatePayload payload = ReadTemplate(new("collection", id)); return new(new("collection", id), payload.Info, payload.Annotations, "Sammlung"); });
    foreach (Profile source in profile is null ? ListProfiles() : [profile]) {
      try {
        using IDisposable library = Libraries.AcquireUse(source.LibraryId);
        string root = RequireRoot(source);
        foreach (TemplateKind kind in Enum.GetValues<TemplateKind>()) {
          string folder = Path.Combine(root, TemplateFormats.ProfileDirectory(kind));
          if (!Directory.Exists(folder)) continue;
          foreach (string file in Directory.EnumerateFiles(folder).Where(f => Path.GetExtension(f).ToLowerInvariant() == TemplateFormats.Extension(kind))) {
            TemplateReference reference = new("profile", string.Empty, source.LibraryId, source.Id, TemplateFormats.ProfileDirectory(kind) + "/" + Path.GetFileName(file));
            Add(source.Name, reference.RelativePath!, () => { TemplatePayload payload = ReadTemplate(reference, source); return new(reference with { Id = payload.Info.Sha256 }, payload.Info, payload.Annotations, source.Name); });
          }
        }
      } catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { issues.Add(source.Name + ": " + error.Message); }
    }
    return new(entries, issues);
  }

  /// <summary>
  /// Definitions and labels are read once per profile revision and kept until
  /// RefreshTemplateDefinitions; a cancelled read is not cached.
  /// </summary>
  private TemplateDefinitionContext TemplateDefinitionsFor(Profile profile, CancellationToken token)
    => templateDefinitions.GetOrAdd(profile.LibraryId + "/" + profile.Id + "/" + profile.Revision, _ => ReadTemplateDefinitions(profile, token));

  private TemplateDefinitionContext ReadTemplateDefinitions(Profile profile, CancellationToken token) {
    using IDisposable library = Libraries.AcquireUse(profile.LibraryId);
    string root = RequireRoot(profile);
    Dictionary<string, string> labels = new(StringComparer.Ordinal); HashSet<string> definitions = new(StringComparer.Ordinal);
    // Package ids are compared ignoring case, as the game lowercases them in ModsConfig.xml.
    HashSet<string> active = new(StringComparer.OrdinalIgnoreCase), installed = new(StringComparer.OrdinalIgnoreCase);
    bool incomplete = false;
    XDocument? Read(string file) {
      try { return File.Exists(file) ? TemplateFormats.Xml(ReadTemplateBytes(file)) : null; }
      catch (Exception caught) when (caught is IOException or InvalidDataException or UnauthorizedAccessException or XmlException) { incomplete = true; return null; }
    }
    IEnumerable<XElement> XmlRoots(string folder) {
      if (!Directory.Exists(folder)) yield break;
      foreach (string file in SafeFiles.EnumerateFiles(folder).Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase))) {
        token.ThrowIfCancellationRequested();
        // A missing root element yields nothing rather than an error.
        if (Read(file)?.Root is { } element) yield return element;
      }
    }
    // Core and DLCs lie in Game/Data, mods in Game/Mods; each names its package id in About/About.xml.
    (string Folder, string? PackageId)[] packages = [.. new[] { "Game/Data", "Game/Mods" }.Select(f => SafeFiles.Resolve(root, f)).Where(Directory.Exists).SelectMany(Directory.EnumerateDirectories)
      .Select(folder => (folder, Read(Path.Combine(folder, "About", "About.xml"))?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase))?.Value.Trim()))];
    installed.UnionWith(packages.Select(p => p.PackageId).OfType<string>());
    // Without ModsConfig.xml the game starts with core and all DLCs (ludeon.rimworld.*) active.
    string modsConfig = SafeFiles.Resolve(root, "UserData/Config/ModsConfig.xml");
    active.UnionWith(File.Exists(modsConfig) ? Read(modsConfig)?.Root?.Element("activeMods")?.Elements("li").Select(e => e.Value.Trim()) ?? []
      : installed.Where(id => id.StartsWith("ludeon.rimworld", StringComparison.OrdinalIgnoreCase)));
    // An entry without IfModActive always loads; otherwise its value must be active exactly.
    bool IsActive(XElement e) => e.Attribute("IfModActive") is null || active.Contains(e.Attribute("IfModActive")!.Value);
    List<string> folders = [];
    foreach (string folder in packages.Where(p => p.PackageId is not null && active.Contains(p.PackageId)).Select(p => p.Folder)) {
      // LoadFolders.xml lists the folders for the game line; without it the package root, Common
      // and the game line folder load.
      string[] listed = Read(Path.Combine(folder, "LoadFolders.xml"))?.Root?.Element("v" + profile.GameLine)?.Elements("li").Where(IsActive).Select(e => e.Value.Trim().Trim('/')).ToArray() ?? ["", "Common", profile.GameLine];
      try { folders.AddRange(listed.Select(f => f.Length == 0 ? folder : SafeFiles.Resolve(folder, f))); }
      catch (IOException) { incomplete = true; }
    }
    foreach (XElement def in folders.SelectMany(f => XmlRoots(Path.Combine(f, "Defs"))).SelectMany(r => r.Elements())) {
      string? defName = def.Element("defName")?.Value;
      if (string.IsNullOrWhiteSpace(defName)) continue;
      definitions.Add(defName);
      // Without a direct label the first degreeDatas entry's label is used; a later file
      // overwrites an earlier label for the same defName.
      string? label = def.Element("label")?.Value ?? def.Element("degreeDatas")?.Elements("li").FirstOrDefault()?.Element("label")?.Value;
      if (!string.IsNullOrWhiteSpace(label)) labels[defName] = label;
    }
    // German translations ("German (Deutsch)", or "German" in older mods) overwrite the labels of
    // the definitions. Only keys like "Apple.label" or "Apple.title" count, keyed by "Apple"; nested
    // keys such as "Apple.stages.0.label" do not.
    foreach (XElement item in folders.Select(f => Path.Combine(f, "Languages")).Where(Directory.Exists).SelectMany(l => Directory.EnumerateDirectories(l, "German*"))
        .SelectMany(XmlRoots).SelectMany(r => r.Elements())) {
      string key = item.Name.LocalName; int dot = key.IndexOf('.');
      if (dot > 0 && dot == key.LastIndexOf('.') && (key.EndsWith(".label", StringComparison.Ordinal) || key.EndsWith(".title", StringComparison.Ordinal))) labels[key[..dot]] = item.Value;
    }
    return new(labels, definitions, active, installed, incomplete);
  }

  /// <summary>
  /// Replaces definition names with the reference profile's labels. A known definition without a
  /// label is marked "Bezeichnung unbekannt", an unknown one "nicht aufgelöst".
  /// </summary>
  private static TemplateSection ApplyDefinitionLabels(TemplateSection section, TemplateDefinitionContext context) => section with {
    Fields = [.. section.Fields.Select(field => {
      if (field.Definition is null) return field;
      string? label = context.Labels.GetValueOrDefault(field.Definition);
      string suffix = context.Definitions.Contains(field.Definition) ? " · Bezeichnung unbekannt" : " · nicht aufgelöst";
      // The definition name is replaced inside the value with its label; with no label the value
      // keeps the raw name.
      string value = label is null ? field.Value : field.Value.Replace(field.Definition, label, StringComparison.Ordinal);
      return field with { Name = field.Name == field.Definition ? label ?? field.Definition + suffix : field.Name, Value = label is null ? value + suffix : value };
    })]
  };

  /// <summary>
  /// Fields without a definition pass through; every other field gets the unknown-label suffix
  /// because no reference profile supplies labels.
  /// </summary>
  private static TemplateSection MarkUnknownLabels(TemplateSection section) => section with { Fields = [.. section.Fields.Select(field => field.Definition is null ? field : field with { Value = field.Value + " · Bezeichnung unbekannt (kein Referenzprofil)" })] };
}
