namespace Telsatec.RimWorld.Runtime;

/// <summary>Non-UI startup gate for on-board/full launcher self-updates.</summary>
public sealed class LauncherUpdateStartup
{
    /// <summary>
    /// Starts at the enum's default value until a transition method is called.
    /// </summary>
    public LauncherStartupState State { get; private set; }

    /// <summary>Catalog, profile, nested runtime and game-reference refreshes wait here.</summary>
    public bool AllowsBackgroundWork => State == LauncherStartupState.Current;

    /// <summary>Only a verified current launcher or a deliberately offered manual fallback may launch a game.</summary>
    public bool AllowsGameStart => State is LauncherStartupState.Current or LauncherStartupState.Failed;

    /// <summary>
    /// The transitions have no guards; callers are responsible for the order.
    /// </summary>
    public void Checking() => State = LauncherStartupState.Checking;
    public void Current() => State = LauncherStartupState.Current;
    public void Waiting() => State = LauncherStartupState.Waiting;
    public void Updating() => State = LauncherStartupState.Updating;
    public void Restarting() => State = LauncherStartupState.Restarting;
    public void Failed() => State = LauncherStartupState.Failed;
}
