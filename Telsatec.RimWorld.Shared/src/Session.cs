/*
 * Records one game run for a profile: the executable, the game and modpack release ids, a
 * completeness marker, observed processes with evidence text, log files, and start and end times.
 */
namespace Telsatec.RimWorld.Shared;

public sealed record SessionProcess(long Pid, DateTimeOffset StartedUtc, string ExecutableRelativePath, string Evidence);

public sealed class Session
{
    public long SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Pid and ProcessStartedUtc sit beside the Processes list, where each SessionProcess also
    /// holds its own pid and start time.
    /// </summary>
    public long Pid { get; set; }
    public string Id { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public string GameReleaseId { get; set; } = "";
    public string ModpackReleaseId { get; set; } = "";
    public string Completeness { get; set; } = "";
    public List<SessionProcess> Processes { get; set; } = [];
    public List<string> LogFiles { get; set; } = [];
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset ProcessStartedUtc { get; set; }
    public DateTimeOffset EndedUtc { get; set; }
}
