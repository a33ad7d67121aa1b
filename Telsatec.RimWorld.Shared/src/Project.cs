/*
 * A local modpack project: its identity and revision, relative paths to the rules, config
 * template, translation workspace and artwork, the active package ids and the mod inventory.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class ProjectArtworkRelativePaths { public string Cover { get; set; } = ""; public string Banner { get; set; } = ""; }

public sealed class Project
{
    public long SchemaVersion { get; set; } = 1;
    public long Revision { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string GameLine { get; set; } = "";
    public string RulesRelativePath { get; set; } = "";
    public string ConfigTemplateRelativePath { get; set; } = "";
    public string TranslationWorkspaceRelativePath { get; set; } = "";
    /// <summary>
    /// LastPublishedRevision is kept beside Revision, and both start at zero.
    /// MultiplayerCompatibility stays null until a version and content hash binding is set.
    /// </summary>
    public long LastPublishedRevision { get; set; }
    public List<string> ActivePackageIds { get; set; } = [];
    public List<ModInventoryEntry> Mods { get; set; } = [];
    public MultiplayerCompatibilityBinding? MultiplayerCompatibility { get; set; }
    public ProjectArtworkRelativePaths ArtworkRelativePaths { get; set; } = new();
}
