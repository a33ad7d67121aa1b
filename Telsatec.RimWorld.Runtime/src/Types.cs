/*
 * Immutable records describe a template catalog: each entry pairs a reference with parsed info,
 * annotations and a source name, and the info nests sections of named fields.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Only Source and Id must be given; the other three default to null when omitted.
/// </summary>
public sealed record TemplateReference(string Source, string Id, string? LibraryId = null, string? ProfileId = null, string? RelativePath = null);
public sealed record TemplateAnnotations(string Title = "", string Notes = "", string[]? Tags = null);
public sealed record TemplateField(string Name, string Value, string? Definition = null);
public sealed record TemplateSection(string Title, IReadOnlyList<TemplateField> Fields);
/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record TemplateInfo(string Sha256, string OriginalFilename, TemplateKind Kind, string FormatVersion, string Name, string GameVersion, IReadOnlyList<TemplateSection> Sections, IReadOnlyList<string> Definitions, string? ModContext);
public sealed record TemplateEntry(TemplateReference Reference, TemplateInfo Info, TemplateAnnotations Annotations, string SourceName);
public sealed record TemplateCatalog(IReadOnlyList<TemplateEntry> Entries, IReadOnlyList<string> Issues);
