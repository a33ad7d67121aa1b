/*
 * Serializable shapes for the published catalog: a root record lists game builds and modpacks, and
 * each one points at its manifest through a file reference holding a path, SHA-256 text and byte
 * size.
 */
namespace Telsatec.RimWorld.Shared;

/// <summary>
/// A reference made with new() has an empty Path and Sha256 and a size of zero.
/// </summary>
public sealed class ArtifactRef { public string Path { get; set; } = ""; public string Sha256 { get; set; } = ""; public long SizeBytes { get; set; } }

/// <summary>
/// SchemaVersion starts at 1. ServerDirectory is the only nullable member, and every list starts
/// empty.
/// </summary>
public sealed class Catalog
{
    public long SchemaVersion { get; set; } = 1;
    public long CatalogRevision { get; set; }
    public DateTimeOffset GeneratedUtc { get; set; }
    public List<CatalogGame> Games { get; set; } = [];
    public List<CatalogPack> Modpacks { get; set; } = [];
    public ArtifactRef? ServerDirectory { get; set; }
    public List<OriginalDownload> OriginalDownloads { get; set; } = [];
}

public sealed class CatalogGame
{
    public string Line { get; set; } = "";
    public string Rid { get; set; } = "";
    public string CurrentReleaseId { get; set; } = "";
    public ArtifactRef Manifest { get; set; } = new();
}

public sealed class CatalogPack
{
    public string PackId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string GameLine { get; set; } = "";
    public long LatestSequence { get; set; }
    public Artwork Artwork { get; set; } = new();
    /// <summary>
    /// LatestSequence is stored alongside Releases, and nothing here keeps it equal to any
    /// release's Sequence.
    /// </summary>
    public List<CatalogPackRelease> Releases { get; set; } = [];
}

public sealed class CatalogPackRelease
{
    public string ReleaseId { get; set; } = "";
    public string Label { get; set; } = "";
    public long ProjectRevision { get; set; }
    public long Sequence { get; set; }
    public DateTimeOffset PublishedUtc { get; set; }
    public ArtifactRef Manifest { get; set; } = new();
}
