/*
 * Immutable records carry base-installation data: a plan with target paths and byte counts, a
 * result pairing the installation with its vanilla profile and optional error, and provisioning
 * state.
 */
namespace Telsatec.RimWorld.Runtime;

using Telsatec.RimWorld.Shared;

public sealed record BaseInstallationPlan(
    string BasePath,
    string VanillaPath,
    bool VanillaExists,
    long LibraryAdditionalBytes,
    long VanillaCopyBytes);

public sealed record BaseInstallationResult(
    BaseInstallation Installation,
    Profile VanillaProfile,
    bool VanillaCreated,
    string? VanillaError);

public sealed record VanillaProvisionResult(Profile Profile, bool Created);

internal sealed record AutomaticVanillaState(
    string ProfileId,
    string LibraryId,
    string GameLine,
    string Rid,
    bool Completed);
