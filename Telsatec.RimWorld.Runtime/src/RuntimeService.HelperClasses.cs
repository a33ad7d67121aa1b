/*
 * Holds small helper classes for RuntimeService: stateless predicates and selectors, and objects
 * whose fields carry shared state into methods that are used as delegates. DiagnosticWriter
 * streams files into a zip archive within a size budget. It redacts text files and includes binary
 * files only on opt-in, and it records one status object per considered file in the shared
 * DiagnosticBundle. TemplateCatalog gathers definition names and labels from definition and
 * translation XML folders, and sets a flag instead of failing when a file cannot be read or
 * parsed. TemplateLabeler then uses such labels and definitions, through its context, to rewrite
 * template field names and values.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    private sealed record DiagnosticSnapshot(string Relative, string Status, byte[] Bytes, string[] CandidateSessions, DateTimeOffset? ModifiedUtc);

    private sealed class Helpers
    {
        /// <summary>
        /// Helpers has no instance fields, so one shared instance can serve every caller.
        /// </summary>
        public static readonly Helpers Instance = new();
        /// <summary>
        /// Only the file name is compared, so the lock file is excluded in any subfolder.
        /// </summary>
        internal bool IsNotUsageLock(string f) => Path.GetFileName(f) != ".telsatec-library-use.lock";
        /// <summary>
        /// The whole string is compared, so this matches only bare names; a value that carries a
        /// directory part never equals either name.
        /// </summary>
        internal bool IsNotLibraryMetadata(string f) => f is not (".telsatec-library-use.lock" or ".telsatec-library.json");
        internal int PathLength(string p) => p.Length;
        internal object CreateGate(string a) => new();
        /// <summary>
        /// Both the file name and its parent folder name must match, ignoring case:
        /// "Mod/About/About.xml" passes, while "Mod/About.xml" does not.
        /// </summary>
        internal bool IsAboutManifest(string p) => Path.GetFileName(p).Equals("About.xml", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(Path.GetDirectoryName(p)), "About", StringComparison.OrdinalIgnoreCase);
        internal bool IsPackageIdElement(XElement e) => e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase);
        internal bool IsAboutFile(string p) => Path.GetFileName(p).Equals("About.xml", StringComparison.OrdinalIgnoreCase);
        internal JsonNode? ParseLine(string line) => JsonNode.Parse(line);
        internal bool HasSessionValue(JsonObject row) => row["Session"] is JsonValue;
        internal bool IsNotObject(JsonNode? row) => row is not JsonObject;
        /// <summary>
        /// The null-forgiving access assumes HasSessionValue was true for this row; on a row
        /// without "Session" this throws instead of returning false.
        /// </summary>
        internal bool HasNonStringSession(JsonObject row) => !row["Session"]!.AsValue().TryGetValue<string>(out _);
        /// <summary>
        /// GetValue&lt;string&gt; throws on a non-string value, so callers must first rule that out
        /// with HasNonStringSession.
        /// </summary>
        internal string SessionOf(JsonObject row) => row["Session"]!.GetValue<string>();
        internal bool IsNotEmpty(string value) => !string.IsNullOrEmpty(value);
        internal string SessionIdOf(Session other) => other.Id;
        internal string Identity(string id) => id;
        internal string PayloadSha256(TemplatePayload p) => p.Info.Sha256;
        internal long PayloadLength(TemplatePayload p) => p.Bytes.Length;
        /// <summary>
        /// Returns a new section and leaves the input unchanged. Fields without a definition keep
        /// their value, and every other field gets a fixed note appended to its value.
        /// </summary>
        internal TemplateSection MarkUnknownLabels(TemplateSection section) => section with { Fields = section.Fields.Select(field => field.Definition is null ? field : field with { Value = field.Value + " · Bezeichnung unbekannt (kein Referenzprofil)" }).ToArray() };
        /// <summary>
        /// Allows letters, digits, space, hyphen and underscore, so '.' or '/' counts as invalid.
        /// </summary>
        internal bool IsInvalidNameChar(char c) => !(char.IsLetterOrDigit(c) || c is ' ' or '-' or '_');
        internal bool IsPackageIdTag(XElement e) => e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase);
        internal string ElementValue(XElement e) => e.Value;
        internal bool IsXmlFile(string f) => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase);
        internal string CollectionSha256(TemplatePayload p) => p.Info.Sha256;
        internal long CollectionLength(TemplatePayload p) => p.Bytes.Length;
        /// <summary>
        /// Builds a reference of kind "collection" keyed only by the payload hash, with the
        /// remaining three parts null.
        /// </summary>
        internal TemplateReference CollectionReference(TemplatePayload p) => new("collection", p.Info.Sha256, null, null, null);
    }

    /// <summary>
    /// Carries the current session, the session list and a timestamp, so the filter methods below
    /// can serve as delegates.
    /// </summary>
    private sealed class SessionScope
    {
        public Session session;
        public Session[] sessions;
        public DateTimeOffset now;

        internal bool IsOtherSession(Session value) => value.Id != session.Id;
        internal bool IsOtherSessionId(string value) => value != session.Id;
    }

    private sealed class SessionWindow
    {
        public DateTimeOffset modified;
        public SessionScope scope;

        /// <summary>
        /// Passes the scope's session list and time on, so scope must be set before this runs.
        /// </summary>
        internal bool IsInWindow(Session other) => DiagnosticWindowContains(other, scope.sessions, modified, scope.now);
    }

    private sealed class DiagnosticBundle
    {
        public CancellationToken cancellationToken;
        public bool includeDesync;
        public RuntimeService service;
        public IReadOnlyList<Session> sessions;
        public List<object> entries;
        public string root;
        /// <summary>
        /// Scans the whole session list on each call, comparing by Id.
        /// </summary>
        internal bool IsUnknownSession(string id) => !sessions.Any(s => s.Id == id);
    }

    private sealed class DiagnosticWriter
    {
        public ZipArchive archive;
        public long total;
        public DiagnosticBundle bundle;

        /// <summary>
        /// Cancellation and the link check run before the file is measured or opened. A snapshot,
        /// when given, supplies both the length and the content in place of the file on disk.
        /// </summary>
        internal async Task AddEntryAsync(string file, string relative, byte[]? snapshot = null)
        {
            bundle.cancellationToken.ThrowIfCancellationRequested();
            SafeFiles.RejectLinks(file);
            long length = snapshot?.Length ?? new FileInfo(file).Length;
            // Two limits apply: one per file, and a 500 MiB running total. With 450 MiB already
            // written, a 60 MiB file gives 510 MiB and is omitted. Because total does not grow for
            // it, a later smaller file can still fit.
            if (length > MaximumTemplateArchiveBytes || total + length > 500L * 1024L * 1024L)
            {
                bundle.entries.Add(new { entry = relative, status = "omitted-size-limit" });
                return;
            }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            // The extension was lowercased, so ".LOG" also counts as text.
            bool textual = extension is ".txt" or ".log" or ".xml" or ".json" or ".jsonl";
            if (!textual && !bundle.includeDesync)
            {
                bundle.entries.Add(new { entry = relative, status = "omitted-binary-opt-in-required" });
                return;
            }
            ZipArchiveEntry entry = archive.CreateEntry(relative, CompressionLevel.Fastest);
            await using Stream output = entry.Open();
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            await using Stream input = snapshot is null ? new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : new MemoryStream(snapshot, writable: false);
            if (!textual)
            {
                await input.CopyToAsync(output, bundle.cancellationToken);
                bundle.entries.Add(new { entry = relative, status = "binary-not-redacted-may-contain-state" });
            }
            else
            {
                using StreamReader reader = new(input, Encoding.UTF8, true, leaveOpen: true);
                // The reader honours a byte order mark. The redacted text is re-encoded as UTF-8,
                // so the stored size can differ from length.
                byte[] content = Encoding.UTF8.GetBytes(DiagnosticRedaction.Redact(await reader.ReadToEndAsync(bundle.cancellationToken), extension, bundle.root, bundle.service!.DiagnosticSecrets));
                await output.WriteAsync(content, bundle.cancellationToken);
                bundle.entries.Add(new { entry = relative, status = "included-known-fields-and-user-paths-redacted" });
            }
            // Only included entries advance total, and by their source length, not by the
            // compressed or redacted size.
            total += length;
        }
    }

    private sealed class TemplateLabeler
    {
        public TemplateDefinitionContext context;
        public Func<TemplateField, TemplateField>? resolver;

        /// <summary>
        /// The resolver delegate is created on the first call and reused for later sections.
        /// </summary>
        internal TemplateSection Relabel(TemplateSection section) => section with { Fields = section.Fields.Select(resolver ??= ResolveField).ToArray() };

        /// <summary>
        /// With Definition "Apple", a matching Name and the label "red apple", Name becomes "red
        /// apple" and each ordinal "Apple" in Value is replaced. Without a label, both Name and
        /// Value get a suffix chosen by whether "Apple" is among the known definitions. A Name that
        /// differs from Definition is kept.
        /// </summary>
        internal TemplateField ResolveField(TemplateField field)
        {
            if (field.Definition is null)
            {
                return field;
            }
            string? label = context.Labels.GetValueOrDefault(field.Definition);
            string relatedValue = label is null ? field.Value : field.Value.Replace(field.Definition, label, StringComparison.Ordinal);
            return field with
            {
                Name = field.Name == field.Definition ? label ?? (context.Definitions.Contains(field.Definition) ? field.Definition + " · Bezeichnung unbekannt" : field.Definition + " · nicht aufgelöst") : field.Name,
                Value = label is null ? relatedValue + (context.Definitions.Contains(field.Definition) ? " · Bezeichnung unbekannt" : " · nicht aufgelöst") : relatedValue
            };
        }
    }

    /// <summary>
    /// Both Add methods write into the same sets, and a failed file sets incomplete instead of
    /// throwing, so a caller reads what was collected and checks the flag afterwards.
    /// </summary>
    private sealed class TemplateCatalog
    {
        public HashSet<string> active;
        public CancellationToken token;
        public HashSet<string> definitions;
        public Dictionary<string, string> labels;
        public bool incomplete;

        /// <summary>
        /// An element without IfModActive is always active; otherwise the attribute value must be
        /// in active, compared with that set's comparer.
        /// </summary>
        internal bool IsActive(XElement e) => e.Attribute("IfModActive") is null || active.Contains(e.Attribute("IfModActive")!.Value);

        internal void AddDefinitions(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in SafeFiles.EnumerateFiles(folder).Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Each child of the root is one definition; a document without a root yields
                    // nothing.
                    foreach (XElement def in TemplateFormats.Xml(ReadTemplateBytes(file)).Root?.Elements() ?? [])
                    {
                        string? defName = def.Element("defName")?.Value;
                        if (string.IsNullOrWhiteSpace(defName))
                        {
                            continue;
                        }
                        // The name is recorded even when no label is found.
                        _ = definitions.Add(defName);
                        // When there is no direct label, the label of the first "li" under
                        // degreeDatas is used.
                        string? label = def.Element("label")?.Value ?? def.Element("degreeDatas")?.Elements("li").FirstOrDefault()?.Element("label")?.Value;
                        if (!string.IsNullOrWhiteSpace(label))
                        {
                            // The last write wins, so between the two Add methods whichever runs
                            // later decides the label for a shared key.
                            labels[defName] = label;
                        }
                    }
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or XmlException)
                {
                    // Only read, access and XML errors are absorbed; any other exception,
                    // including cancellation, propagates.
                    incomplete = true;
                }
            }
        }

        internal void AddTranslations(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in SafeFiles.EnumerateFiles(folder).Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    foreach (XElement item in TemplateFormats.Xml(ReadTemplateBytes(file)).Root?.Elements() ?? [])
                    {
                        string key = item.Name.LocalName;
                        int dot = key.IndexOf('.');
                        // Only keys like "X.label" or "X.title" with a nonempty prefix count. For
                        // "Apple.label" the key becomes "Apple"; a key starting with a dot, or a
                        // nested one such as "Apple.stages.0.label", is skipped.
                        if (dot <= 0 || dot != key.LastIndexOf('.') || !(key.EndsWith(".label", StringComparison.Ordinal) || key.EndsWith(".title", StringComparison.Ordinal)))
                        {
                            continue;
                        }
                        // For "Apple.label" this stores the item text under "Apple".
                        labels[key[..dot]] = item.Value;
                    }
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or XmlException)
                {
                    incomplete = true;
                }
            }
        }
    }

    /// <summary>
    /// RelativeToRoot and RelativeEntry compute the same path relative to the library root.
    /// </summary>
    private sealed class LibraryScope
    {
        public string id;
        public Library library;
        internal bool IsLibrary(Library l) => l.Id == id;
        internal string RelativeToRoot(string p) => Path.GetRelativePath(library.RootPath, p);
        internal string RelativeEntry(string p) => Path.GetRelativePath(library.RootPath, p);
        internal bool IsOtherLibraryProfile(Profile p) => p.LibraryId != id;
    }

    private sealed class PackageMatch
    {
        public string packageId;
        /// <summary>
        /// Both the element name and the trimmed value are compared ignoring case.
        /// </summary>
        internal bool Matches(XElement e) => e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase) && e.Value.Trim().Equals(packageId, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class GameRoot
    {
        public string root;
        /// <summary>
        /// The mod folder is resolved under the root's "Game" folder, and a folder that does not
        /// exist gives false.
        /// </summary>
        internal bool HasModFolder(ModInventoryEntry mod) => Directory.Exists(SafeFiles.Resolve(Path.Combine(root, "Game"), mod.Folder));
    }
}
