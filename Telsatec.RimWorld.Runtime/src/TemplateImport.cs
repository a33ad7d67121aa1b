/*
 * Records describing a planned template copy into a profile, an import preview, and an archive
 * manifest whose entries carry each template's path, SHA-256, size and annotations.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed record TemplateCopyItem(
    TemplateReference Source,
    string SourceSha256,
    string TargetRelativePath,
    string? ExistingSha256,
    bool Skip);

public sealed record TemplateCopyPlan(
    string LibraryId,
    string ProfileId,
    long ProfileRevision,
    IReadOnlyList<TemplateCopyItem> Items,
    TemplateCompatibility Compatibility);

public sealed record TemplateCompatibility(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Only errors block a copy; warnings alone leave this true.
    /// </summary>
    public bool CanCopy => Errors.Count == 0;
}

public sealed record TemplateImportPreview(
    string SourcePath,
    string SourceSha256,
    IReadOnlyList<TemplateInfo> Entries);

internal sealed record TemplatePayload(
    TemplateInfo Info,
    byte[] Bytes,
    TemplateAnnotations Annotations);

internal sealed class TemplateArchiveManifest
{
    /// <summary>
    /// The initializers act as defaults, so when System.Text.Json reads JSON that omits these
    /// properties, they keep schema 1 and this kind.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string Kind { get; set; } = "telsatec-rimworld-templates";
    /// <summary>
    /// Starts empty so entries can be added without a null check.
    /// </summary>
    public List<TemplateArchiveItem> Entries { get; set; } = [];
}

internal sealed record TemplateArchiveItem(
    string Path,
    string Sha256,
    long SizeBytes,
    string Filename,
    TemplateKind TemplateKind,
    string FormatVersion,
    TemplateAnnotations Annotations);
