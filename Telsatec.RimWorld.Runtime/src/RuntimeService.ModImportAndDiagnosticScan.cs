/*
 * Imports a local mod folder or ZIP into a profile's Game/Mods directory, and lists which
 * diagnostic files under the profile's UserData can be tied to a given session. The import copies
 * or extracts the source into a private scratch folder under the profile root. It requires exactly
 * one About/About.xml with a packageId and rejects any packageId already present. It then moves
 * the mod into a folder named from a hash of that id and saves the profile with a higher revision.
 * The scan is a lazy async stream that yields one snapshot per file (or per missing folder), with
 * a reason string, the bytes where they are released, owning session Ids and the write time.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// Import runs entirely inside the profile lease taken by Lock, which the using releases when
    /// the method ends, whether it returns or throws. RequirePersonal runs before the lease is
    /// taken. RecoverLocked and Current run after it and before any file is touched.
    /// </summary>
    public async Task ImportLocalModAsync(
        Profile profile, string folderOrZip, CancellationToken cancellationToken = default
    )
    {
        RequirePersonal(profile);
        using ProfileLease lease = Lock(profile);
        RecoverLocked(profile);
        Current(profile);
        string root = RequireRoot(profile),
            work = Path.Combine(root, ".mod-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            if (Directory.Exists(folderOrZip))
                await SafeFiles.CopyTreeAsync(
                    folderOrZip, work, cancellationToken: cancellationToken
                );
            else if (
                File.Exists(folderOrZip)
                && Path.GetExtension(folderOrZip).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            )
                await SafeFiles.ExtractZipAsync(
                    folderOrZip, work, cancellationToken: cancellationToken
                );
            else
                throw new RuntimeException(
                    "SourceNotAvailable", "Modquelle ist kein Ordner oder ZIP."
                );
            // Searches the whole copied tree, so About.xml may sit at the top or inside one
            // wrapping folder. Matching on both file and parent folder name skips stray About.xml
            // files elsewhere.
            var detected = SafeFiles.EnumerateFiles(work).Where(p =>
                Path.GetFileName(p).Equals("About.xml", StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    Path.GetFileName(Path.GetDirectoryName(p)),
                    "About",
                    StringComparison.OrdinalIgnoreCase
                )).ToList();
            // Zero matches and several matches (for example a pack of two mods) are both refused.
            if (detected.Count != 1)
                throw new RuntimeException(
                    "AmbiguousModIdentity", "Modimport benötigt genau eine About/About.xml."
                );
            XDocument xml = ConfigRules.ReadXml(detected[0]);
            // SingleOrDefault throws InvalidOperationException if the root has two packageId
            // children, rather than yielding null. The match ignores namespace and letter case.
            string? packageId = xml.Root?.Elements()
                .SingleOrDefault(e =>
                    e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase)
                )?.Value.Trim();
            if (string.IsNullOrWhiteSpace(packageId))
                throw new RuntimeException(
                    "AmbiguousModIdentity", "Mod hat keine eindeutige PackageId."
                );
            string mods = Path.Combine(root, "Game", "Mods");
            Directory.CreateDirectory(mods);
            // Every About.xml below Game/Mods is checked, at any depth. The comparison ignores
            // case, so "Foo.Bar" clashes with an installed "foo.bar".
            foreach (
                string existing in SafeFiles.EnumerateFiles(mods).Where(p =>
                    Path.GetFileName(p)
                        .Equals("About.xml", StringComparison.OrdinalIgnoreCase)))
            {
                bool duplicate = ConfigRules.ReadXml(existing).Root?.Elements()
                    .Any(e =>
                        e.Name.LocalName.Equals("packageId", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(e.Value.Trim(), packageId, StringComparison.OrdinalIgnoreCase)
                    ) ?? false;
                if (duplicate)
                    throw new RuntimeException(
                        "DuplicateModIdentity", "Diese PackageId ist im Profil bereits vorhanden."
                    );
            }
            // The mod root is the parent of the About folder. For example,
            // work/MyMod/About/About.xml gives work/MyMod, and work/About/About.xml gives work
            // itself.
            string source = Directory.GetParent(Path.GetDirectoryName(detected[0])!)!.FullName;
            // Takes the first 16 hex characters (8 bytes) of the SHA-256 of the trimmed packageId.
            // The hash keeps the id's case, so the name is deterministic per exact id. Reimporting
            // the same id is also caught by the existence check below.
            string folder =
                "local-"
                + Convert.ToHexStringLower(
                        System.Security.Cryptography.SHA256.HashData(
                            System.Text.Encoding.UTF8.GetBytes(packageId)
                        )
                    )[..16];
            string target = SafeFiles.Resolve(mods, folder);
            if (Directory.Exists(target))
                throw new RuntimeException(
                    "ModAlreadyExists", "Der lokale Modordner existiert bereits."
                );
            // When the mod root is the scratch folder itself, the whole folder moves and nothing
            // is left for the cleanup. Otherwise only the mod subfolder moves, and any other
            // content is deleted in the finally block.
            if (source == work)
                Directory.Move(work, target);
            else
                Directory.Move(source, target);
            // The revision is bumped and saved only after the move succeeded. Any earlier throw
            // leaves the profile unchanged.
            profile.Revision++;
            Save(profile);
        }
        finally
        {
            // Runs on success and on failure. RejectLinks is called on the leftover tree before
            // DeleteTree removes it.
            if (Directory.Exists(work))
            {
                SafeFiles.RejectLinks(work);
                SafeFiles.DeleteTree(work);
            }
        }
    }

    /// <summary>
    /// As an async iterator, nothing here runs until the caller starts enumerating. Each yielded
    /// record carries the relative path, a reason and, where released, the bytes, owner Ids and
    /// write time.
    /// </summary>
    public async IAsyncEnumerable<DiagnosticSnapshot> ScanDiagnosticsAsync(
        Profile profile, Session session, [EnumeratorCancellation] CancellationToken token = default
    )
    {
        string userData = Path.Combine(RequireRoot(profile), "UserData");
        // Any listed session with the same Id is replaced by the passed-in object, which is placed
        // last. Window checks therefore see the caller's version of this session.
        Session[] sessions = ListSessions(profile)
            .Where(item => item.Id != session.Id)
            .Append(session)
            .ToArray();
        // The current time is captured once, so every window check during the scan uses the same
        // instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        JsonNode? runtime = null;
        string runtimeFile = Path.Combine(userData, "TelsatecMPCompatibility", "mpcompat-runtime.json");
        // The runtime report is read once up front. Its bytes are reused when the enumeration
        // reaches the same path string, so the verified content and the released content are the
        // same read.
        byte[]? runtimeBytes = await ReadStableDiagnostic(runtimeFile, token);
        if (runtimeBytes is not null)
            try
            {
                var root = JsonNode.Parse(
                    System.Text.Encoding.UTF8.GetString(runtimeBytes).TrimStart('\uFEFF')
                ) as JsonObject;
                // The runtime report only counts as evidence when its SessionMarker equals this
                // session's Id and it carries a Settings array; otherwise every file in
                // TelsatecMPCompatibility is reported as runtime-session-unverified.
                if (
                    root?["SessionMarker"] is JsonValue marker
                    && marker.TryGetValue<string>(out string? value)
                    && value == session.Id
                    && root["Settings"] is JsonArray
                )
                    runtime = root;
            }
            catch (System.Text.Json.JsonException)
            {
            }
        // Running total of bytes already counted toward MaximumDiagnosticsArchiveBytes. Ambiguous
        // entries add their size even when their content is withheld.
        long sensitiveTotal = 0;
        foreach (string folder in new[] { "MpLogs", "MpDesyncs", "TelsatecMPCompatibility" })
        {
            string baseFolder = Path.Combine(userData, folder);
            if (!Directory.Exists(baseFolder))
            {
                // A missing folder yields one entry for the folder path with a trailing slash and
                // no data.
                yield return new(folder + "/", "source-folder-missing", null, null, null);
                continue;
            }
            foreach (string file in SafeFiles.EnumerateFiles(baseFolder))
            {
                token.ThrowIfCancellationRequested();
                // Relative paths always use forward slashes, for example "MpLogs/sub/log.txt".
                string relative = folder + "/" + Path.GetRelativePath(baseFolder, file).Replace('\\', '/');
                var fileInfo = new FileInfo(file);
                DateTimeOffset modified = new(fileInfo.LastWriteTimeUtc);
                if (!DiagnosticWindowContains(session, sessions, modified, now))
                {
                    yield return new(relative, "outside-session-time-window", null, null, null);
                    continue;
                }
                // Example, with a total limit of 100 and 90 bytes already counted: a 20-byte file
                // is skipped as omitted-size-limit, while a later 5-byte file can still be
                // included.
                if (
                    fileInfo.Length > MaximumTemplateArchiveBytes
                    || sensitiveTotal + fileInfo.Length > MaximumDiagnosticsArchiveBytes
                )
                {
                    yield return new(relative, "omitted-size-limit", null, null, null);
                    continue;
                }
                byte[]? bytes = file == runtimeFile ? runtimeBytes : await ReadStableDiagnostic(file, token);
                if (bytes is null)
                {
                    yield return new(relative, "unreadable-changing-or-incomplete", null, null, null);
                    continue;
                }
                // The file is checked again after reading. A write time or length that moved
                // during the read marks the bytes as not trustworthy.
                var latest = new FileInfo(file);
                if (latest.LastWriteTimeUtc != fileInfo.LastWriteTimeUtc || latest.Length != fileInfo.Length)
                {
                    yield return new(relative, "unreadable-changing-or-incomplete", null, null, null);
                    continue;
                }
                // Default reason for files accepted by the time window alone.
                string reason = "profile-time-window-only";
                string name = Path.GetFileName(file);
                if (folder == "TelsatecMPCompatibility")
                {
                    if (runtime is null)
                    {
                        yield return new(relative, "runtime-session-unverified", null, null, null);
                        continue;
                    }
                    if (name == "mpcompat-runtime.json")
                    {
                        reason = "session-marker-verified";
                    }
                    else if (name == "mpcompat-settings.json")
                    {
                        // Settings must be structurally identical to the Settings array in the
                        // verified runtime report, not just present; settings that do not parse
                        // do not match.
                        bool same;
                        try
                        {
                            same = JsonNode.DeepEquals(
                                JsonNode.Parse(System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')),
                                runtime["Settings"]
                            );
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            same = false;
                        }
                        if (!same)
                        {
                            yield return new(relative, "settings-do-not-match-session-report", null, null, null);
                            continue;
                        }
                        reason = "session-report-settings-verified";
                    }
                    else if (name.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
                    {
                        // Every line of a .jsonl file must parse as JSON; a malformed or
                        // whitespace-only line stands as a row that is no object, so only this
                        // file is reported invalid and the scan goes on.
                        JsonNode?[] rows;
                        try
                        {
                            rows = System.Text.Encoding.UTF8.GetString(bytes)
                                .TrimStart('\uFEFF')
                                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                .Select(line => JsonNode.Parse(line))
                                .ToArray();
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            // A single null row forces the invalid-session-metadata branch below.
                            rows = [null];
                        }
                        // Objects without a Session key stay in rows but not in objects. They pass
                        // the validity check and only lack a marker.
                        JsonObject[] objects = rows
                            .OfType<JsonObject>()
                            .Where(row => row["Session"] is JsonValue)
                            .ToArray();
                        // A non-object row, or a Session value that is not a string (such as a
                        // number), rejects the whole file.
                        if (
                            rows.Any(row => row is not JsonObject)
                            || objects.Any(row => !((JsonValue)row["Session"]!).TryGetValue<string>(out _))
                        )
                        {
                            yield return new(relative, "invalid-session-metadata", null, null, null);
                            continue;
                        }
                        // Empty-string markers are dropped, so they count as absent rather than as
                        // a different session.
                        string[] matches = objects
                            .Select(row => row["Session"]!.GetValue<string>())
                            .Where(value => !string.IsNullOrEmpty(value))
                            .ToArray();
                        // The power log, unlike other .jsonl files, needs at least one session
                        // marker to be accepted.
                        if (name == "mpcompat-power.jsonl" && matches.Length == 0)
                        {
                            yield return new(relative, "power-session-unverified", null, null, null);
                            continue;
                        }
                        // One row naming another session is enough to withhold the whole file.
                        if (matches.Any(value => value != session.Id))
                        {
                            yield return new(relative, "different-session-marker", null, null, null);
                            continue;
                        }
                        reason = matches.Length != 0 ? "session-marker-verified" : "profile-time-window-only";
                    }
                    else
                    {
                        yield return new(relative, "unknown-runtime-evidence-format", null, null, null);
                        continue;
                    }
                }
                else
                {
                    // The current session was appended to sessions, so it is checked the same way
                    // as at the window test above. A single owner means no other session's window
                    // also contains the write time.
                    string[] owners = sessions
                        .Where(other => DiagnosticWindowContains(other, sessions, modified, now))
                        .Select(other => other.Id)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToArray();
                    // Covers both no owner and several owners.
                    if (owners.Length != 1)
                    {
                        sensitiveTotal += bytes.LongLength;
                        yield return new(
                            relative,
                            "ambiguous-session-time-window",
                            folder == "MpDesyncs" ? bytes : null,
                            owners,
                            modified
                        );
                        continue;
                    }
                }
                sensitiveTotal += bytes.LongLength;
                // Accepted files carry their bytes and name only the current session as owner.
                yield return new(relative, reason, bytes, new[] { session.Id }, modified);
            }
        }
    }
}
