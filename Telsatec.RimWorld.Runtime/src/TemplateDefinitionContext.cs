/*
 * Bundles a string label map, three string sets and an incompleteness flag; the record's
 * collections stay mutable in place.
 */
namespace Telsatec.RimWorld.Runtime;

internal sealed record TemplateDefinitionContext(
  Dictionary<string, string> Labels,
  HashSet<string> Definitions,
  HashSet<string> Active,
  HashSet<string> Installed,
  bool Incomplete);
