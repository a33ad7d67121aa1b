/*
 * Describes a published launcher build for one Rid: its version, entry path, release notes, update
 * build number, lower and upper protocol bounds, and the package file reference.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class LauncherUpdate
{
    public long SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "";
    public string Rid { get; set; } = "";
    public string EntryRelativePath { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public long UpdateBuild { get; set; }
    public long ProtocolMin { get; set; }
    public long ProtocolMax { get; set; }
    public DateTimeOffset PublishedUtc { get; set; }
    public ArtifactRef Package { get; set; } = new();
}
