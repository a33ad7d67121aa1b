/*
 * Reads template files from raw bytes (.pcc single colonist, .pcp group, .rid ideology), checks
 * them and builds a TemplateInfo summary with German display labels. Xml limits size, bans DTDs,
 * entity expansion and deep nesting before loading an XDocument. Inspect checks the extension
 * against the root element and version, then turns the pawns or the ideology into TemplateSection
 * lists through local helpers that share the sections, definitions and memberNames collections.
 * Extension and ProfileDirectory map a kind back to its file extension and folder, and the two
 * types at the end hold per-file hashes and a phase for a transfer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Telsatec.RimWorld.Runtime;

public static class TemplateFormats
{
    /// <summary>
    /// The one limit is used twice: for the raw byte length and as the character cap given to the
    /// XML readers.
    /// </summary>
    public const int MaximumDocumentBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Parses the bytes in two passes over the same stream: a check-only prepass, then the real
    /// load.
    /// </summary>
    internal static XDocument Xml(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException("Vorlagendatei ist leer oder größer als 16 MiB.");
        }

        using var memory = new MemoryStream(bytes, false);
        var safeSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumDocumentBytes,
            MaxCharactersFromEntities = 0,
        };
        // The prepass sets entity expansion to zero and fails once any node sits deeper than 128
        // (the root is depth 0). The stream stays open after this reader is disposed because
        // CloseInput defaults to false.
        using (var prepass = XmlReader.Create(memory, safeSettings))
        {
            while (prepass.Read())
            {
                if (prepass.Depth > 128)
                {
                    throw new InvalidDataException("Die XML-Vorlage ist zu tief verschachtelt.");
                }
            }
        }

        // The prepass read the stream to its end, so without this rewind Load would get no input.
        memory.Position = 0;
        using var reader = XmlReader.Create(memory, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumDocumentBytes,
        });
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Returns the summary, or throws InvalidDataException for a bad name, extension, root, version
    /// or missing pawn data.
    /// </summary>
    public static TemplateInfo Inspect(byte[] bytes, string filename)
    {
        // Drops any directory part, so only the bare name is checked and stored.
        filename = Path.GetFileName(filename);
        SafeFiles.ValidateRelative(filename);
        var document = Xml(bytes);
        var root = document.Root ?? throw new InvalidDataException("Die Vorlage hat kein XML-Wurzelelement.");
        // The extension is lower-cased first, so "Team.PCP" is read as a group.
        var kind = Path.GetExtension(filename).ToLowerInvariant() switch
        {
            ".pcc" => TemplateKind.Colonist,
            ".pcp" => TemplateKind.Group,
            ".rid" => TemplateKind.Ideology,
            _ => throw new InvalidDataException("Unterstützt werden .pcc, .pcp und .rid."),
        };
        // Group files must have a "preset" root, so the payload is a nested "preset" if one
        // exists, otherwise the root itself.
        var payload = kind == TemplateKind.Group ? root.Element("preset") ?? root : root;
        // Ideology files are never checked for a version. Other kinds with no version tag get
        // "Unbekannt", which then fails the check below.
        var version = kind == TemplateKind.Ideology ? "1.6" : Value(payload, "version", "Unbekannt");
        // && binds tighter than ||, so each line pairs one kind with its required root name.
        if (kind == TemplateKind.Colonist && root.Name.LocalName != "character" ||
            kind == TemplateKind.Group && root.Name.LocalName != "preset" ||
            kind == TemplateKind.Ideology && root.Name.LocalName != "savedideo")
        {
            throw new InvalidDataException("Dateiendung und Vorlagenformat passen nicht zusammen.");
        }

        if (!(kind == TemplateKind.Ideology ||
              version is "3" or "4" or "5"))
        {
            throw new InvalidDataException("Diese Prepare-Carefully-Vorlagenversion wird noch nicht unterstützt: " + version);
        }
        // Shared state for the local helpers: sections in output order, every definition id seen
        // (ordinal, duplicates merged), and pawn id to display name.
        var sections = new List<TemplateSection>();
        var definitions = new HashSet<string>(StringComparer.Ordinal);
        var memberNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var name = Path.GetFileNameWithoutExtension(filename);

        // Maps known XML element names to German labels. Unknown names pass through unchanged.
        string FieldLabel(string name) => name switch
        {
            "def" or "name" or "skill" => "Bezeichnung",
            "value" or "level" => "Wert",
            "passion" => "Leidenschaft",
            "degree" => "Ausprägung",
            "count" => "Anzahl",
            "severity" => "Schwere",
            "source" => "Von",
            "target" => "Zu",
            "bodyPart" => "Körperteil",
            "stuffDef" => "Material",
            var other => other,
        };
        // Translates gender and passion values. Anything else is shown as it is.
        static string DisplayValue(string value) => value switch
        {
            "None" => "Keine",
            "Minor" => "Interesse",
            "Major" => "Große Leidenschaft",
            "Male" => "Männlich",
            "Female" => "Weiblich",
            var other => other,
        };

        void AddSection(string title, params TemplateField[] fields)
            => sections.Add(new TemplateSection(title, fields));
        // Records the value as a definition unless it is empty or the "Unbekannt" placeholder. The
        // placeholder also gets a null id.
        TemplateField Definition(string label, string value)
        {
            if (value != "Unbekannt" && value.Length > 0)
            {
                definitions.Add(value);
            }
            return new TemplateField(label, value, value == "Unbekannt" ? null : value);
        }
        // Handles the parallel-list layout: names, values and passions are paired by their li
        // index. For example, names "Shooting", values "8" and passions "Major" give the field
        // "Shooting" with "8 · Leidenschaft: Major". A missing index gives "Unbekannt".
        void AddNames(string title, XElement? names, XElement? values, XElement? passions)
        {
            if (names == null)
            {
                AddNode(title, null);
                return;
            }
            var fields = names.Elements("li").Select((e, index)
                =>
            {
                definitions.Add(e.Value);
                return new TemplateField(
                    e.Value,
                    (values?.Elements("li").ElementAtOrDefault(index)?.Value ?? "Unbekannt")
                    + (passions != null ? " · Leidenschaft: " + (passions.Elements("li").ElementAtOrDefault(index)?.Value ?? "Unbekannt") : ""),
                    e.Value);
            }).ToArray();
            sections.Add(new TemplateSection(title, fields));
        }
        // A missing node, or one marked IsNull="True", becomes a single placeholder field rather
        // than being skipped.
        void AddNode(string title, XElement? node)
        {
            if (node == null || node.Attribute("IsNull")?.Value == "True")
            {
                sections.Add(new TemplateSection(title, new[] { new TemplateField("Angabe", "Nicht in der Vorlage angegeben") }));
                return;
            }
            var list = new List<TemplateField>();
            foreach (var child in node.Elements())
            {
                // The id comes from the first of def, skill, trait, geneDef or thingDef. "name" is
                // used only inside a skills node.
                var id = child.Element("def")?.Value ?? child.Element("skill")?.Value ??
                    child.Element("trait")?.Value ?? child.Element("geneDef")?.Value ?? child.Element("thingDef")?.Value ??
                    (node.Name.LocalName == "skills" ? child.Element("name")?.Value : null);
                if (id == null && !child.HasElements && child.Name.LocalName == "li")
                {
                    id = child.Value;
                }
                if (id != null && id.Length > 0)
                {
                    definitions.Add(id);
                }
                // For a structured child, each element becomes "Label: value". Nested elements are
                // flattened to their leaf texts. Pawn ids are replaced by names from memberNames,
                // so a relationship's source id shows as the pawn's name.
                var value = child.HasElements
                    ? string.Join(" · ", child.Elements().Select(e =>
                        e.HasElements
                            ? FieldLabel(e.Name.LocalName) + ": " + string.Join(", ", e.Descendants()
                                .Where(d => !d.HasElements).Select(d => memberNames.GetValueOrDefault(d.Value, d.Value)))
                            : FieldLabel(e.Name.LocalName) + ": " + memberNames.GetValueOrDefault(e.Value, DisplayValue(e.Value))))
                    : DisplayValue(child.Value);
                list.Add(new TemplateField(id ?? child.Name.LocalName, value.Length == 0 ? "Unbekannt" : value, id));
                // Genes also record every leaf li and every leaf whose name contains "Def"
                // anywhere beneath the child.
                if (node.Name.LocalName == "genes")
                {
                    foreach (var item in child.DescendantsAndSelf().Where(e => !e.HasElements && (e.Name.LocalName == "li" || e.Name.LocalName.Contains("Def", StringComparison.Ordinal))))
                    {
                        if (!string.IsNullOrWhiteSpace(item.Value))
                        {
                            definitions.Add(item.Value);
                        }
                    }
                }
            }
            sections.Add(new TemplateSection(title, list.Count > 0 ? list : [new TemplateField("Angabe", "Keine gespeicherten Einträge")]));
        }

        // The ideology name in the file replaces the file-stem default.
        if (kind == TemplateKind.Ideology)
        {
            var ideo = root.Element("ideo") ?? throw new InvalidDataException("Ideologiedaten fehlen.");
            name = Value(ideo, "name", name);
            AddSection("Überblick", new TemplateField("Name", name), new TemplateField("Beschreibung", Value(ideo, "description")));
            foreach (var (title, element) in new[] { ("Memes", "memes"), ("Grundsätze", "precepts") })
            {
                AddNode(title, ideo.Element(element));
            }
            // Roles, rituals and relics are precept li entries whose Class attribute contains the
            // keyword, ignoring case. They are copied so the source tree is untouched, and also
            // still appear under "Grundsätze". If none match, the dedicated roles, rituals or
            // relics element is used.
            foreach (var (title, preceptClass) in new[] { ("Rollen", "Role"), ("Rituale", "Ritual"), ("Relikte", "Relic") })
            {
                var items = ideo.Element("precepts")?.Elements("li")
                    .Where(e => e.Attribute("Class")?.Value.Contains(preceptClass, StringComparison.OrdinalIgnoreCase) == true)
                    .Select(e => new XElement(e)).ToArray() ?? Array.Empty<XElement>();
                AddNode(title, items.Length != 0
                    ? new XElement("items", items)
                    : ideo.Element(title == "Rollen" ? "roles" : title == "Rituale" ? "rituals" : "relics"));
            }
        }
        else
        {
            // A group with no "pawns" element ends up empty and fails below, while a colonist file
            // without "pawn" throws at once.
            var pawns = kind == TemplateKind.Group
                ? payload.Element("pawns")?.Elements("li").ToArray() ?? Array.Empty<XElement>()
                : new[] { payload.Element("pawn") ?? throw new InvalidDataException("Kolonistendaten fehlen.") };
            if (pawns.Length == 0)
            {
                throw new InvalidDataException("Die Vorlage enthält keine Kolonisten.");
            }
            // All ids are collected before any section is built, so references resolve whatever
            // the pawn order. If an id repeats, the later pawn's name wins.
            foreach (var pawn in pawns)
            {
                var pawnId = pawn.Element("id");
                if (pawnId != null)
                {
                    memberNames[pawnId.Value] = string.Join(" ", new[] { Value(pawn, "firstName", ""), Value(pawn, "nickName", ""), Value(pawn, "lastName", "") }.Where(v => v.Length > 0));
                }
            }
            foreach (var pawn in pawns)
        {
            var actorName = string.Join(" ", new[] { Value(pawn, "firstName", ""), Value(pawn, "nickName", ""), Value(pawn, "lastName", "") }.Where(v => v.Length > 0));
            if (actorName.Length == 0)
            {
                actorName = "Name unbekannt";
            }
            // For a colonist file, the template name becomes the pawn's name.
            if (kind == TemplateKind.Colonist)
            {
                name = actorName;
            }
            // Group sections start with the member's name so the same titles from different pawns
            // can be told apart.
            var prefix = kind == TemplateKind.Group ? actorName + " · " : "";
            AddSection(prefix + "Überblick",
                new TemplateField("Name", actorName),
                new TemplateField("Geschlecht", DisplayValue(Value(pawn, "gender"))),
                new TemplateField("Biologisches Alter", Age(pawn, "biologicalAgeInTicks", "biologicalAge")),
                new TemplateField("Chronologisches Alter", Age(pawn, "chronologicalAgeInTicks", "chronologicalAge")),
                Definition("Kindheit", Value(pawn, "childhood")), Definition("Erwachsenenleben", Value(pawn, "adulthood")),
                Definition("Spezies", Value(pawn, "thingDef")));
            // The structured skills and traits elements take priority. The parallel-list layout is
            // read only when they are missing.
            var skills = pawn.Element("skills");
            if (skills != null)
            {
                AddNode(prefix + "Fähigkeiten", skills);
            }
            else
            {
                AddNames(prefix + "Fähigkeiten", pawn.Element("skillNames"), pawn.Element("skillValues"), pawn.Element("passions"));
            }
            var traits = pawn.Element("traits");
            if (traits != null)
            {
                AddNode(prefix + "Eigenschaften", traits);
            }
            else
            {
                AddNames(prefix + "Eigenschaften", pawn.Element("traitNames"), pawn.Element("traitDegrees"), null);
            }
            AddNode(prefix + "Gesundheit", pawn.Element("hediffs"));
            AddNode(prefix + "Verletzungen", pawn.Element("injuries"));
            AddNode(prefix + "Implantate", pawn.Element("implants"));
            AddNode(prefix + "Gene", pawn.Element("genes"));
            AddNode(prefix + "Kleidung", pawn.Element("apparel"));
            AddNode(prefix + "Ausrüstung", pawn.Element("possessions"));
            }
            // Group-wide sections come after all per-pawn sections.
            if (kind == TemplateKind.Group)
            {
                AddNode("Beziehungen", payload.Element("relationships"));
                AddNode("Eltern und Kinder", payload.Element("parentChildGroups"));
                AddNode("Gruppenausrüstung", payload.Element("equipment"));
            }
        }

        // The hash is the lowercase SHA-256 hex of the original bytes. Mods come from the
        // payload's "mods" text for pawn templates, or from meta/modNames joined with ", " for
        // ideologies.
        return new TemplateInfo(
            Convert.ToHexStringLower(SHA256.HashData(bytes)), filename, kind, version, name,
            Value(root.Element("meta"), "gameVersion", null), sections, definitions.ToArray(),
            kind != TemplateKind.Ideology
                ? Value(payload, "mods", null)
                : string.Join(", ", root.Element("meta")?.Element("modNames")?.Elements("li").Select(e => e.Value) ?? Array.Empty<string>()));
    }

    /// <summary>
    /// Returns the fallback when the element or child is missing or only whitespace. The attribute
    /// tells nullable analysis that a non-null fallback gives a non-null result.
    /// </summary>
    [return: NotNullIfNotNull(nameof(fallback))]
    private static string? Value(XElement? element, string key, string? fallback = "Unbekannt")
    {
        var value = element?.Element(key);
        return value == null || string.IsNullOrWhiteSpace(value.Value) ? fallback : value.Value;
    }

    /// <summary>
    /// Divides the tick count by 3,600,000 and formats it in German, so 91,800,000 ticks gives
    /// "25,5 Jahre". If the tick value is missing (the "Unbekannt" fallback) or not an integer, it
    /// uses the years element instead.
    /// </summary>
    private static string Age(XElement pawn, string ticks, string years)
        => long.TryParse(Value(pawn, ticks), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? (value / 3_600_000d).ToString("0.#", CultureInfo.GetCultureInfo("de-DE")) + " Jahre"
            : Value(pawn, years);

    /// <summary>
    /// Any kind other than Colonist or Group maps to ".rid".
    /// </summary>
    internal static string Extension(TemplateKind kind) => kind switch
    {
        TemplateKind.Colonist => ".pcc",
        TemplateKind.Group => ".pcp",
        _ => ".rid",
    };

    internal static string ProfileDirectory(TemplateKind kind) => kind == TemplateKind.Ideology ? "UserData/Ideos" : "UserData/PrepareCarefully";
}

/// <summary>
/// Pairs a target path with its new content hash and the hash it had before.
/// </summary>
internal sealed record TemplateTransferFile(string Target, string NewHash, string PreviousHash);

/// <summary>
/// Mutable, with settable properties, defaults of empty strings, phase "preparing" and an empty
/// file list.
/// </summary>
internal sealed class TemplateTransferJournal
{
    public string ProfileId { get; set; } = "";
    public string LibraryId { get; set; } = "";
    public string OperationId { get; set; } = "";
    public string Phase { get; set; } = "preparing";
    public List<TemplateTransferFile> Files { get; set; } = [];
}
