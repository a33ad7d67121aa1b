using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Reads config and mod metadata XML safely and applies a release's config rules to the staged
/// copies in Config.next.
/// </summary>
public static class ConfigRules
{
    /// <summary>
    /// The reader stops with an XmlException past 16 Mi characters, so an oversized file is never
    /// read to its end.
    /// </summary>
    const int MaximumDocumentCharacters = 16 * 1024 * 1024;

    public static XDocument ReadXml(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // DTDs and external resolution are disabled; whitespace is kept so a document saved again
        // with SaveOptions.DisableFormatting keeps its layout.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumDocumentCharacters });
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Writes the result of each rule into stagedConfigRoot, which already holds copies of the
    /// existing user files. A rule without selectors manages the whole file; with selectors only the
    /// selected values of the template are merged into the existing file. preserveSettings keeps
    /// every value the user file already has and only adds missing ones.
    /// </summary>
    public static void Apply(string stagedConfigRoot, string templateRoot, IReadOnlyList<ConfigRule> rules, bool preserveSettings)
    {
        foreach (var rule in rules.Where(r => r.Mode is not "personal" and not "exclude"))
        {
            var template = SafeFiles.Resolve(templateRoot, rule.Path);
            // A file the template does not contain leaves the staged copy, and so the user file,
            // unchanged.
            if (!File.Exists(template)) continue;
            var target = SafeFiles.Resolve(stagedConfigRoot, rule.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Without a user file there is nothing to merge into, so the template version is used
            // as a whole.
            if (!File.Exists(target) || rule.Selectors.Count == 0) { if (!File.Exists(target) || !preserveSettings) File.Copy(template, target, true); continue; }
            var source = ReadXml(template); var document = ReadXml(target);
            if (source.Root!.Name != document.Root!.Name) throw new RuntimeException("ConfigRuleInvalid", "Konfigurationsdatei passt nicht zur Vorlage: " + rule.Path);
            foreach (var entry in rule.Selectors)
            {
                var value = Select(source, entry, rule);
                // A selector the template does not fill leaves the user value alone.
                if (value is null) continue;
                var existing = Select(document, entry, rule);
                if (preserveSettings && existing is not null && (entry.ValueKind != "attribute" || existing.Attribute(entry.AttributeName) is not null)) continue;
                var element = existing ?? Create(document, value);
                switch (entry.ValueKind)
                {
                    case "attribute": element.SetAttributeValue(entry.AttributeName, value.Attribute(entry.AttributeName)?.Value); break;
                    case "text": element.Value = value.Value; break;
                    case "element": element.ReplaceWith(new XElement(value)); break;
                    default: throw new RuntimeException("ConfigRuleInvalid", $"Unbekannte Werteart {entry.ValueKind} in der Konfigurationsregel für {rule.Path}.");
                }
            }
            document.Save(target, SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// A selector is an XPath expression that must match at most one element, so a merge never
    /// guesses which of several values is meant.
    /// </summary>
    static XElement? Select(XDocument document, ManagedXmlEntry entry, ConfigRule rule)
    {
        var matches = document.XPathSelectElements(entry.Selector).Take(2).ToList();
        if (matches.Count > 1) throw new RuntimeException("ConfigRuleInvalid", $"Selektor {entry.Selector} ist in {rule.Path} nicht eindeutig.");
        return matches.SingleOrDefault();
    }

    /// <summary>
    /// Creates the template element's ancestor chain below the common root by name, reusing the
    /// first existing element of each name, and appends a new empty element to it.
    /// </summary>
    static XElement Create(XDocument document, XElement template)
    {
        var current = document.Root!;
        foreach (var name in template.Ancestors().Reverse().Skip(1).Select(e => e.Name)) { var next = current.Element(name); if (next is null) current.Add(next = new XElement(name)); current = next; }
        var created = new XElement(template.Name); current.Add(created);
        return created;
    }
}
