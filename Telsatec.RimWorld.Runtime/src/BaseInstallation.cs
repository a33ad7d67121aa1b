/*
 * Immutable record of an installed game build, its root and executable.
 */
namespace Telsatec.RimWorld.Runtime;

public sealed record BaseInstallation(
	string Id,
	string LibraryId,
	string GameLine,
	string Rid,
	string ReleaseId,
	long Build,
	string Root,
	string ExecutableRelativePath);
