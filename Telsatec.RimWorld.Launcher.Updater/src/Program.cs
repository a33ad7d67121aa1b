/*
 * Applies a staged launcher executable update that is described by a JSON request file named on
 * the command line. It first validates the request and derives every working path from the
 * operation id. It then checks that the current target and the staged file are the expected ones
 * and waits for the running launcher process to exit. After that it swaps the files with
 * File.Replace, keeping a backup, and starts the new version, which must create a health file. If
 * that confirmation fails it tries to restore the backup and start the previous version. Failures
 * after path validation are written to the operation's .error.txt file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Telsatec.RimWorld.Shared;

// The exit code is 2 for a wrong argument count, 1 for any failure and 0 only after the new
// version has confirmed its start.
return await RunAsync(args);

internal partial class Program
{
    internal static async Task<int> RunAsync(string[] args)
    {
        if (args.Length != 1)
        {
            return 2;
        }

        // This stays null until the paths are validated, so earlier failures return 1 without
        // writing any error file.
        string? errorPath = null;
        try
        {
            var requestPath = Path.GetFullPath(args[0]);
            RejectPathLink(requestPath);
            // The size is capped at 16 KiB before the text is read.
            if (new FileInfo(requestPath).Length > 16 * 1024)
            {
                throw new InvalidDataException("Updateauftrag ist zu groß.");
            }

            var requestText = await File.ReadAllTextAsync(requestPath);
            var request = JsonSerializer.Deserialize<LauncherUpdateRequest>(
                requestText, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidDataException("Updateauftrag fehlt.");
            // The "N" format requires 32 hex digits without hyphens, and this id becomes part of
            // every working file name below.
            if (!Guid.TryParseExact(request.OperationId, "N", out _))
            {
                throw new InvalidDataException("Updateidentität fehlt.");
            }
            var target = Path.GetFullPath(request.TargetPath);
            var root = Path.GetDirectoryName(target)!;
            var operationPrefix = Path.Combine(root, ".telsatec-update-" + request.OperationId);
            var staged = operationPrefix + ".exe";
            var backup = operationPrefix + ".previous.exe";
            var health = operationPrefix + ".healthy";
            var ready = operationPrefix + ".ready";
            if (!string.Equals(requestPath, operationPrefix + ".json", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFullPath(request.StagedPath), staged, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Ungültige Updatepfade.");
            }
            RejectPathLink(target);
            RejectPathLink(staged);
            RejectPathLink(operationPrefix + ".error.txt");
            errorPath = operationPrefix + ".error.txt";
            // The restart arguments must be either empty or exactly "--state-root" followed by a
            // fully qualified path; null is rejected.
            if (request.RestartArguments is null ||
                (request.RestartArguments.Length != 0 &&
                 (request.RestartArguments.Length != 2 ||
                  request.RestartArguments[0] != "--state-root" ||
                  !Path.IsPathFullyQualified(request.RestartArguments[1]))))
            {
                throw new InvalidDataException("Ungültige Neustartargumente.");
            }
            if (string.IsNullOrEmpty(request.TargetFileId))
            {
                throw new InvalidDataException("Dateiidentität des Launchers fehlt.");
            }
            // The target path is bound to its recorded file id, and VerifyUnchanged is checked
            // here and again after the wait.
            var expectedTarget = new WindowsExecutableIdentity(target, request.TargetFileId);
            expectedTarget.VerifyUnchanged();
            await VerifyStagedFileAsync(staged, request);
            using (var process = Process.GetProcessById(request.ProcessId))
            {
                // A process id alone can be reused, so the start time must match within one second
                // and the main module must resolve to the same file identity.
                if (Math.Abs((process.StartTime.ToUniversalTime() - request.ProcessStartedUtc.UtcDateTime).TotalSeconds) > 1 ||
                    process.MainModule?.FileName is not { } processFileName ||
                    !TargetMatches(processFileName, expectedTarget))
                {
                    throw new IOException("Der wartende Launcher stimmt nicht mit dem Updateziel überein.");
                }
                // Leftover markers or a backup for this operation abort the run, so a retry never
                // overwrites an earlier backup.
                if (File.Exists(backup) || File.Exists(health) || File.Exists(ready))
                {
                    throw new IOException("Updatezustand bereits vorhanden.");
                }
                RejectPathLink(ready);
                // CreateNew fails if the ready marker already exists, and the marker is flushed to
                // disk before the wait begins.
                using (var readyStream = new FileStream(ready, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    readyStream.Flush(flushToDisk: true);
                }

                // The process is polled every 100 ms for up to two minutes, and a .cancel file
                // next to the request aborts the wait.
                var deadline = DateTime.UtcNow.AddMinutes(2);
                while (!process.HasExited)
                {
                    if (File.Exists(operationPrefix + ".cancel"))
                    {
                        throw new OperationCanceledException("Updateübergabe abgebrochen.");
                    }
                    if (DateTime.UtcNow >= deadline)
                    {
                        throw new TimeoutException("Der alte Launcher wurde nicht beendet.");
                    }
                    await Task.Delay(100);
                }
            }

            // Cancel is checked again because it may have appeared during the last poll interval.
            if (File.Exists(operationPrefix + ".cancel"))
            {
                throw new OperationCanceledException("Updateübergabe abgebrochen.");
            }
            // The links, the target identity and the staged hash are checked again because the
            // files could have changed while waiting.
            RejectPathLink(target);
            RejectPathLink(staged);
            expectedTarget.VerifyUnchanged();
            await VerifyStagedFileAsync(staged, request);
            // The staged file replaces the target, and the previous executable is kept as the
            // .previous.exe backup.
            File.Replace(staged, target, backup);

            Process? launched = null;
            try
            {
                // The new version receives "--update-health <path>" after the restart arguments
                // and is expected to create that file.
                launched = Process.Start(CreateStartInfo(target, root, request.RestartArguments, health))
                    ?? throw new IOException("Launcherstart fehlgeschlagen.");
                var deadline = DateTime.UtcNow.AddSeconds(45);
                // Polling runs every 250 ms for up to 45 seconds and stops early once the health
                // file exists or the process exits.
                while (DateTime.UtcNow < deadline && !File.Exists(health) && !launched.HasExited)
                {
                    await Task.Delay(250);
                }
                if (!File.Exists(health))
                {
                    throw new IOException("Startbestätigung der neuen Version fehlt.");
                }
                RejectPathLink(health);
                // On success the backup, the markers and the request file are deleted, while any
                // error file is left in place.
                File.Delete(backup);
                File.Delete(health);
                File.Delete(ready);
                File.Delete(requestPath);
                return 0;
            }
            catch (Exception firstLaunchError)
            {
                // While the new process is still running, the target is not rolled back and the
                // backup is kept.
                if (launched is not null && !launched.HasExited)
                {
                    throw new IOException("Startbestätigung fehlt; die neue Version läuft noch. Rückfallkopie bleibt erhalten.", firstLaunchError);
                }
                try
                {
                    RejectPathLink(target);
                    RejectPathLink(backup);
                    // The rollback moves the backup over the target without a further backup, then
                    // starts the old version without a health argument and does not wait for it.
                    File.Replace(backup, target, null);
                    using var fallback = Process.Start(CreateStartInfo(target, root, request.RestartArguments));
                }
                catch (Exception rollbackError)
                {
                    throw new AggregateException("Launcherstart und Wiederherstellung fehlgeschlagen.",
                        firstLaunchError, rollbackError);
                }
                // A successful rollback still ends as a failure, so the outer handler records it
                // and returns 1.
                throw new IOException("Neue Version konnte nicht starten; vorherige Version wiederhergestellt. Ursache: " + firstLaunchError.Message, firstLaunchError);
            }
            finally
            {
                launched?.Dispose();
            }
        }
        catch (Exception error)
        {
            // The type, the message and the HResult as eight hex digits are written, and IO or
            // access errors while writing are ignored so that 1 is still returned.
            if (errorPath is not null)
            {
                try
                {
                    RejectPathLink(errorPath);
                    await File.WriteAllTextAsync(errorPath,
                        error.GetType().Name + ": " + error.Message + $" (0x{error.HResult:X8})");
                }
                catch (Exception logError) when (logError is IOException or UnauthorizedAccessException)
                {
                }
            }
            return 1;
        }
    }

    /// <summary>
    /// The executable counts as matching only if both the file id and the path, compared
    /// case-insensitively, agree with the expected identity.
    /// </summary>
    internal static bool TargetMatches(string path, WindowsExecutableIdentity expected)
    {
        var inspected = WindowsExecutableIdentity.Read(path);
        return inspected.FileId == expected.FileId &&
               string.Equals(inspected.Path, expected.Path, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task VerifyStagedFileAsync(string path,
        LauncherUpdateRequest request)
    {
        using var file = File.OpenRead(path);
        // The size is checked first, so the SHA-256 hash is computed only when it matches, and the
        // hash is compared as lowercase hex.
        if (file.Length != request.SizeBytes ||
            Convert.ToHexStringLower(await SHA256.HashDataAsync(file)) != request.Sha256)
        {
            throw new InvalidDataException("Prüfsumme oder Größe des Launcherupdates stimmt nicht.");
        }
    }

    internal static ProcessStartInfo CreateStartInfo(string target, string root, string[] arguments,
        string? health = null)
    {
        var info = new ProcessStartInfo(target)
        {
            UseShellExecute = false,
            WorkingDirectory = root
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        if (health is not null)
        {
            info.ArgumentList.Add("--update-health");
            info.ArgumentList.Add(health);
        }
        return info;
    }

    internal static void RejectPathLink(string path)
    {
        // This walks from the path up through each parent until GetDirectoryName returns null, and
        // it skips components that do not exist, so paths not yet created can be checked too.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
            {
                throw new InvalidDataException("Physische Updatepfade dürfen keine Verknüpfungen enthalten.");
            }
        }
    }
}
