/*
 * Launches a profile's game, watches the session and later closes it out, builds redacted
 * diagnostics archives, and imports template collections. StartAsync takes the profile lease,
 * writes session.json and the launch metadata into a new Sessions/<id> folder, starts the process,
 * and then passes the lease to a background MonitorSessionAsync task. That task calls
 * FinalizeSessionAsync, which trims logs, captures diagnostics and prunes old session folders.
 * ExportDiagnosticsAsync reads those session folders and the profile's UserData evidence into one
 * budgeted ZIP. Template import is two steps: a preview hashes the source, and the import checks
 * the file against that hash.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    // --- Launch ---------------------------------------------------------------

    public async Task<Session> StartAsync(Profile profile, string executableRelativePath,
        LaunchOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Profile processes are prepared before the lease is taken. The steps that follow, from
        // recovery through finalizing abandoned sessions, run while the lease is held.
        await PrepareProfileProcessesAsync(profile, cancellationToken);
        ProfileLease? handle = Lock(profile);
        try
        {
            RecoverLocked(profile);
            Current(profile);
            if (!IsProfileComplete(profile)) throw new RuntimeException("ProfileNotInstalled", "Dieses Profil ist nicht vollständig installiert.");
            // A session still marked "running" at this point had no monitor that finished it. It
            // is closed as "recovered" before a new session folder is created.
            await FinalizeAbandonedSessionsAsync(profile, cancellationToken);
            var root = RequireRoot(profile);
            var game = Path.Combine(root, "Game");
            var executable = SafeFiles.Resolve(game, executableRelativePath);
            if (!File.Exists(executable)) throw new RuntimeException("ExecutableMissing", "Die ausführbare Spieldatei fehlt.");
            // The official config template is applied only when both the installed manifest and
            // the template folder exist. The personalPrefs flag tells that step whether personal
            // settings will be applied afterwards.
            if (profile.Type is "official" or "officialLatest" or "officialPinned")
            {
                var manifestFile = Path.Combine(root, "installed-modpack.json");
                var template = Path.Combine(root, "OfficialConfigTemplate");
                if (File.Exists(manifestFile) && Directory.Exists(template))
                    await PrepareOfficialConfigLockedAsync(profile, AtomicJson.Read<ModpackRelease>(manifestFile), template, cancellationToken, personalPrefs: options?.PersonalSettings is not null);
            }
            if (options?.PersonalSettings is { } launchSettings)
                await Task.Run(() => PersonalGameSettings.Apply(root, profile.GameLine, launchSettings, cancellationToken), cancellationToken);
            // The profile is inspected for multiplayer only when a server is given or a manual
            // join is requested; otherwise the value stays null.
            MultiplayerCapability? multiplayer = options?.Server is null && options?.JoinRequested != true ? null : await Task.Run(() => InspectMultiplayer(profile), cancellationToken);

            // The null-forgiving operator holds because a non-null Server always caused the
            // inspection above to run.
            var joinArguments = options?.Server is null ? Array.Empty<string>() : MultiplayerJoin.PrepareArguments(multiplayer!, options.Server, options.Username);
            var session = new Session
            {
                Id = Guid.NewGuid().ToString("N"), ProfileId = profile.Id, StartedUtc = DateTimeOffset.UtcNow,
                ExecutablePath = executable, GameReleaseId = profile.InstalledGameReleaseId, ModpackReleaseId = profile.ModBinding.ReleaseId,
                Completeness = "running"
            };
            // Resolving the id inside Sessions keeps the new folder under the profile root. The id
            // is a fresh GUID, so the folder is new.
            var sessionDirectory = SafeFiles.Resolve(Path.Combine(root, "Sessions"), session.Id);
            Directory.CreateDirectory(sessionDirectory);
            var playerLog = Path.Combine(sessionDirectory, "Player.log"); session.LogFiles.Add("Player.log");
            var startInfo = PrepareGameStart(executable, game, root, playerLog, session.Id, joinArguments);
            // launch.json records the mode: "join" when a server is given, "manual-join" when only
            // a join was requested, otherwise "play". It also records whether connect and
            // auto-login arguments were actually produced, not just requested.
            AtomicJson.Write(Path.Combine(sessionDirectory, "launch.json"), new { mode = options?.Server != null ? "join" : (options?.JoinRequested ?? false) ? "manual-join" : "play", multiplayerBackend = multiplayer, connectGiven = joinArguments.Any(a => a.StartsWith("-connect=", StringComparison.Ordinal)), autoLoginGiven = joinArguments.Any(a => a.StartsWith("-username=", StringComparison.Ordinal)), launcherProcessInspected = true });
            // This is the last point where cancellation is honoured; once session.json is written
            // and the process starts, the launch runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            AtomicJson.Write(Path.Combine(sessionDirectory, "session.json"), session);
            Process process;
            // If starting fails, session.json is rewritten as "partial" with an end time before
            // the exception is rethrown, so no "running" record is left behind.
            try { process = Process.Start(startInfo) ?? throw new RuntimeException("StartFailed", "Spielprozess konnte nicht gestartet werden."); }
            catch { session.Completeness = "partial"; session.EndedUtc = DateTimeOffset.UtcNow; AtomicJson.Write(Path.Combine(sessionDirectory, "session.json"), session); throw; }
            // Disposing releases only the Process handle, not the game. Later tracking scans
            // processes by path instead of holding this object.
            using (process)
            {
                session.Pid = process.Id; session.ProcessStartedUtc = process.StartTime.ToUniversalTime();
                session.Processes.Add(new SessionProcess(session.Pid, session.ProcessStartedUtc, executableRelativePath, "LauncherStart"));
            }
            // The session is persisted with its pid and start time before the monitor takes over.
            session.Completeness = "running"; AtomicJson.Write(Path.Combine(sessionDirectory, "session.json"), session);
            // Keep the mutation lease until the monitor has written the terminal session metadata.
            var monitorLease = handle; handle = null; Monitors[profile.Id] = MonitorSessionAsync(Copy(profile), session, monitorLease);
            return session;
        }
        finally { handle?.Dispose(); }
    }

    /// <summary>
    /// UseShellExecute must be false for the Environment changes to reach the child. ArgumentList
    /// quotes each element on its own, so paths with spaces need no escaping.
    /// </summary>
    internal static ProcessStartInfo PrepareGameStart(string executable, string game, string root, string playerLog, string sessionId, IReadOnlyList<string> joinArguments)
    {
        var start = new ProcessStartInfo(executable) { WorkingDirectory = game, UseShellExecute = false };
        // Save data is redirected into the profile's UserData, and the game log is written into
        // the session folder.
        start.ArgumentList.Add("-savedatafolder=" + Path.Combine(root, "UserData"));
        start.ArgumentList.Add("-logFile"); start.ArgumentList.Add(playerLog);
        // These two multiplayer restart variables are removed so that values inherited from the
        // launcher's own environment do not reach the new game process.
        start.Environment.Remove("MultiplayerRestartConnect"); start.Environment.Remove("MultiplayerRestartConfigs");
        start.Environment["TELSATEC_RIMWORLD_SESSION"] = sessionId; start.Environment["TELSATEC_RIMWORLD_SAVEDATA"] = Path.Combine(root, "UserData");
        // Join arguments are appended after the fixed arguments.
        foreach (var a in joinArguments) start.ArgumentList.Add(a);
        return start;
    }

    /// <summary>
    /// Owns the profile lease until the session is closed; the finally block releases it and
    /// removes this task from Monitors on every exit path.
    /// </summary>
    private async Task MonitorSessionAsync(Profile profile, Session session, ProfileLease handle)
    {
        try
        {
            // quietSince marks when the profile was first seen with no running game. Any running
            // observation resets it.
            DateTimeOffset? quietSince = null;
            while (true)
            {
                await Task.Delay(1000);
                // While the game runs, each one-second tick records newly started game-folder
                // processes into the session.
                if (IsProfileRunning(profile)) { quietSince = null; ObserveSessionProcesses(profile, session); continue; }
                // Crash handlers are reconciled while the monitor holds the lease. A
                // "ProfileRunning" refusal means the game is back, so monitoring continues. Any
                // other outcome closes the session as "complete".
                if (InspectProfileProcesses(profile).CrashHandlers > 0)
                {
                    try { await ReconcileCrashHandlersLockedAsync(profile, CancellationToken.None); }
                    catch (RuntimeException ex) when (ex.Code == "ProfileRunning") { quietSince = null; continue; }
                    await FinalizeSessionAsync(profile, session, "complete", CancellationToken.None);
                    return;
                }
                quietSince ??= DateTimeOffset.UtcNow;
                // Worked example: the last process exits just before a tick. That tick sets
                // quietSince, and about ten more ticks later the loop breaks. A restart within
                // that window resets the timer.
                if (DateTimeOffset.UtcNow - quietSince.Value >= TimeSpan.FromSeconds(10)) break;
            }
            await FinalizeSessionAsync(profile, session, "complete", CancellationToken.None);
        }
        catch (Exception ex) { await RecordPartialSession(profile, session, ex); }
        finally { handle.Dispose(); Monitors.TryRemove(profile.Id, out _); }
    }

    /// <summary>
    /// Scans every system process and adds those whose main module lies under the profile's Game
    /// folder and that started no more than two seconds before the session. Each pid and start-time
    /// pair is added once, so a reused pid still counts as a new process.
    /// </summary>
    private void ObserveSessionProcesses(Profile profile, Session session)
    {
        var gameRoot = Path.Combine(RequireRoot(profile), "Game");
        var changed = false;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Reading MainModule or StartTime of other users' or protected processes can
                    // throw. The filtered exceptions skip that process instead of stopping the
                    // scan.
                    var path = process.MainModule?.FileName; if (path is null || !SafeFiles.IsWithin(gameRoot, path) || process.HasExited) continue;
                    var started = new DateTimeOffset(process.StartTime.ToUniversalTime());
                    if (started < session.StartedUtc - TimeSpan.FromSeconds(2) || session.Processes.Any(p => p.Pid == process.Id && p.StartedUtc == started)) continue;
                    // Paths are stored relative to Game with forward slashes, matching the form of
                    // the launcher-start record.
                    session.Processes.Add(new SessionProcess(process.Id, started, Path.GetRelativePath(gameRoot, path).Replace('\\', '/'), "SameProfileDuringSessionLease"));
                    changed = true;
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        // session.json is rewritten only when at least one process was added.
        if (changed) AtomicJson.Write(Path.Combine(RequireRoot(profile), "Sessions", session.Id, "session.json"), session);
    }

    private async Task FinalizeAbandonedSessionsAsync(Profile profile, CancellationToken token)
    {
        foreach (var session in ListSessions(profile).Where(s => s.Completeness == "running"))
            await FinalizeSessionAsync(profile, session, "recovered", token);
    }

    /// <summary>
    /// Closes a session: trims an oversized Player.log, captures diagnostics, sets the end time and
    /// final completeness, writes omissions.json and session.json, and then applies retention to
    /// all stored sessions.
    /// </summary>
    private async Task FinalizeSessionAsync(Profile profile, Session session, string completeness, CancellationToken token)
    {
        var root = RequireRoot(profile);
        if (PersonalGameSettings.HasState(root))
            await Task.Run(() => PersonalGameSettings.Read(root), token);
        // For a recovered session with no valid end, the end is estimated from the next later
        // session's start. Example: if another session began thirty minutes after this one, that
        // start becomes this session's end. With no later session, the current time is used.
        if (completeness == "recovered" && session.EndedUtc <= session.StartedUtc)
        {
            session.EndedUtc = ListSessions(profile).Where(other => other.Id != session.Id && other.StartedUtc > session.StartedUtc).Min(other => (DateTimeOffset?)other.StartedUtc) ?? DateTimeOffset.UtcNow;
            session.Completeness = completeness;
        }
        var target = Path.Combine(root, "Sessions", session.Id);
        var omissions = new List<string>();
        var playerLog = Path.Combine(target, "Player.log");
        // An oversized log is replaced by its last MaximumTemplateArchiveBytes bytes. CreateNew
        // makes the copy fail if a .tail file already exists, rather than overwrite it.
        if (File.Exists(playerLog) && new FileInfo(playerLog).Length > MaximumTemplateArchiveBytes)
        {
            var tail = playerLog + ".tail";
            // The source allows shared read/write, so the log can be read even while another
            // handle still has it open.
            await using (var source = new FileStream(playerLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            await using (var retained = new FileStream(tail, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.Seek(-MaximumTemplateArchiveBytes, SeekOrigin.End);
                await source.CopyToAsync(retained, token);
            }
            // Truncation is recorded as an omission, which turns the session "partial" below.
            File.Move(tail, playerLog, true); omissions.Add("Player.log: nur letzte 100 MiB erhalten");
        }
        await CapturePartialSessionDiagnostics(profile, session, token);
        // Duplicate log names that may have been added along the way are collapsed, keeping the
        // first order seen.
        session.LogFiles = session.LogFiles.Distinct(StringComparer.Ordinal).ToList();
        // A recovered session keeps the estimated end set above. Every other session ends now.
        if (completeness != "recovered" || session.EndedUtc <= session.StartedUtc) session.EndedUtc = DateTimeOffset.UtcNow;
        session.Completeness = omissions.Count > 0 ? "partial" : completeness;
        AtomicJson.Write(Path.Combine(target, "omissions.json"), omissions);
        AtomicJson.Write(Path.Combine(target, "session.json"), session);
        long total = 0; int count = 0;
        foreach (var stored in ListSessions(profile))
        {
            var folder = SafeFiles.Resolve(Path.Combine(root, "Sessions"), stored.Id); var size = SafeFiles.Size(folder);
            // Retention walks sessions in listed order. Once the count passes the clamped limit (1
            // to 5) or the running size would pass the clamped byte cap (1 MiB to 500 MiB), each
            // further folder is deleted. Example: with a limit of 3, the fourth listed session is
            // removed. The current session and running sessions are never deleted and still count
            // toward the total.
            if (++count > Math.Clamp(SessionRetentionCount, 1, 5) || total + size > Math.Clamp(SessionHistoryMaximumBytes, 1024L * 1024, 500L * 1024 * 1024))
            { if (stored.Id != session.Id && stored.Completeness != "running") { SafeFiles.DeleteTree(folder); continue; } }
            total += size;
        }
    }

    // --- Diagnostics ----------------------------------------------------------

    // The byte budget is the 500 MiB of the session history and the evidence scan; the entry limit
    // matches the 1024-entry limit of the template ZIPs.
    const int MaximumDiagnosticsEntries = 1024;
    const long MaximumDiagnosticsArchiveBytes = 500L * 1024 * 1024;

    /// <summary>
    /// With no sessionIds, only the first listed session is exported. Unknown ids and an existing
    /// output file are rejected before any file is written.
    /// </summary>
    public async Task<string> ExportDiagnosticsAsync(Profile profile, string outputZip, IReadOnlyList<string>? sessionIds = null, IReadOnlyList<string>? configRelativePaths = null, bool includeDesync = false, CancellationToken cancellationToken = default)
    {
        var root = RequireRoot(profile);
        var sessions = ListSessions(profile);
        var ids = sessionIds?.ToList() ?? sessions.Take(1).Select(s => s.Id).ToList();
        var entries = new List<object>();
        if (ids.Any(id => sessions.All(s => s.Id != id))) throw new RuntimeException("SessionUnknown", "Unbekannte Sitzung ausgewählt.");
        if (File.Exists(outputZip)) throw new RuntimeException("OutputExists", "Diagnoseziel existiert bereits.");

        // The archive is built under a unique temporary name and moved to outputZip only after it
        // is complete. The finally block removes the temporary file on every path.
        var temporary = outputZip + "." + Guid.NewGuid().ToString("N") + ".next";
        try
        {
            SafeFiles.RejectLinks(outputZip);
            // Free space for the fixed 512 MiB figure is required before writing begins.
            DiagnosticExportStorage.RequireSpace(outputZip, 512L * 1024 * 1024);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputZip))!);
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                // Enforce a global path/byte budget by treating all sessions as one exclusive ownership set.
                // This keeps diagnostics useful without letting inherited Mods/desync files duplicate per run.
                long total = 0;
                var unassignedDesyncs = new Dictionary<string, string>(StringComparer.Ordinal);
                // Adds one file under a shared budget. Every manifest entry, including status-only
                // ones, counts toward the entry limit. The byte check runs before anything is
                // written. When preserved bytes are given, the path is used only for its
                // extension.
                async Task AddFileAsync(string path, string destination, byte[]? preserved = null)
                {
                        var extension = Path.GetExtension(path).ToLowerInvariant();
                        var expanded = preserved is null && extension == ".zip";
                        // Text files get the secrets, known fields and user paths masked; the budget
                        // still counts their original length.
                        var textual = extension is ".txt" or ".log" or ".xml" or ".json" or ".jsonl";
                        var length = preserved?.LongLength ?? new FileInfo(path).Length;
                        if (entries.Count >= MaximumDiagnosticsEntries || total + length > MaximumDiagnosticsArchiveBytes) throw new RuntimeException("DiagnosticsTooLarge", "Das ausgewählte Diagnosepaket überschreitet das feste Größenlimit.");
                        // A nested .zip is counted as one byte. Its entries are copied by
                        // CopyArchiveEntriesAsync into the destination stream instead of being
                        // stored as an opaque archive.
                        if (expanded) length = 1;
                        total += length;
                        await using var destinationStream = archive.CreateEntry(destination, CompressionLevel.Optimal).Open();
                        if (expanded)
                        {
                            await using var archived = File.OpenRead(path);
                            using var source = new ZipArchive(archived, ZipArchiveMode.Read, false);
                            entries.Add(new { path = destination, status = "expanded-compressed-nested-desync-archive", nestedEntries = await DiagnosticExportStorage.CopyArchiveEntriesAsync(source, destinationStream, cancellationToken) });
                            return;
                        }
                        if (preserved is null)
                        {
                            // FileShare.None makes the open fail if another process holds the file
                            // open. That IOException ends the export through the
                            // DiagnosticExportIO mapping below.
                            await using var stream = new FileStream(path, new FileStreamOptions
                            {
                                Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.None,
                                Options = FileOptions.Asynchronous | FileOptions.SequentialScan
                            });
                            // Binary files are streamed straight through. Text files are read
                            // fully into memory so they can be redacted as one string.
                            if (!textual) await stream.CopyToAsync(destinationStream, cancellationToken);
                            else { using var buffer = new MemoryStream(); await stream.CopyToAsync(buffer, cancellationToken); preserved = buffer.ToArray(); }
                        }
                        // Redaction decodes the text as UTF-8 and re-encodes it afterwards, so the
                        // stored entry can differ in length from the counted original.
                        if (preserved is not null) await destinationStream.WriteAsync(textual ? System.Text.Encoding.UTF8.GetBytes(DiagnosticRedaction.Redact(System.Text.Encoding.UTF8.GetString(preserved), extension, root, DiagnosticSecrets)) : preserved, cancellationToken);
                        entries.Add(new { path = destination, status = textual ? "included-known-fields-and-user-paths-redacted" : "included" });
                }
                foreach (var id in ids)
                {
                    var sessionDirectory = SafeFiles.Resolve(Path.Combine(root, "Sessions"), id);
                    var captured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var path in SafeFiles.EnumerateFiles(sessionDirectory))
                    {
                        // captured holds every relative path found in the session folder, so
                        // UserData evidence with the same path is not added twice.
                        var relative = Path.GetRelativePath(sessionDirectory, path).Replace('\\', '/');
                        captured.Add(relative);
                        // Desync files need the opt-in and are otherwise only listed. Other .zip
                        // files in the session folder are skipped without a manifest entry unless
                        // the opt-in is set.
                        if (relative.StartsWith("MpDesyncs/", StringComparison.OrdinalIgnoreCase) && !includeDesync) entries.Add(new { path = "sessions/" + id + "/" + relative, status = "omitted-desync-opt-in-required" });
                        else if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) || includeDesync) await AddFileAsync(path, "sessions/" + id + "/" + relative);
                    }
                    var session = sessions.Single(value => value.Id == id);
                    await foreach (var evidence in ScanDiagnosticsAsync(profile, session, cancellationToken))
                    {
                        if (captured.Contains(evidence.Relative)) continue;
                        var destination = "sessions/" + id + "/" + evidence.Relative;
                        // Each evidence item gets a manifest entry with its ownership data, even
                        // when it carries no bytes.
                        entries.Add(new { path = destination, status = evidence.Status, ownershipRule = "profile-userdata-fallback", sessionId = id, evidence.ModifiedUtc, candidates = evidence.CandidateSessions });
                        if (evidence.Bytes is null) continue;
                        // Evidence whose time window fits more than one session is not filed under
                        // a session. Within one export, identical contents are stored once, keyed
                        // by SHA-256.
                        if (evidence.Status == "ambiguous-session-time-window")
                        {
                            if (!includeDesync)
                            {
                                entries.Add(new { path = destination, status = "omitted-desync-opt-in-required" });
                                continue;
                            }
                            var duplicateKey = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(evidence.Bytes));
                            // A later copy with the same hash only adds a manifest entry that
                            // points to the already stored path, so the budget is not charged
                            // again.
                            if (unassignedDesyncs.TryGetValue(duplicateKey, out var existingPath))
                                entries.Add(new { path = existingPath, status = "unassigned-duplicate-content", contentSha256 = duplicateKey, originalRelative = evidence.Relative, evidence.ModifiedUtc, candidates = evidence.CandidateSessions });
                            else
                            {
                                // Prefixing the hash keeps same-named files with different
                                // contents from colliding.
                                var unassignedPath = "unassigned/MpDesyncs/" + duplicateKey + "_" + Path.GetFileName(evidence.Relative);
                                unassignedDesyncs.Add(duplicateKey, unassignedPath);
                                entries.Add(new { path = unassignedPath, status = "unassigned-ambiguous-session-time-window", contentSha256 = duplicateKey, evidence.ModifiedUtc, candidates = evidence.CandidateSessions, ruleBasis = "Nicht eindeutig zugeordnet" });
                                await AddFileAsync(SafeFiles.Resolve(Path.Combine(root, "UserData"), evidence.Relative), unassignedPath, evidence.Bytes);
                            }
                            continue;
                        }
                        if (!includeDesync && evidence.Relative.StartsWith("MpDesyncs/", StringComparison.OrdinalIgnoreCase)) { entries.Add(new { path = destination, status = "omitted-desync-opt-in-required" }); continue; }
                        await AddFileAsync(SafeFiles.Resolve(Path.Combine(root, "UserData"), evidence.Relative), destination, evidence.Bytes);
                    }
                }
                // Only XML files under Config/ in UserData may be chosen. Both checks are
                // case-sensitive, and one bad path aborts the whole export. The default is the mod
                // list config.
                foreach (var relative in configRelativePaths ?? ["Config/ModsConfig.xml"])
                {
                    if (!relative.Replace('\\','/').StartsWith("Config/", StringComparison.Ordinal) || Path.GetExtension(relative) != ".xml") throw new RuntimeException("UserDataProtected", "Nur ausdrücklich gewählte XML-Konfigurationen sind Diagnosebestandteil.");
                    var path = SafeFiles.Resolve(Path.Combine(root, "UserData"), relative);
                    // Only the file name is kept in the archive; missing files are listed as
                    // "missing".
                    if (File.Exists(path)) await AddFileAsync(path, "config/" + Path.GetFileName(relative));
                    else entries.Add(new { path = relative, status = "missing" });
                }
                // Summary, system and inventory entries are written after all files so they can
                // report the final counts.
                WriteEntry(archive, "summary.json", new { profile.Id, profile.Type, profile.GameLine, profile.InstalledGameBuild, profile.InstalledGameReleaseId, modpackReleaseId = profile.ModBinding.ReleaseId, included = ids, includeDesync, unassignedDesyncCount = unassignedDesyncs.Count, ruleBasis = "Nicht eindeutig zugeordnet", note = "Keine Saves; binäre Desync-Dateien können Zustandsdaten enthalten. Keine Anonymitätsgarantie für unbekannte Felder." });
                WriteEntry(archive, "system.json", new { system = RuntimeInformation.OSDescription, architecture = RuntimeInformation.OSArchitecture.ToString() });
                var manifest = Path.Combine(root, "installed-modpack.json");
                if (File.Exists(manifest)) WriteEntry(archive, "inventory/mods.json", AtomicJson.Read<ModpackRelease>(manifest).Mods);
                // files-manifest.json is written last, so it includes every status entry from the
                // steps above.
                WriteEntry(archive, "files-manifest.json", entries);
            }
            // A cancellation that arrives after the archive is built still stops the export before
            // publishing. The link check is repeated just before the move.
            cancellationToken.ThrowIfCancellationRequested();
            SafeFiles.RejectLinks(outputZip);
            // File.Move without overwrite fails if the target appeared during the build, rather
            // than replace it.
            File.Move(temporary, outputZip);
            return outputZip;
        }
        catch (UnauthorizedAccessException) { throw new RuntimeException("DiagnosticAccessDenied", "Diagnosepaket konnte nicht gespeichert werden. Bitte Lese- und Schreibrechte am Quell- und Zielort prüfen."); }
        catch (System.ComponentModel.Win32Exception exception) { throw new RuntimeException("DiagnosticStorageUnavailable", $"Das Diagnoseziel ist nicht verfügbar. Bitte Netzwerkverbindung und Freigaberechte prüfen (Windows-Fehler {exception.NativeErrorCode})."); }
        catch (IOException exception) when (exception is not RuntimeException) { throw new RuntimeException("DiagnosticExportIO", $"Diagnosepaket konnte nicht vollständig gespeichert werden. Bitte Zielverbindung, freien Speicher, Dateisperren und vorhandene Zieldateien prüfen (Fehler 0x{exception.HResult:X8})."); }
        finally
        {
            // Cleanup errors are swallowed so they do not hide the original outcome.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Serializes a value with the shared AtomicJson options into a new entry. The entry is closed
    /// before the next one is created.
    /// </summary>
    private static void WriteEntry<T>(ZipArchive archive, string path, T value)
    {
        using var stream = archive.CreateEntry(path).Open();
        JsonSerializer.Serialize(stream, value, AtomicJson.Options);
    }

    // --- Template import ------------------------------------------------------

    public TemplateImportPreview PreviewTemplateImport(string sourcePath)
    {
        // The path is canonicalized once and returned in the preview, so the import reads the same
        // path.
        var source = SafeFiles.Canonical(sourcePath);
        var bytes = ReadTemplateImportSource(source);
        var payloads = ReadTemplateImportPayloads(source, bytes);
        // The preview carries the SHA-256 of the exact bytes that were parsed. The import must
        // match that hash before it commits.
        return new(source, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)), payloads.Select(p => p.Info).ToArray());
    }

    public IReadOnlyList<TemplateReference> ImportTemplates(TemplateImportPreview preview)
    {
        // Validate twice so stale user-selected paths cannot silently replace different contents.
        var bytes = ReadTemplateImportSource(preview.SourcePath);
        // If the bytes changed between preview and import, the import is refused and the user has
        // to preview again.
        if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != preview.SourceSha256)
            throw new RuntimeException("TemplateSourceChanged", "Die Importdatei wurde verändert. Bitte die Vorschau erneut öffnen.");
        var payloads = ReadTemplateImportPayloads(preview.SourcePath, bytes);
        // Payloads are parsed before the collection lock is taken, so the lock covers only the
        // commit.
        using var lease = LockTemplateCollection();
        CommitTemplateCollection(payloads);
        // One reference is returned per distinct payload hash, so identical payloads in a source
        // yield a single reference.
        return payloads.Select(p => new TemplateReference("collection", p.Info.Sha256)).Distinct().ToArray();
    }
}
