using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Picks the catalog entries a profile should be on. Null means no catalog offer applies, and
/// callers then leave that part of the profile unchanged.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Only profiles following "latestInLine" get the current release of their game line and rid.
    /// External and local test games come from outside the catalog and are never replaced by it.
    /// </summary>
    public static CatalogGame? GameFor(Profile profile, Catalog catalog)
        => profile.Type is "external" or "localTest" || profile.GameUpdatePolicy != "latestInLine" ? null
            : catalog.Games.FirstOrDefault(g => g.Line == profile.GameLine && g.Rid == profile.Rid);

    /// <summary>
    /// Only official profiles bound to a pack of their game line get a release. A pinned binding
    /// gets its desired release, or the installed one when none is desired; otherwise, and for a
    /// pin without any release, the pack's latest sequence is offered.
    /// </summary>
    public static CatalogPackRelease? PackFor(Profile profile, Catalog catalog)
    {
        var binding = profile.ModBinding;
        if (profile.Type is not ("official" or "officialLatest" or "officialPinned") || binding.PackId.Length == 0) return null;
        var pack = catalog.Modpacks.FirstOrDefault(p => p.PackId == binding.PackId && p.GameLine == profile.GameLine);
        var pinned = binding.Mode != "pinned" ? "" : binding.DesiredReleaseId.Length > 0 ? binding.DesiredReleaseId : binding.ReleaseId;
        return pack?.Releases.FirstOrDefault(r => pinned.Length > 0 ? r.ReleaseId == pinned : r.Sequence == pack.LatestSequence);
    }
}
