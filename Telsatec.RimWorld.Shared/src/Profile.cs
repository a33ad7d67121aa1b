/*
 * Describes a local install profile: its game line and installed build, a binding to a modpack
 * release, folder names under a root, and a backup policy, all mutable and with defaults.
 */
namespace Telsatec.RimWorld.Shared;

/// <summary>
/// ReleaseId and DesiredReleaseId are separate strings, so a binding can hold a wanted release that
/// differs from the recorded one. Sequence starts at zero.
/// </summary>
public sealed class ModBinding { public string Mode { get; set; } = ""; public string PackId { get; set; } = ""; public string ReleaseId { get; set; } = ""; public string DesiredReleaseId { get; set; } = ""; public long Sequence { get; set; } }

public sealed class BackupPolicy
{
    public bool AutomaticEnabled { get; set; }
    /// <summary>
    /// Manual backups are kept by default, while automatic backups start off with a retention count
    /// of zero.
    /// </summary>
    public bool KeepManualUntilDeleted { get; set; } = true;
    public long AutomaticRetentionCount { get; set; } = 0;
}

/// <summary>
/// Subfolder names default to Game, UserData, Sessions and Backups, and Root starts empty.
/// </summary>
public sealed class ProfilePaths { public string Root { get; set; } = ""; public string Game { get; set; } = "Game"; public string UserData { get; set; } = "UserData"; public string Sessions { get; set; } = "Sessions"; public string Backups { get; set; } = "Backups"; }

public sealed class Profile
{
    public long SchemaVersion { get; set; } = 1;
    public long Revision { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string LibraryId { get; set; } = "";
    public string GameLine { get; set; } = "";
    public string Rid { get; set; } = "";
    public string GameUpdatePolicy { get; set; } = "latestInLine";
    public string InstalledGameReleaseId { get; set; } = "";
    public string SourceProjectId { get; set; } = "";
    public string ClonedFromProfileId { get; set; } = "";
    public string InstallationState { get; set; } = "";
    public long InstalledGameBuild { get; set; }
    public ModBinding ModBinding { get; set; } = new();
    public ProfilePaths Paths { get; set; } = new();
    public BackupPolicy BackupPolicy { get; set; } = new();
}
