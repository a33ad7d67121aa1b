/*
 * Decides whether the locally installed Multiplayer mod files allow starting the game straight
 * into a server, builds the launch arguments for that join, rescales nested progress onto a fixed
 * list of steps, and saves a hash-checked copy of a cached ZIP archive to a path the user chose.
 * Inspect reads LoadFolders.xml and hashes four per-version binaries, then MatchesReviewedBinaries
 * compares that ordered hash list with known sets. PrepareArguments refuses unless the resulting
 * capability allows auto-join. SaveAsync drives OperationPlanProgress through the steps download,
 * copy and activate, reporting through For and closing each step with Complete.
 */
using Telsatec.RimWorld.Shared;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.Json;
using System.Text;
using System.Xml.Linq;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Read-only assessment of the locally installed Multiplayer mod files.
/// </summary>
public sealed record MultiplayerCapability(
    bool Active,
    bool AutoJoinSupported,
    string Reason,
    string? AssemblySha256 = null);

/// <summary>
/// Reviewed direct-join knowledge for Multiplayer. No DLLs or secrets are shipped.
/// </summary>
public static class MultiplayerJoin
{
    public const string PackageId = "rwmt.multiplayer";

    /// <summary>
    /// Each array lists its hashes in BinaryPaths order, so entry i must be the hash of
    /// BinaryPaths[i]. The keys also gate Inspect: a game line missing here is refused before any
    /// file is read.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Proofs = new Dictionary<string, string[]>
    {
        ["1.5"] = [
            "6c00d5c802a6cc661903bd687b22980d8ccbcb26c94fd0c9971f163e058fda44",
            "98833f36a02c9f5f2152af31f612e8f2f204f75d9ccc763ba43f88391e557b3a",
            "49852a5d5b52df13e69ae38bcc330fb9c47d77f5f54ff218ec248c158e7cba5c",
            "b39c2205fc6b09173928d24455acaad92964fd93fd86433ad98f9a26942ae54e"],
        ["1.6"] = [
            "28d2cda41d78497970565748be0e4b7e23f6ece03310a304359a840ab38faad1",
            "aeb57fae464bdf324e67974a7c418abf796c36d2249f3d8b548eb330efd050e4",
            "fc00e5b746c815dcdb9d683d5c64471c49737959b3b8a2f3d8ce96ff0da40333",
            "6ee5987f440de32f20f79ecb8b6e464282599802ab6efc13ed36172feca5aae5"]
    };

    /// <summary>
    /// Resolved under the game-line folder, for example "1.6/Assemblies/LiteNetLib.dll"; this order
    /// fixes the order of the hash list being compared.
    /// </summary>
    private static readonly string[] BinaryPaths = [
        "AssembliesCustom/Multiplayer.dll",
        "AssembliesCustom/MultiplayerCommon.dll",
        "Assemblies/MultiplayerLoader.dll",
        "Assemblies/LiteNetLib.dll"];

    /// <summary>
    /// Extra accepted set, consulted only for game line "1.6"; its last entry equals the last entry
    /// of Proofs["1.6"].
    /// </summary>
    private static readonly string[] Distribution16 = [
        "3ad438173a630daa05f2dc45424f7aa31bcdecfa896be58221f7967c21381f93",
        "bcb04c4279e1ad59fe5a1ec799606c658ad65a376d6df4d5bc274ef35202be14",
        "698ef957c7f8a60b3e9094e25843a1b0327d0785e3a2063e4826a6631e48884f",
        "6ee5987f440de32f20f79ecb8b6e464282599802ab6efc13ed36172feca5aae5"];

    private static readonly string[] TelsatecRc2 = [
        "b5d57f49f478ca387ea7514877d77bd6add7558920ac692bb2fed44d42852c82",
        "0143558718eb32afbfa3c184be0eb46103f6c64b03f65d3a652334faf7973b31",
        "c3664e1a0482cabdecda30da23ec1c1f7e2d89e70ee3c8e515d1bec03dad8b10",
        "6ee5987f440de32f20f79ecb8b6e464282599802ab6efc13ed36172feca5aae5"];

    /// <summary>
    /// Comparison is by position and count, with hex case ignored, so a list with three hashes or a
    /// reordered list never matches. A line such as "1.4" fails the first clause and cannot reach
    /// the "1.6"-only sets.
    /// </summary>
    public static bool MatchesReviewedBinaries(string gameLine, IReadOnlyList<string> hashes)
        => (Proofs.TryGetValue(gameLine, out var reviewed) && reviewed.SequenceEqual(hashes, StringComparer.OrdinalIgnoreCase))
           || (gameLine == "1.6"
               && (Distribution16.SequenceEqual(hashes, StringComparer.OrdinalIgnoreCase)
                   || TelsatecRc2.SequenceEqual(hashes, StringComparer.OrdinalIgnoreCase)));

    /// <summary>
    /// Always reports Active as true; every early exit sets AutoJoinSupported to false with the
    /// same unsupported reason, so callers can only tell the cases apart by the AssemblySha256
    /// value.
    /// </summary>
    internal static MultiplayerCapability Inspect(string modRoot, string gameLine)
    {
        const string unsupported = "Automatischer Beitritt ist für diese Multiplayer-Dateien nicht bestätigt. Im Spiel verbinden.";
        if (!Proofs.ContainsKey(gameLine))
            return new(true, false, unsupported);
        var loadFolders = SafeFiles.Resolve(modRoot, "LoadFolders.xml");
        if (!File.Exists(loadFolders))
            return new(true, false, unsupported);
        var document = ConfigRules.ReadXml(loadFolders);
        // Requires an element named "v" plus the game line whose li children, trimmed, are exactly
        // "/" then the game line, with no attributes; a missing root or element yields null and is
        // refused.
        var order = document.Root?.Element("v" + gameLine)?.Elements("li").ToArray();
        if (order is null || order.Any(e => e.HasAttributes)
            || !order.Select(e => e.Value.Trim()).SequenceEqual(["/", gameLine]))
            return new(true, false, unsupported);
        // Only binaries under the game-line folder are hashed, so any DLL in the top-level
        // Assemblies or AssembliesCustom folder would escape the comparison and causes a refusal.
        foreach (var directory in new[] { "Assemblies", "AssembliesCustom" })
        {
            var absoluteDirectory = SafeFiles.Resolve(modRoot, directory);
            if (Directory.Exists(absoluteDirectory)
                && SafeFiles.EnumerateFiles(absoluteDirectory).Any(file => Path.GetExtension(file)
                    .Equals(".dll", StringComparison.OrdinalIgnoreCase)))
                return new(true, false, unsupported);
        }
        var hashes = new List<string>();
        foreach (var relative in BinaryPaths)
        {
            var path = SafeFiles.Resolve(modRoot, gameLine + "/" + relative);
            // Returns the first hash gathered so far, which is null when Multiplayer.dll itself is
            // missing.
            if (!File.Exists(path))
                return new(true, false, unsupported, hashes.FirstOrDefault());
            hashes.Add(SafeFiles.Hash(path));
        }
        // hashes[0] is the Multiplayer.dll hash and is reported whether or not the set matched.
        var supported = MatchesReviewedBinaries(gameLine, hashes);
        return new(true, supported,
            supported
                ? "Direkter Beitritt für diesen Multiplayer-Dateistand bestätigt. Ein Serverpasswort wird gegebenenfalls im Spiel abgefragt."
                : "Die Multiplayer-DLLs entsprechen keinem geprüften Dateistand. Dieser Start verbindet nicht automatisch; im Spiel verbinden.",
            hashes[0]);
    }

    public static IReadOnlyList<string> PrepareArguments(
        MultiplayerCapability capability, Server server, string username)
    {
        // Checked first so an Inspect result that refused auto-join never produces arguments,
        // whatever the username and server.
        if (!capability.Active || !capability.AutoJoinSupported)
            throw new RuntimeException("AutoJoinUnsupported", capability.Reason);
        // Allows 3 to 15 ASCII letters, digits or underscores: "ab" and "name-1" fail, "Player_1"
        // passes.
        if (username.Length is < 3 or > 15
            || username.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            throw new RuntimeException("UsernameInvalid",
                "Multiplayer benötigt 3 bis 15 Zeichen: A–Z, a–z, 0–9 oder Unterstrich.");
        // A colon is refused, which rules out IPv6 literals and a port typed into the host; only
        // names that Uri.CheckHostName classes as DNS or IPv4 pass, and the port must lie in 1 to
        // 65535.
        if (string.IsNullOrWhiteSpace(server.Host) || server.Host.Contains(':')
            || server.Host.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\')
            || (Uri.CheckHostName(server.Host) != UriHostNameType.Dns
                && Uri.CheckHostName(server.Host) != UriHostNameType.IPv4)
            || server.Port is < 1 or > 65535)
            throw new RuntimeException("ServerInvalid",
                "Bitte einen gültigen Hostnamen oder eine IPv4-Adresse und einen Port zwischen 1 und 65535 verwenden.");
        // Host and port are joined with a colon, which is why the host checks above refuse one.
        return ["-connect=" + server.Host + ":" + server.Port, "-username=" + username];
    }
}

/// <summary>Allocates fixed global budgets to PLAN/VERIFY/STAGE/ACTIVATE/APPLY phases.</summary>
internal sealed class OperationPlanProgress
{
    private readonly IProgress<OperationProgress>? sink;
    private readonly string[] steps;
    /// <summary>
    /// One adapter per step id, kept so that its stopwatch keeps timing across repeated For calls.
    /// </summary>
    private readonly Dictionary<string, StepProgress> adapters = new(StringComparer.Ordinal);

    internal OperationPlanProgress(IProgress<OperationProgress>? sink, params string[] steps)
    {
        this.sink = sink;
        this.steps = steps;
        // Reports the plan at once so a listener knows every step before any work starts.
        sink?.Report(new OperationProgress("Arbeitsumfang ermitteln",
            PlannedSteps: steps));
    }

    internal IProgress<OperationProgress> For(string id)
    {
        if (!adapters.TryGetValue(id, out var adapter))
            adapters.Add(id, adapter = new StepProgress(sink, id, steps));
        return adapter;
    }

    /// <summary>
    /// The duration runs from the first For call for this id; an id never passed to For reports 0.
    /// </summary>
    internal void Complete(string id)
    {
        var duration = adapters.TryGetValue(id, out var adapter)
            ? adapter.ElapsedMilliseconds : 0;
        sink?.Report(new OperationProgress(id, StepId: id,
            PlannedSteps: steps,
            StepCompleted: true,
            StepElapsedMilliseconds: duration));
    }

    private sealed class StepProgress(
        IProgress<OperationProgress>? sink, string id,
        string[] steps) : IProgress<OperationProgress>
    {
        private readonly OperationWorkProgress nested = new();
        private readonly Stopwatch elapsed =
            Stopwatch.StartNew();

        internal double ElapsedMilliseconds => elapsed.Elapsed.TotalMilliseconds;

        public void Report(OperationProgress value)
        {
            // Reports carrying their own plan or step id come from a nested plan; they are folded
            // into nested and rescaled, so a Percent of 42.5 becomes 42500 of 100000.
            // StepCompleted is forced to false so a finished inner step never marks this outer
            // step done.
            if (value.PlannedSteps is not null || value.StepId is not null)
            {
                nested.Apply(value);
                sink?.Report(value with
                {
                    StepId = id,
                    PlannedSteps = steps,
                    StepCompleted = false,
                    WorkUnit = "steps",
                    WorkCompleted = nested.Percent is { } percent
                        ? (long)(percent * 1000) : null,
                    WorkTotal = 100_000
                });
                return;
            }
            // Phase byte totals win first, then step ids "download" or ending in ".download" use
            // the overall byte counters, and any other step counts files; for example
            // "mods.download" without phase bytes reports BytesCompleted of TotalBytes.
            var byteWork = value.PhaseTotalBytes is not null;
            var downloadWork = id == "download" || id.EndsWith(".download", StringComparison.Ordinal);
            sink?.Report(value with
            {
                StepId = id,
                PlannedSteps = steps,
                WorkUnit = byteWork || downloadWork ? "bytes" : "entries",
                WorkCompleted = byteWork ? value.PhaseBytesCompleted
                    : downloadWork ? value.BytesCompleted : value.FilesCompleted,
                WorkTotal = byteWork ? value.PhaseTotalBytes
                    : downloadWork ? value.TotalBytes : value.TotalFiles
            });
        }
    }
}

/// <summary>Saves a verified original Steam ZIP package for manual reinstallation.</summary>
public static class OriginalDownloads
{
    /// <summary>
    /// Returns the full path of the saved archive after validating metadata, the artifact reference
    /// and the destination, downloading through the cache and copying with a hash check.
    /// </summary>
    public static async Task<string> SaveAsync(
        OriginalDownload offer,
        DownloadCache cache,
        Uri baseUri,
        string destinationPath,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(baseUri);
        // Any platform other than windows, macos or linux, any kind other than base or dlc, a
        // blank field or a build of zero or less is rejected before the cache is touched.
        if (offer.Platform is not "windows" and not "macos" and not "linux"
            || offer.Kind is not "base" and not "dlc"
            || string.IsNullOrWhiteSpace(offer.Id) || string.IsNullOrWhiteSpace(offer.Component)
            || string.IsNullOrWhiteSpace(offer.GameLine) || offer.Build <= 0)
            throw new RuntimeException("OriginalDownloadInvalid", "Das Originalarchiv hat ungültige Metadaten.");
        if (offer.Artifact is null || string.IsNullOrWhiteSpace(offer.Artifact.Path)
            || !offer.Artifact.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || offer.Artifact.Sha256 is null)
            throw new RuntimeException("OriginalDownloadInvalid", "Das Originalarchiv benötigt eine gültige ZIP-Paketreferenz.");
        DownloadCache.ValidateArtifact(offer.Artifact);
        if (string.IsNullOrWhiteSpace(destinationPath)
            || !Path.IsPathFullyQualified(destinationPath))
            throw new RuntimeException("OriginalDestinationInvalid", "Bitte einen vollständigen Zieldateipfad auswählen.");
        // The file name must pass SafeFiles.ValidateRelative, and links at the target are refused
        // before the folder is checked for existence.
        var target = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(target);
        SafeFiles.ValidateRelative(Path.GetFileName(target));
        SafeFiles.RejectLinks(target);
        if (!Directory.Exists(directory))
            throw new RuntimeException("OriginalDestinationUnavailable", "Der gewählte Zielordner ist nicht verfügbar.");
        // Saving inside the cache root is refused, keeping the saved archive outside the files the
        // cache manages.
        if (SafeFiles.Overlaps(cache.Root, target))
            throw new RuntimeException("OriginalDestinationInvalid",
                "Das Originalarchiv muss außerhalb des internen Downloadcaches gespeichert werden.");
        // First absence check, made before the download so an existing file fails fast.
        RequireNewDestination(target);
        cancellationToken.ThrowIfCancellationRequested();
        var displayName = Path.GetFileName(offer.Artifact.Path.Replace('\\', '/'));
        var work = new OperationPlanProgress(progress, "download", "copy", "activate");
        work.For("download").Report(new OperationProgress("download", displayName));
        // The use key is "original/" plus 64 lowercase hex digits of the target path's SHA-256, so
        // each destination gets its own key; Complete is reached only on success.
        using var cacheUse = await cache.BeginUseAsync(
            "original/" + Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes(target))),
            [offer.Artifact], cancellationToken);
        using var lease = await cache.AcquireAsync(baseUri, offer.Artifact, cancellationToken,
            work.For("download"));
        work.Complete("download");
        // Checked again because the download can take long and the file may appear meanwhile.
        RequireNewDestination(target);
        var saved = await CopyVerifiedAsync(lease.Path, target, offer.Artifact,
            displayName, work.For("copy"), cancellationToken);
        work.Complete("copy");
        // Activate has no work of its own here, since the final move already happened inside the
        // copy.
        work.Complete("activate");
        cacheUse.Complete();
        return saved;
    }

    private static async Task<string> CopyVerifiedAsync(
        string source, string target, ArtifactRef artifact, string displayName,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(target)!;
        // Needs the artifact size plus one MiB of headroom; checked turns an overflowing sum into
        // an OverflowException.
        SafeFiles.RequireSpace(directory,
            checked(artifact.SizeBytes + 1024 * 1024));
        // A random name in the target folder keeps the final File.Move a rename within one folder,
        // and CreateNew fails rather than reuse an existing file.
        var temporary = Path.Combine(directory,
            ".telsatec-original-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            // Directories can be swapped to a link while the source stream opens.
            SafeFiles.RejectLinks(directory);
            progress?.Report(new OperationProgress("copy", displayName,
                0, artifact.SizeBytes));
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                             FileShare.Read, 81920, true))
            await using (var output = new FileStream(temporary, FileMode.CreateNew,
                             FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long copied = 0;
                var clock = Stopwatch.StartNew();
                var lastReport = TimeSpan.Zero;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    copied = checked(copied + read);
                    // Aborts as soon as the source grows past the catalogued size; a short source
                    // is caught later by the length check.
                    if (copied > artifact.SizeBytes)
                        throw new RuntimeException("OriginalCopyInvalid",
                            "Der Archivbestand hat sich während der Kopie verändert.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Reports at most every 250 ms; the report after the loop always gives the
                    // final count.
                    if (clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                    {
                        progress?.Report(new OperationProgress("copy", displayName,
                            copied, artifact.SizeBytes));
                        lastReport = clock.Elapsed;
                    }
                }
                await output.FlushAsync(cancellationToken);
                // Data is forced to disk before hashing so the hash covers what was actually
                // stored.
                output.Flush(flushToDisk: true);
                progress?.Report(new OperationProgress("copy", displayName,
                    copied, artifact.SizeBytes));
            }
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new OperationProgress("verify", displayName));
            // Hashes the written temporary file, not the source, so a copy fault is also caught.
            var written = await SafeFiles.HashAsync(
                temporary, cancellationToken, progress);
            if (new FileInfo(temporary).Length != artifact.SizeBytes
                || !string.Equals(written, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new RuntimeException("HashMismatch",
                    "Die gespeicherte Archivkopie stimmt nicht mit dem Katalog überein.");
            // The hash computation can outlive the directory validation done before the copy.
            cancellationToken.ThrowIfCancellationRequested();
            SafeFiles.RejectLinks(target);
            RequireNewDestination(target);
            try
            {
                // Overwrite is false, so a file created at the target in the meantime makes the
                // move fail instead of being replaced.
                File.Move(temporary, target, false);
            }
            catch (IOException exception) when (File.Exists(target) || Directory.Exists(target))
            {
                throw new RuntimeException("OriginalDestinationExists",
                    "Die Zieldatei existiert bereits. Bitte einen anderen Dateinamen auswählen.", exception);
            }
            return target;
        }
        finally
        {
            // Removes the partial file on any failure or cancellation; after a successful move it
            // no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void RequireNewDestination(string target)
    {
        // A directory of the same name also blocks saving, since the target must be a new file.
        if (File.Exists(target) || Directory.Exists(target))
            throw new RuntimeException("OriginalDestinationExists",
                "Die Zieldatei existiert bereits. Bitte einen anderen Dateinamen auswählen.");
    }
}
