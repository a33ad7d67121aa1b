/*
 * Builds a server list by layering validated central entries over defaults and over the user's own
 * edits. Combine validates entries and deduplicates them by Id. Merge runs each of its inputs
 * through Combine, then decides per Id whether the local copy or the newest central copy wins.
 * Each returned entry is a fresh copy, with transport "direct" rewritten to "internet".
 */
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public static class ServerPreferencesMerge
{
    public static List<Server> Combine(IEnumerable<Server> defaults, IEnumerable<Server> central)
    {
        var result = new Dictionary<string, Server>(StringComparer.Ordinal);
        foreach (var server in defaults.Concat(central))
        {
            // One invalid entry rejects the whole input rather than being skipped; ports outside
            // 1..65535 and unknown transports count as invalid.
            if (string.IsNullOrWhiteSpace(server.Id) || string.IsNullOrWhiteSpace(server.Host) || server.Port is < 1 or > 65535 || server.Transport is not ("internet" or "vpn" or "local" or "direct")) throw new InvalidDataException("Das Serververzeichnis enthält einen ungültigen Eintrag.");
            // A later entry replaces an earlier one with the same Id, so central entries win over
            // defaults.
            result[server.Id] = Copy(server);
        }
        return result.Values.ToList();
    }

    public static ServerMergeResult Merge(IEnumerable<Server> current, IEnumerable<Server> previousCentral, IEnumerable<Server> incoming, IEnumerable<string> overrideIds, IEnumerable<string> hiddenIds)
    {
        var fresh = Combine([], incoming);
        var previous = Combine([], previousCentral).ToDictionary(x => x.Id, StringComparer.Ordinal);
        var freshById = fresh.ToDictionary(x => x.Id, StringComparer.Ordinal);
        var overrides = overrideIds.ToHashSet(StringComparer.Ordinal); var hidden = hiddenIds.ToHashSet(StringComparer.Ordinal);
        var merged = new Dictionary<string, Server>(StringComparer.Ordinal);
        foreach (var local in Combine([], current))
        {
            if (hidden.Contains(local.Id)) continue;
            // A local entry becomes an override when it differs from the central version it was
            // last based on. Only when there is no previous version is it compared with the
            // incoming one instead. Example: local port 2000, previous central 2000, incoming 3000
            // gives no override, so the incoming entry replaces it.
            if (previous.TryGetValue(local.Id, out var oldCentral) ? !Equal(local, oldCentral) : freshById.TryGetValue(local.Id, out var newCentral) && !Equal(local, newCentral)) overrides.Add(local.Id);
            // Entries unknown to both central lists are kept as purely local, and overrides from
            // earlier merges are kept too. An entry that is not overridden and is absent from the
            // incoming list is dropped.
            if (overrides.Contains(local.Id) || (!previous.ContainsKey(local.Id) && !freshById.ContainsKey(local.Id))) merged[local.Id] = Copy(local);
        }
        foreach (var central in fresh) if (!hidden.Contains(central.Id) && !merged.ContainsKey(central.Id)) merged[central.Id] = Copy(central);
        return new(merged.Values.ToList(), fresh, overrides.ToList());
    }

    private static bool Equal(Server a, Server b) => a.Name == b.Name && a.Host == b.Host && a.Port == b.Port && a.Transport == b.Transport && a.Password == b.Password;
    private static Server Copy(Server s) => new() { Id = s.Id, Name = s.Name, Host = s.Host, Port = s.Port, Transport = s.Transport == "direct" ? "internet" : s.Transport, Password = s.Password };
}

public sealed record ServerMergeResult(List<Server> Servers, List<Server> CentralServers, List<string> OverrideIds);
public sealed class LaunchOptions
{
    public string Username { get; set; } = "";
    public GameSettingsLaunch? PersonalSettings { get; set; }
    public Server? Server { get; set; }
    public bool JoinRequested { get; set; }
    public bool AutoJoinSupported { get; set; }
}

public sealed record SessionRecoveryError(string ProfileId, string Code, string Message);
