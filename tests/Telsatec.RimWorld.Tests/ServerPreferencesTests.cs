/*
 * Checks how the central server directory is combined with built-in servers and merged into the
 * user's own list. The S helper builds servers with valid defaults, and Show prints id, host and
 * transport in ordinal order, so list order never matters. Merge takes the user's current list,
 * the previously received central list, the newly received one, the override ids and the hidden
 * ids.
 */
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

public sealed class ServerPreferencesTests
{
    static Server S(string id, string host = "h", string transport = "vpn", long port = 30502) => new() { Id = id, Name = id, Host = host, Transport = transport, Port = port };
    static string Show(IEnumerable<Server> servers) => string.Join(" ", servers.Select(s => $"{s.Id}@{s.Host}/{s.Transport}").Order(StringComparer.Ordinal));

    /// <summary>
    /// Central A replaces default A, lowercase a stays as a separate server, and central transport
    /// direct is shown as internet.
    /// </summary>
    [Fact]
    public void Combine_CentralWinsIdsAreCaseSensitiveAndDirectBecomesInternet()
        => Assert.Equal("A@central/internet a@default/vpn b@default/vpn",
            Show(ServerPreferencesMerge.Combine([S("A", "default"), S("a", "default"), S("b", "default")], [S("A", "central", "direct")])));

    /// <summary>
    /// Each row breaks exactly one rule: an empty id, a blank host, an unknown transport, or a port
    /// above 65535.
    /// </summary>
    [Theory]
    [InlineData("", "h", "vpn", 30502)]
    [InlineData("x", " ", "vpn", 30502)]
    [InlineData("x", "h", "tor", 30502)]
    [InlineData("x", "h", "vpn", 65536)]
    public void Combine_OneInvalidServerRejectsDirectory(string id, string host, string transport, long port)
        => Assert.Throws<InvalidDataException>(() => ServerPreferencesMerge.Combine([S("ok")], [S("ok2"), S(id, host, transport, port)]));

    [Fact]
    public void Merge_KeepsOverridesAndLocalEntriesHidesHiddenAndRefreshesUntouched()
    {
        var previous = new[] { S("edited", "old"), S("plain", "old"), S("hidden", "old") };
        var current = new[] { S("edited", "mine"), S("plain", "old"), S("own", "mine") };
        var incoming = new[] { S("edited", "new"), S("plain", "new"), S("hidden", "new"), S("fresh", "new", "direct") };
        // edited differs from the previous central copy, so it counts as a user change; plain
        // matches it and is refreshed; own was never central; hidden is listed as hidden.
        var result = ServerPreferencesMerge.Merge(current, previous, incoming, [], ["hidden"]);
        Assert.Equal("edited@mine/vpn fresh@new/internet own@mine/vpn plain@new/vpn", Show(result.Servers));
        Assert.Equal(["edited"], result.OverrideIds);
        // The stored central list keeps the incoming servers, apart from direct being shown as
        // internet.
        Assert.Equal(Show(incoming), Show(result.CentralServers).Replace("internet", "direct"));
    }

    [Fact]
    public void Merge_KeepsEarlierOverrideEvenWhenEqualToCentral()
    {
        // x is already listed as an override, so it stays even though the user's copy equals the
        // previous central one.
        var result = ServerPreferencesMerge.Merge([S("x", "same")], [S("x", "same")], [S("x", "central")], ["x"], []);
        Assert.Equal("x@same/vpn", Show(result.Servers));
    }
}
