/*
 * Releases a profile's legacy hold, then its identity hold, then the optional library hold.
 */
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
internal sealed class ProfileLease(IDisposable identity, IDisposable legacy, IDisposable? library = null) : IDisposable
{
    public void Dispose() { legacy.Dispose(); identity.Dispose(); library?.Dispose(); }
}
