/*
 * Lists the states a launcher startup check can report, including failure.
 */
namespace Telsatec.RimWorld.Runtime;

public enum LauncherStartupState
{
	Checking,
	Current,
	Waiting,
	Updating,
	Restarting,
	Failed
}
