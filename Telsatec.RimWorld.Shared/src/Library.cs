/*
 * Records a library by id and name, with its root path and the time it was last seen.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class Library
{
    public long SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string RootPath { get; set; } = "";
    public DateTimeOffset LastSeenUtc { get; set; }
}
