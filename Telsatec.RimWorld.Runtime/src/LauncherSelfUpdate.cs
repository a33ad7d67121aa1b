/*
 * Stages a Windows launcher update beside the installed executable and hands it to a separate
 * helper process through files that share one ".telsatec-update-{id}" prefix. PrepareAsync checks
 * compatibility, copies the cached package into the staged ".exe", verifies it, and writes the
 * matching ".json" request naming the target, the staged file and the running process.
 * StartHelperAsync starts the helper with that request and polls for ".ready" or ".error.txt",
 * leaving a ".cancel" marker if it gives up. After the restart, ConfirmHealthy checks the running
 * executable against the request and creates the ".healthy" file.
 */
using Telsatec.RimWorld.Shared;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Telsatec.RimWorld.Runtime;

public static class LauncherSelfUpdate
{
    public static async Task<string> PrepareAsync(LauncherUpdate update, long currentBuild, DownloadCache cache, Uri baseUri, string installedExecutable, CancellationToken cancellationToken = default, IProgress<OperationProgress>? progress = null, IReadOnlyList<string>? restartArguments = null)
    {
        ContractValidation.Validate(update);
        // Rejects non-Windows hosts, any other RID, a build that is not newer (update build 42
        // with current build 42 fails), and protocol ranges that do not include 1.
        if (!OperatingSystem.IsWindows() || update.Rid != "win-x64" || update.UpdateBuild <= currentBuild ||
            update.ProtocolMin > 1 || update.ProtocolMax < 1)
            throw new InvalidOperationException("Dieses Launcherupdate ist nicht mit der installierten Version kompatibel.");
        if (update.SchemaVersion != 1 || !update.EntryRelativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ungültiges Launcherupdate.");
        // Restart arguments are checked before anything is downloaded, so bad arguments fail
        // without touching the cache.
        var arguments = ValidateRestartArguments(restartArguments);
        // The identity is captured before the download; the later VerifyUnchanged call checks the
        // target against this snapshot.
        var identity = WindowsExecutableIdentity.Read(installedExecutable);
        progress?.Report(new("Launcherupdate herunterladen"));
        // The lease key combines the build with the lowercased hash, so the same package maps to
        // one key whatever the hex case.
        using var downloadLease = await cache.BeginUseAsync($"launcher/{update.UpdateBuild}/{update.Package.Sha256.ToLowerInvariant()}", [update.Package], cancellationToken);
        using var download = await cache.AcquireAsync(baseUri, update.Package, cancellationToken: cancellationToken);
        var directory = Path.GetDirectoryName(identity.Path)!;
        var id = Guid.NewGuid().ToString("N");
        // Every file of this operation lives in the target's directory under this prefix, which
        // StartHelperAsync and ConfirmHealthy rebuild from the request.
        var prefix = Path.Combine(directory, ".telsatec-update-" + id);
        var staged = prefix + ".exe";
        try
        {
            await using (var source = File.OpenRead(download.Path))
            await using (var destination = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024]; long copied = 0; int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;
                    progress?.Report(new("Launcherupdate vorbereiten", staged, copied, source.Length));
                }
                // Flush(true) puts the copy on disk before it is hashed and before any request
                // refers to it.
                destination.Flush(true);
            }
            progress?.Report(new("Launcherupdate prüfen", staged));
            // The staged copy is hashed, not the cache file, so the bytes the helper receives are
            // the bytes that were checked.
            await Task.Run(() => SafeFiles.Verify(staged, update.Package.Sha256, update.Package.SizeBytes), cancellationToken);
            identity.VerifyUnchanged();
            // The process id is paired with its start time, which together tell this process apart
            // from a later one that reuses the id.
            using var process = Process.GetCurrentProcess();
            AtomicJson.Write(prefix + ".json", new LauncherUpdateRequest
            {
                TargetPath = identity.Path,
                TargetFileId = identity.FileId,
                StagedPath = staged,
                Sha256 = update.Package.Sha256,
                SizeBytes = update.Package.SizeBytes,
                ProcessId = process.Id,
                ProcessStartedUtc = new DateTimeOffset(process.StartTime.ToUniversalTime()),
                OperationId = id,
                RestartArguments = arguments
            });
            return prefix + ".json";
        }
        catch
        {
            // Any failure, cancellation included, removes the staged copy; the request is written
            // last, so earlier failures leave no request behind.
            if (File.Exists(staged)) File.Delete(staged);
            throw;
        }
    }

    /// <summary>Restart arguments are a tiny schema, not an opaque shell command.</summary>
    public static string[] ValidateRestartArguments(IReadOnlyList<string>? arguments)
    {
        // Null or empty means no arguments. The only other accepted shape is exactly
        // "--state-root" plus an absolute path, which is normalized, so "C:\x\..\y" becomes "C:\y"
        // and a relative path is rejected.
        if (arguments is null || arguments.Count == 0) return [];
        if (arguments.Count != 2 || arguments[0] != "--state-root" || !Path.IsPathFullyQualified(arguments[1]))
            throw new InvalidDataException("Ungültige Launcher-Neustartargumente.");
        return ["--state-root", Path.GetFullPath(arguments[1])];
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous handoff finishes or throws.
    /// </summary>
    public static void StartHelper(string bundledHelper, string requestFile)
        => StartHelperAsync(bundledHelper, requestFile).GetAwaiter().GetResult();

    public static async Task StartHelperAsync(string bundledHelper, string requestFile, CancellationToken cancellationToken = default)
    {
        var helper = WindowsExecutableIdentity.Read(bundledHelper).Path;
        SafeFiles.RejectLinks(helper); SafeFiles.RejectLinks(requestFile);
        var request = AtomicJson.Read<LauncherUpdateRequest>(requestFile, 8 * 1024 * 1024);
        // Rebuilds the same prefix PrepareAsync used, from the request's target directory and
        // operation id.
        var prefix = Path.Combine(Path.GetDirectoryName(request.TargetPath)!, ".telsatec-update-" + request.OperationId);
        var ready = prefix + ".ready"; var error = prefix + ".error.txt";
        // An existing ready or error marker means this operation was already handed off, so a
        // second start is refused.
        if (File.Exists(ready) || File.Exists(error)) throw new IOException("Dieser Updateauftrag wurde bereits gestartet.");
        var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add(Path.GetFullPath(requestFile));
        using var process = Process.Start(start) ?? throw new IOException("Updatehelfer konnte nicht gestartet werden.");
        // Polls every 100 ms for at most 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The error file is checked before the exit code and the ready marker, so the
                // helper's own message is reported when both apply.
                if (File.Exists(error)) throw new IOException("Updatehelfer: " + await File.ReadAllTextAsync(error, cancellationToken));
                if (process.HasExited) throw new IOException($"Updatehelfer wurde vor der Übernahme beendet (Code {process.ExitCode}).");
                if (File.Exists(ready)) return;
                await Task.Delay(100, cancellationToken);
            }
            throw new TimeoutException("Der Updatehelfer hat den Auftrag nicht bestätigt. Der Launcher bleibt geöffnet.");
        }
        catch
        {
            // On timeout, cancellation or failure a ".cancel" marker is created; if it cannot be
            // created (for example because it already exists), the original exception still
            // propagates.
            try { using var c = new FileStream(prefix + ".cancel", FileMode.CreateNew, FileAccess.Write, FileShare.Read); c.Flush(true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Returns silently unless every check passes: an argument value after the switch, a file in
    /// the running executable's directory, the expected prefix and suffix, an N-format GUID, and a
    /// request naming this operation and executable.
    /// </summary>
    public static void ConfirmHealthy(string[] args)
    {
        var healthArgument = Array.IndexOf(args, "--update-health");
        if (healthArgument < 0 || healthArgument + 1 >= args.Length || Environment.ProcessPath is not { } running) return;
        running = WindowsExecutableIdentity.Read(running).Path;
        var dir = Path.GetDirectoryName(running)!;
        var healthFile = Path.GetFullPath(args[healthArgument + 1]);
        if (!string.Equals(Path.GetDirectoryName(healthFile), dir, SafeFiles.PathComparison)) return;
        var file = Path.GetFileName(healthFile);
        if (!file.StartsWith(".telsatec-update-", StringComparison.Ordinal) || !file.EndsWith(".healthy", StringComparison.Ordinal)) return;
        // Strips the 17-character ".telsatec-update-" prefix and the 8-character ".healthy"
        // suffix, leaving the 32-character operation id.
        var operation = file[17..^8];
        // The "N" format accepts only 32 hex digits without hyphens.
        if (!Guid.TryParseExact(operation, "N", out _)) return;

        var requestFile = Path.Combine(dir, ".telsatec-update-" + operation + ".json");
        SafeFiles.RejectLinks(requestFile);
        SafeFiles.RejectLinks(healthFile);
        var updateRequest = AtomicJson.Read<LauncherUpdateRequest>(requestFile, 8 * 1024 * 1024);
        if (updateRequest.OperationId != operation || !string.Equals(updateRequest.TargetPath, running, SafeFiles.PathComparison)) return;
        // CreateNew is the handoff lock.
        SafeFiles.Verify(running, updateRequest.Sha256, updateRequest.SizeBytes);
        // CreateNew fails if the health file already exists, so each operation can be confirmed
        // only once.
        using var health = new FileStream(healthFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        health.Flush(true);
    }
}
