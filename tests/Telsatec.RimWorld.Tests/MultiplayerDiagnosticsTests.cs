/*
 * Feeds multiplayer diagnostics bundles, built in memory as zip files, to
 * MultiplayerDiagnostics.Analyze, and checks the desync events, archives, completeness and
 * omissions it reports. Zip writes entries into an in-memory zip, Bundle saves such a zip as
 * bundle.zip in the test folder, and Text turns strings into UTF-8 bytes. Logs go under
 * sessions/<id>/MpLogs and desync archives under sessions/<id>/MpDesyncs, and each desync archive
 * is itself a zip holding desync_info and the two trace files.
 */
using System.IO.Compression;
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Tests;

public sealed class MultiplayerDiagnosticsTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);

    static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the memory stream survives the archive's disposal, which writes the
        // zip's central directory; ToArray runs only after that.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries) { using var stream = zip.CreateEntry(name).Open(); stream.Write(data); }
        return memory.ToArray();
    }
    static byte[] Text(string value) => System.Text.Encoding.UTF8.GetBytes(value);

    string Bundle(params (string Name, byte[] Data)[] entries) { var path = Path.Combine(root, "bundle.zip"); File.WriteAllBytes(path, Zip(entries)); return path; }

    [Fact]
    public void Analyze_MatchesEventToArchiveAndFindsEarliestDivergence()
    {
        // This line gives an event at tick 1200 whose last valid tick is 1180.
        var log = Text("[12:00] 1200 Desynced after last valid tick 1180:\n");
        var desync = Zip(("desync_info", Text("Last Valid Tick - Local|||1180")),
            // Tick 1183 is ambiguous on the host side and must not count; 1190 and 1185 diverge.
            ("host_traces.txt", Text("1 Tick:1190 Hash:5 'a'\n2 Tick:1185 Hash:7 'b'\n3 Tick:1183 Hash:1 'c'\n3 Tick:1183 Hash:4 'c'\n4 Tick:1170 Hash:9 'd'\n")),
            ("local_traces.txt", Text("1 Tick:1190 Hash:6 'a'\n2 Tick:1185 Hash:8 'b'\n3 Tick:1183 Hash:2 'c'\n4 Tick:1170 Hash:9 'd'\n")));
        // Two logs carrying the same line yield one event, not two.
        var analysis = MultiplayerDiagnostics.Analyze(Bundle(("sessions/s1/MpLogs/a.log", log), ("sessions/s1/MpLogs/b.log", log), ("sessions/s1/MpDesyncs/d.zip", desync)));
        Assert.Equal([new DesyncEvent("s1", 1200, 1180)], analysis.Events);
        // The archive is matched to the event through its local last valid tick of 1180. Ticks
        // 1190 and 1185 diverge, 1183 is skipped and 1170 matches, so the earliest divergence is
        // 1185.
        Assert.Equal([new DesyncArchive("sessions/s1/MpDesyncs/d.zip", true, true, 1180, 1185)], analysis.Archives);
        Assert.Equal("COMPLETE_AVAILABLE_EVIDENCE", analysis.Completeness);
    }

    [Fact]
    public void Analyze_ReportsUncoveredEventsMissingTracesAndBrokenArchives()
    {
        // Event 500 has last valid tick 490, but the only readable archive records 480, so no
        // archive covers the event. bad.zip is not a zip, and d.zip holds no trace files.
        var analysis = MultiplayerDiagnostics.Analyze(Bundle(
            ("sessions/s2/MpLogs/a.log", Text("500 Desynced after last valid tick 490:\n")),
            ("sessions/s2/MpDesyncs/bad.zip", Text("no zip")),
            ("sessions/s2/MpDesyncs/d.zip", Zip(("desync_info", Text("Last Valid Tick - Local|||480"))))));
        Assert.Equal("PARTIAL", analysis.Completeness);
        // Omissions here list the archives by path before the uncovered event. Each entry is a
        // path or session, a colon and a code.
        Assert.Equal(["sessions/s2/MpDesyncs/bad.zip: ARCHIVE_UNREADABLE", "sessions/s2/MpDesyncs/d.zip: HOST_TRACE_MISSING",
            "sessions/s2/MpDesyncs/d.zip: LOCAL_TRACE_MISSING", "s2: NO_DESYNC_ARCHIVE_FOR_EVENT 500"], analysis.Omissions);
    }
}
