/*
 * Collects multiplayer desync evidence from a diagnostic zip. Log entries yield detection events
 * keyed by session and tick. Each nested zip under an MpDesyncs folder is opened in memory, and
 * the earliest tick where its local trace rows differ from the matching host rows is recorded. One
 * byte budget, shared by ref across every read, caps the total declared size read, and each entry
 * has its own cap as well. Anything skipped or missing becomes an omission string, and events with
 * no archive from the same session and last valid tick are reported at the end.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Telsatec.RimWorld.Runtime;

public sealed record DesyncEvent(string Session, long DetectionTick, long? LastValidTick);

public sealed record DesyncArchive(
    string Path,
    bool HasHostTrace,
    bool HasLocalTrace,
    long? LastValidTick,
    long? FirstAvailableDivergenceTick);

public sealed record DesyncAnalysis(
    IReadOnlyList<DesyncEvent> Events,
    IReadOnlyList<DesyncArchive> Archives,
    IReadOnlyList<string> Omissions)
{
    /// <summary>
    /// A single omission of any kind makes the result PARTIAL, including SESSION_UNASSIGNED, which
    /// does not stop the archive from being analyzed.
    /// </summary>
    public string Completeness => Omissions.Count == 0
        ? "COMPLETE_AVAILABLE_EVIDENCE"
        : "PARTIAL";
}

public static partial class MultiplayerDiagnostics
{
    private const long MaximumEntry = 64L * 1024 * 1024;

    /// <summary>
    /// The lazy prefix lets the detection tick follow any text on the line, and the word boundary
    /// keeps it from matching the tail of a longer token.
    /// </summary>
    [GeneratedRegex(
        @"(?m)^.*?\b(?<tick>\d+) Desynced after last valid tick (?<last>\d+):")]
    private static partial Regex Detection();

    [GeneratedRegex(@"Last Valid Tick - Local\|\|\|(?<tick>\d+)")]
    private static partial Regex LastTick();

    /// <summary>
    /// Context runs from the opening quote to the end of the line, so a closing quote, if present,
    /// becomes part of the context.
    /// </summary>
    [GeneratedRegex(
        @"(?m)^(?<sequence>\d+) Tick:(?<tick>\d+) Hash:(?<hash>-?\d+) '(?<context>[^\r\n]*)")]
    private static partial Regex Trace();

    public static DesyncAnalysis Analyze(string diagnosticZip)
    {
        // Keying on session and detection tick stores an event seen in several logs only once, and
        // the ordinal entry order decides which copy is kept.
        var events = new Dictionary<(string Session, long Tick), DesyncEvent>();
        var archives = new List<DesyncArchive>();
        var omissions = new List<string>();

        using var outer = ZipFile.OpenRead(diagnosticZip);
        long remaining = 512L * 1024 * 1024;

        // Ordinal ordering keeps events, archives and omissions in the same order whatever the
        // zip's directory order.
        foreach (ZipArchiveEntry entry in outer.Entries
            .OrderBy(static e => e.FullName, StringComparer.Ordinal))
        {
            if (Path.GetExtension(entry.FullName).Equals(
                    ".log", StringComparison.OrdinalIgnoreCase)
                || entry.Name == "local_logs.txt")
            {
                string? text = ReadEntry(entry, ref remaining, omissions);
                AddEvents(entry.FullName, text, events);
            }

            if (!entry.FullName.Contains(
                    "/MpDesyncs/", StringComparison.OrdinalIgnoreCase)
                || !entry.Name.EndsWith(
                    ".zip", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (entry.FullName.StartsWith("unassigned/", StringComparison.Ordinal))
            {
                omissions.Add($"{entry.FullName}: SESSION_UNASSIGNED");
            }

            // Both caps use the nested zip's declared size, and its inner entries are charged
            // again as they are read. Example: with 100 MiB remaining, a 30 MiB nested zip leaves
            // 70 MiB for its contents and all later entries.
            if (entry.Length > MaximumEntry || entry.Length > remaining)
            {
                omissions.Add($"{entry.FullName}: SIZE_LIMIT");
                continue;
            }

            remaining -= entry.Length;

            try
            {
                using Stream outerStream = entry.Open();
                using var buffer = new MemoryStream();
                outerStream.CopyTo(buffer);
                buffer.Position = 0;

                using var nested = new ZipArchive(
                    buffer, ZipArchiveMode.Read);

                // Nested entries are matched by file name only, ignoring any folder inside the
                // nested archive.
                ZipArchiveEntry? Find(string name) =>
                    nested.Entries.SingleOrDefault(e => e.Name == name);

                // Remaining is captured by the local function, so every deduction made here
                // carries over to later outer entries.
                string? ReadNested(string name)
                {
                    ZipArchiveEntry? selected = Find(name);
                    return selected is null
                        ? null
                        : ReadEntry(selected, ref remaining, omissions);
                }

                string? desync = ReadNested("desync_info");
                string? hosts = ReadNested("host_traces.txt");
                string? local = ReadNested("local_traces.txt");
                // Logs inside the nested zip are attributed to the session in the outer entry's
                // path.
                AddEvents(entry.FullName, ReadNested("local_logs.txt"), events);

                if (desync is null)
                {
                    omissions.Add($"{entry.FullName}: DESYNC_INFO_MISSING");
                }

                Match? last = desync is null
                    ? null
                    : LastTick().Match(desync);
                // The value stays null when desync_info is absent or lacks the pattern. Every
                // event carries a non-null last tick, so such an archive can never satisfy an
                // event in the check below.
                long? lastValid = last?.Success == true
                    ? long.Parse(last.Groups["tick"].Value,
                        CultureInfo.InvariantCulture)
                    : null;

                Match[] hostRows = hosts is null
                    ? []
                    : Trace().Matches(hosts).Cast<Match>().ToArray();
                Match[] localRows = local is null
                    ? []
                    : Trace().Matches(local).Cast<Match>().ToArray();

                if (hostRows.Length == 0)
                {
                    omissions.Add($"{entry.FullName}: HOST_TRACE_MISSING");
                }

                if (localRows.Length == 0)
                {
                    omissions.Add($"{entry.FullName}: LOCAL_TRACE_MISSING");
                }

                // For example, sequence 12 at tick 3400 gives the key "12|3400".
                static string Key(Match row) =>
                    row.Groups["sequence"].Value
                    + "|"
                    + row.Groups["tick"].Value;

                // Host keys that occur more than once are dropped, so ambiguous rows are never
                // compared. Hash and context are joined, so a changed context alone counts as a
                // divergence.
                Dictionary<string, string> hostHashes = hostRows
                    .GroupBy(Key)
                    .Where(g => g.Count() == 1)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Single().Groups["hash"].Value
                            + "|" + g.Single().Groups["context"].Value);

                // Local rows with no uniquely keyed host row are ignored. Example: host "12|3400"
                // maps to "-55|Pawn" and the local row has "-55|Thing", so tick 3400 is reported.
                long[] divergences = localRows
                    .Where(row =>
                        hostHashes.TryGetValue(Key(row), out string? host)
                        && host
                            != row.Groups["hash"].Value
                            + "|"
                            + row.Groups["context"].Value)
                    .Select(row => long.Parse(row.Groups["tick"].Value,
                        CultureInfo.InvariantCulture))
                    .ToArray();

                archives.Add(new DesyncArchive(
                    entry.FullName,
                    hostRows.Length > 0,
                    localRows.Length > 0,
                    lastValid,
                    divergences.Length == 0
                        ? null
                        : divergences.Min()));
            }
            catch (Exception ex)
                when (ex is InvalidDataException or IOException)
            {
                // Bytes already charged for this archive stay deducted from the budget.
                omissions.Add($"{entry.FullName}: ARCHIVE_UNREADABLE");
            }
        }

        foreach (DesyncEvent item in events.Values)
        {
            // An event counts as covered when any archive from its session reports the same last
            // valid tick.
            if (!archives.Any(archive =>
                    SessionFromArchivePath(archive.Path) == item.Session
                    && archive.LastValidTick == item.LastValidTick))
            {
                omissions.Add(
                    $"{item.Session}: NO_DESYNC_ARCHIVE_FOR_EVENT "
                    + item.DetectionTick);
            }
        }

        // Events are sorted by session and then by tick, while archives and omissions keep the
        // order in which they were found.
        return new DesyncAnalysis(
            events.Values
                .OrderBy(static e => e.Session, StringComparer.Ordinal)
                .ThenBy(static e => e.DetectionTick)
                .ToArray(),
            archives,
            omissions);
    }

    private static string? ReadEntry(
        ZipArchiveEntry entry,
        ref long remaining,
        List<string> omissions)
    {
        // The declared length is checked and deducted before reading. A null return tells callers
        // to treat the entry as absent.
        if (entry.Length > MaximumEntry || entry.Length > remaining)
        {
            omissions.Add($"{entry.FullName}: SIZE_LIMIT");
            return null;
        }

        remaining -= entry.Length;

        using Stream stream = entry.Open();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal static string SessionFromArchivePath(string path)
    {
        // For example, "a/sessions/s1/MpDesyncs/d.zip" gives "s1". The first "sessions" segment is
        // used, and a path with none, or one ending in it, gives "UNKNOWN".
        string[] parts = path.Split('/');
        int index = Array.IndexOf(parts, "sessions");
        return index >= 0 && index + 1 < parts.Length
            ? parts[index + 1]
            : "UNKNOWN";
    }

    private static void AddEvents(
        string path,
        string? text,
        Dictionary<(string, long), DesyncEvent> events)
    {
        if (text is null)
        {
            return;
        }

        foreach (Match match in Detection().Matches(text))
        {
            long tick = long.Parse(match.Groups["tick"].Value,
                CultureInfo.InvariantCulture);
            // TryAdd keeps the first event for a key, so later duplicates from other logs are
            // ignored.
            events.TryAdd(
                (SessionFromArchivePath(path), tick),
                new DesyncEvent(
                    SessionFromArchivePath(path),
                    tick,
                    long.Parse(match.Groups["last"].Value,
                        CultureInfo.InvariantCulture)));
        }
    }
}
