/*
 * Recovers game sessions after a restart and collects diagnostics for sessions that ended badly.
 * ResumeSessionsAsync first gathers profiles from every available library. Then, for each profile,
 * it either hands a still-running game to a monitor stored in the shared Monitors dictionary, or
 * it reconciles crash handlers, waits out a grace period and finalizes abandoned sessions. A
 * monitor started here takes ownership of the profile lease. Partial sessions get log evidence
 * copied into their Sessions folder, up to MaximumDiagnosticsArchiveBytes, with a manifest
 * recording each item's status.
 */
using Telsatec.RimWorld.Shared;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// A session's window runs from StartedUtc to EndedUtc once ended, or to now while running.
    /// Otherwise it runs up to, but not including, the next later session's start. For example, a
    /// session started 10:00 with no end and a next session at 10:30 includes 10:29 but not 10:30.
    /// A default StartedUtc never matches.
    /// </summary>
    static bool DiagnosticWindowContains(Session session, IReadOnlyList<Session> sessions, DateTimeOffset timestamp, DateTimeOffset now)
    {
        if (timestamp < session.StartedUtc || session.StartedUtc == default) return false;
        if (session.EndedUtc > session.StartedUtc) return timestamp <= session.EndedUtc;
        if (session.Completeness == "running") return timestamp <= now;
        var next = sessions.Where(other => other.Id != session.Id && other.StartedUtc > session.StartedUtc).Select(other => (DateTimeOffset?)other.StartedUtc).Min();
        return next == null ? timestamp <= now : timestamp < next.Value;
    }

    /// <summary>
    /// Returns the bytes only when length and last-write time are the same before and after the
    /// read. It waits 250 ms between tries and gives null after five unstable reads. A missing file
    /// or one over 16 MiB also gives null.
    /// </summary>
    static async Task<byte[]?> ReadStableDiagnostic(string path, CancellationToken token)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            token.ThrowIfCancellationRequested(); SafeFiles.RejectLinks(path);
            var before = File.Exists(path) ? new FileInfo(path) : null; if (before is null || before.Length > 16 * 1024 * 1024) return null;
            var bytes = await File.ReadAllBytesAsync(path, token); var after = new FileInfo(path); if (before.Length == after.Length && before.LastWriteTimeUtc == after.LastWriteTimeUtc) return bytes;
            await Task.Delay(250, token);
        }
        return null;
    }

    async Task CapturePartialSessionDiagnostics(Profile profile, Session session, CancellationToken token = default)
    {
        // collected starts from the folder's existing size, so earlier captures count toward the
        // cap.
        var target = Path.Combine(RequireRoot(profile), "Sessions", session.Id); var manifest = new List<object>(); var collected = SafeFiles.Size(target);
        await foreach (var evidence in ScanDiagnosticsAsync(profile, session, token))
        {
            var output = evidence.Bytes is null ? null : SafeFiles.Resolve(target, evidence.Relative); var previousLength = output is not null && File.Exists(output) ? new FileInfo(output).Length : 0;
            // Replacing a file subtracts its old length first. For example, 10 MB collected with a
            // 2 MB old copy and 3 MB of new bytes gives 11 MB.
            var overrun = evidence.Bytes is not null && collected - previousLength + evidence.Bytes.Length > MaximumDiagnosticsArchiveBytes;
            manifest.Add(new { evidence.Relative, Status = overrun ? "omitted-size-limit" : evidence.Status, evidence.ModifiedUtc, evidence.CandidateSessions });
            // Items with no bytes, an ambiguous time window or an overrun are listed in the
            // manifest but not written.
            if (evidence.Bytes is null || evidence.Status == "ambiguous-session-time-window" || overrun) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(output)!); await File.WriteAllBytesAsync(output, evidence.Bytes, token); collected += evidence.Bytes.Length - previousLength; if (!session.LogFiles.Contains(evidence.Relative)) session.LogFiles.Add(evidence.Relative);
        }
        AtomicJson.Write(Path.Combine(target, "collection-manifest.json"), manifest);
    }

    /// <summary>
    /// IO, access or JSON failures during capture go to capture-error.json and still let
    /// session.json be written. collection-error.json keeps the original error's code.
    /// </summary>
    internal async Task RecordPartialSession(Profile profile, Session session, Exception error)
    {
        session.Completeness = "partial"; var target = Path.Combine(RequireRoot(profile), "Sessions", session.Id);
        try { await CapturePartialSessionDiagnostics(profile, session); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { AtomicJson.Write(Path.Combine(target, "capture-error.json"), new { Code = "PartialEvidenceCollectionFailed", Exception = ex.GetType().Name }); }
        AtomicJson.Write(Path.Combine(target, "collection-error.json"), new { Code = error is RuntimeException runtime ? runtime.Code : "SessionCollectionFailed" });
        AtomicJson.Write(Path.Combine(target, "session.json"), session);
    }

    public async Task<IReadOnlyList<SessionRecoveryError>> ResumeSessionsAsync(CancellationToken cancellationToken = default)
    {
        var recoveryErrors = new List<SessionRecoveryError>(); var profiles = new List<Profile>();
        foreach (var library in Libraries.List())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sessions on a disconnected library are reported and left untouched.
            if (!Libraries.IsAvailable(library)) { recoveryErrors.Add(new(library.Id, "LibraryNotAvailable", "Sitzungen auf einer nicht verbundenen Bibliothek bleiben erhalten.")); continue; }
            var profilesRoot = Path.Combine(library.RootPath, "Profiles");
            if (!Directory.Exists(profilesRoot))
            {
                continue;
            }
            foreach (var directory in Directory.EnumerateDirectories(profilesRoot))
            {
                // An unreadable profile folder is reported by its folder name and scanning
                // continues.
                var id = Path.GetFileName(directory); try { SafeFiles.RejectLinks(directory); var file = Path.Combine(directory, "profile.json"); if (File.Exists(file)) { var profile = AtomicJson.Read<Profile>(file); RequireRoot(profile); profiles.Add(profile); } }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { recoveryErrors.Add(RecoveryError(id, ex)); }
            }
        }
        foreach (var profile in profiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Profiles that already have a monitor are skipped.
            if (Monitors.ContainsKey(profile.Id))
            {
                continue;
            }
            ProfileLease? handle = null;
            try
            {
                var sessions = ListSessions(profile); var running = sessions.Where(s => s.Completeness == "running").ToList();
                // With no running session, cleanup happens only if no game process is found.
                RequireRoot(profile); if (running.Count == 0) { if (!IsProfileRunning(profile)) { await PrepareProfileProcessesAsync(profile, cancellationToken); Recover(profile); } continue; }
                // The lease is not required to be quiet here, because the game may still be
                // running.
                handle = AcquireProfileLease(profile, requireQuiet: false);
                try
                {
                    // Reattaching needs exactly one running session. The lease moves to the
                    // monitor, and handle is nulled so the finally does not dispose it.
                    if (IsProfileRunning(profile)) { if (running.Count != 1) throw new RuntimeException("SessionIdentityUncertain", "Mehrere offene Sitzungen können nicht eindeutig zugeordnet werden."); var held = handle; handle = null; Monitors[profile.Id] = MonitorSessionAsync(Copy(profile), running[0], held); continue; }
                    int reconciled;
                    // A ProfileRunning error here counts as zero reconciled handlers, which gives
                    // the full 10-second grace period.
                    try { reconciled = await ReconcileCrashHandlersLockedAsync(profile, cancellationToken); }
                    catch (RuntimeException ex) when (ex.Code == "ProfileRunning") { reconciled = 0; }
                    // A Player.log/PID crash may still be flushing files. Only the
                    // zero-handler/incomplete-cleanup branch triggers the bounded
                    // process grace period before mutating the profile.
                    var graceEnds = DateTimeOffset.UtcNow + (reconciled > 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(10));
                    while (DateTimeOffset.UtcNow < graceEnds && !IsProfileRunning(profile)) await Task.Delay(1000, cancellationToken);
                    // Checked again after the grace period, because the game may have started
                    // meanwhile.
                    if (IsProfileRunning(profile)) { if (running.Count != 1) throw new RuntimeException("SessionIdentityUncertain", "Mehrere offene Sitzungen können nicht eindeutig zugeordnet werden."); var held = handle; handle = null; Monitors[profile.Id] = MonitorSessionAsync(Copy(profile), running[0], held); continue; }
                    // No game appeared, so recovery and finalization run while the lease is still
                    // held.
                    RecoverLocked(profile);
                    await FinalizeAbandonedSessionsAsync(profile, cancellationToken);
                }
                finally
                {
                    handle?.Dispose();
                    handle = null;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { recoveryErrors.Add(RecoveryError(profile.Id, ex)); }
        }
        return recoveryErrors;
    }

    /// <summary>
    /// A RuntimeException keeps its own code and message; any other exception gets a generic code
    /// and message.
    /// </summary>
    static SessionRecoveryError RecoveryError(string id, Exception exception) => new(id, exception is RuntimeException runtime ? runtime.Code : "SessionRecoveryFailed", exception is RuntimeException runtimeMessage ? runtimeMessage.Message : "Sitzung konnte nicht vollständig wiederhergestellt werden; vorhandene Dateien wurden erhalten.");
    public bool IsProfileRunning(Profile profile) => InspectProfileProcesses(profile).GameRunning;
    /// <summary>
    /// Even with no process, a running session started less than 12 seconds ago blocks changes.
    /// </summary>
    void EnsureQuiet(Profile profile) { var status = InspectProfileProcesses(profile); if (status.GameRunning) throw new RuntimeException("ProfileRunning", "Dieses Profil läuft. Änderungen sind erst nach Ende der gesamten Spielsitzung möglich."); if (status.CrashHandlers > 0) throw new RuntimeException("ProfileCrashHandler", "Ein verbliebener Unity-Crashhandler blockiert das Profil. Die sichere Bereinigung muss zuerst abgeschlossen werden."); if (ListSessions(profile).FirstOrDefault(s => s.Completeness == "running" && DateTimeOffset.UtcNow - s.StartedUtc < TimeSpan.FromSeconds(12)) != null) throw new RuntimeException("ProfileRunning", "Ein möglicher Multiplayer-Neustart wird noch abgewartet."); }
    /// <summary>
    /// A folder without session.json is skipped. But a session whose Id does not match its folder,
    /// whose ProfileId is foreign or whose LogFiles is null throws instead of being skipped.
    /// Results are sorted newest first.
    /// </summary>
    public IReadOnlyList<Session> ListSessions(Profile profile) { var dir = Path.Combine(RequireRoot(profile), "Sessions"); if (!Directory.Exists(dir)) return Array.Empty<Session>(); var result = new List<Session>(); foreach (var folder in Directory.EnumerateDirectories(dir)) { SafeFiles.RejectLinks(folder); var file = Path.Combine(folder, "session.json"); if (File.Exists(file)) { var session = AtomicJson.Read<Session>(file); SafeFiles.ValidateRelative(session.Id); if (session.Id != Path.GetFileName(folder) || session.ProfileId != profile.Id || session.LogFiles == null) throw new RuntimeException("SessionIdentityInvalid", "Sitzungsmetadaten gehören nicht zu diesem Profilordner."); result.Add(session); } } return result.OrderByDescending(s => s.StartedUtc).ToList(); }
}
