/*
 * Contract for capturing processes under a game root and terminating one.
 */
namespace Telsatec.RimWorld.Runtime;

internal interface IProfileProcesses
{
    IReadOnlyList<ProfileProcess> Capture(string gameRoot);
    Task TerminateAsync(ProfileProcess expected, CancellationToken token);
}
