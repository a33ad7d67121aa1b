/*
 * Mod and configuration-rule records shared by projects and modpack releases. They hold mod
 * identity and origin fields, plus config paths with a mode, a reason and XML selector entries.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class ManagedXmlEntry { public string Selector { get; set; } = ""; public string ValueKind { get; set; } = ""; public string AttributeName { get; set; } = ""; }

public sealed class ConfigRule
{
    public string Path { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<ManagedXmlEntry> Selectors { get; set; } = [];
}

public sealed class ModInventoryEntry
{
    public string PackageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Origin { get; set; } = "";
    public string SteamId { get; set; } = "";
    public string ContentHash { get; set; } = "";
    /// <summary>
    /// SupportedLines starts empty, so a new entry lists no game lines until they are filled in.
    /// </summary>
    public List<string> SupportedLines { get; set; } = [];
}

public sealed class MultiplayerCompatibilityBinding { public string Version { get; set; } = ""; public string ContentHash { get; set; } = ""; }
