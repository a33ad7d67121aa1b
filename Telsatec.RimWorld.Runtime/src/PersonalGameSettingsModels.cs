/*
 * Serializable models for personal game settings: per-field modes and values, plus revision and
 * bookkeeping state.
 */
namespace Telsatec.RimWorld.Runtime;

using System.Text.Json.Serialization;

/// <summary>
/// With no arguments a setting inherits and carries no value.
/// </summary>
public sealed record GameSetting(string Mode = "inherit", string? Value = null);

public sealed class GameSettingsValues
{
    public Dictionary<string, GameSetting> Fields { get; set; } = [];

    /// <summary>
    /// Defaults give only the language field an explicit value.
    /// </summary>
    public static GameSettingsValues Defaults() => new()
    {
        Fields = new() { ["language"] = new("value", "German (Deutsch)") }
    };
}

public sealed class PersonalGameSettingsState
{
    public long Revision { get; set; }
    public bool Initialized { get; set; }
    public List<string> GameManagedFields { get; set; } = [];
    public GameSettingsValues Overrides { get; set; } = new();
    public Dictionary<string, string> Observed { get; set; } = [];
    public Dictionary<string, string> Applied { get; set; } = [];
}
