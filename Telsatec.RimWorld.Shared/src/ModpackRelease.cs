/*
 * One published modpack release: its identity and sequence, the game line and Rids it targets, the
 * active and required DLC package ids, artwork, the package reference, the mod inventory and the
 * config rules.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class ModpackRelease
{
    public long SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Sequence and ProjectRevision both start at zero and are separate numbers. CatalogPackRelease
    /// carries the same pair.
    /// </summary>
    public long Sequence { get; set; }
    public string PackId { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public string Label { get; set; } = "";
    public string GameLine { get; set; } = "";
    public string Changelog { get; set; } = "";
    public List<string> Rids { get; set; } = [];
    public List<string> ActivePackageIds { get; set; } = [];
    public List<string> RequiredDlcPackageIds { get; set; } = [];
    public long ProjectRevision { get; set; }
    public DateTimeOffset PublishedUtc { get; set; }
    public Artwork Artwork { get; set; } = new();
    public ArtifactRef Package { get; set; } = new();
    public List<ModInventoryEntry> Mods { get; set; } = [];
    public List<ConfigRule> ConfigRules { get; set; } = [];
}
