/*
 * Serializable shapes for a game build manifest that is split into archive components, plus a
 * directory of servers with host, port, transport and password fields.
 */
namespace Telsatec.RimWorld.Shared;

/// <summary>
/// Build and PublishedUtc start at zero, and the three relative paths start empty.
/// UnpackedSizeBytes is stored apart from the per-component sizes, and nothing here sums them.
/// </summary>
public sealed class GameRelease
{
    public long SchemaVersion { get; set; } = 1;
    public long Build { get; set; }
    public string ReleaseId { get; set; } = "";
    public string GameLine { get; set; } = "";
    public string Rid { get; set; } = "";
    public string ExecutableRelativePath { get; set; } = "";
    public string ModRootRelativePath { get; set; } = "";
    public string VersionFileRelativePath { get; set; } = "";
    public DateTimeOffset PublishedUtc { get; set; }
    public List<GameComponent> Components { get; set; } = [];
    public long UnpackedSizeBytes { get; set; }
}

/// <summary>
/// Each component points at its archive through ArtifactRef. It carries its own StripPrefix and
/// TargetRelativePath, both empty by default, alongside the package ids it lists.
/// </summary>
public sealed class GameComponent
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public ArtifactRef Archive { get; set; } = new();
    public string StripPrefix { get; set; } = "";
    public string TargetRelativePath { get; set; } = "";
    public List<string> PackageIds { get; set; } = [];
    public long UnpackedSizeBytes { get; set; }
}

public sealed class ServerDirectory
{
    public long SchemaVersion { get; set; } = 1;
    public long Revision { get; set; }
    public List<Server> Servers { get; set; } = [];
}

public sealed class Server
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Transport { get; set; } = "";
    public string Password { get; set; } = "";
    public long Port { get; set; }
}
