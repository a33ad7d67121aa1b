/*
 * Artwork data: optional cover and banner file references, a screenshot list and a focal point,
 * each starting empty or null.
 */
namespace Telsatec.RimWorld.Shared;

public sealed class ArtworkFocalPoint { public double X { get; set; } public double Y { get; set; } }

public sealed class Artwork
{
    public ArtifactRef? Cover { get; set; } public ArtifactRef? Banner { get; set; } public List<ArtifactRef> Screenshots { get; set; } = []; public ArtworkFocalPoint FocalPoint { get; set; } = new();
}
