/*
 * Pairs a source directory with a target path, which LocalModPreparation requires to be of the
 * form Mods/<folder>.
 */
namespace Telsatec.RimWorld.Runtime;

public sealed record LocalModSource(string SourceRoot, string TargetRelativePath);
