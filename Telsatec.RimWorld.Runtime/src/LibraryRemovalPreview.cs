/*
 * Immutable record pairing a library with two counts, an optional byte size and a flag.
 */
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed record LibraryRemovalPreview(
    Library Library,
    int Profiles,
    int Bases,
    long? Bytes,
    bool Pending);
