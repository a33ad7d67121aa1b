/*
 * Keeps one launcher update attempt in launcher-update-attempt.json under the state root, so it
 * survives the helper restart. BlocksAutomaticAttempt compares the stored build and hash with an
 * offered update. ConfirmInitialized deletes the record once a build at least that new has
 * started, and AllowExplicitRetry moves it aside. Read throws on a malformed record instead of
 * treating it as absent.
 */
using Telsatec.RimWorld.Shared;
using System.Net.Http;

namespace Telsatec.RimWorld.Runtime;

public sealed record LauncherUpdateAttempt(long TargetBuild, string PackageSha256, string OperationId, string? CacheRoot = null);

/// <summary>Preserves an exact recovery attempt across the external helper handoff.</summary>
public sealed class LauncherUpdateAttemptStore
{
    private readonly string path;

    public LauncherUpdateAttemptStore(string stateRoot)
        => path = Path.Combine(Path.GetFullPath(stateRoot), "launcher-update-attempt.json");

    public bool BlocksAutomaticAttempt(LauncherUpdate update)
    {
        var attempt = Read();
        // Only an exact build-and-hash match blocks, with the hash compared case-insensitively; a
        // different package for the same build is not blocked.
        return attempt is not null && attempt.TargetBuild == update.UpdateBuild &&
               string.Equals(attempt.PackageSha256, update.Package.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public void Record(LauncherUpdate update, string operationId, string? cacheRoot = null)
    {
        ContractValidation.Validate(update);
        // Uses the same 32-hex-digit check as Read, so a recorded attempt can always be read back.
        if (!Guid.TryParseExact(operationId, "N", out _))
            throw new InvalidDataException("Ungültiger Launcherupdate-Versuch.");
        SafeFiles.RejectLinks(path);
        AtomicJson.Write(path, new LauncherUpdateAttempt(
            update.UpdateBuild, update.Package.Sha256, operationId, cacheRoot is null ? null : SafeFiles.Canonical(cacheRoot)));
    }

    /// <summary>Consume the recovery marker only after a later launch has actually initialized.</summary>
    public void ConfirmInitialized(long currentBuild)
    {
        // With current build 41 and target 42 the record stays; from build 42 on it is consumed.
        var attempt = Read(); if (attempt is null || currentBuild < attempt.TargetBuild) return;
        if (attempt.CacheRoot is not null)
        {
            try
            {
                using var client = new HttpClient();
                // The cached package of the attempt is confirmed before the attempt record is cleared.
                new DownloadCache(client, attempt.CacheRoot).ConfirmLauncherUpdate(attempt.TargetBuild, attempt.PackageSha256);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; }
        }
        File.Delete(path);
    }

    public void AllowExplicitRetry()
    {
        SafeFiles.RejectLinks(path);
        if (!File.Exists(path)) return;
        // Renaming with a fresh GUID suffix keeps earlier records without name collisions, and the
        // automatic-attempt block is lifted.
        File.Move(path, path + ".previous-" + Guid.NewGuid().ToString("N"));
    }

    private LauncherUpdateAttempt? Read()
    {
        SafeFiles.RejectLinks(path);
        if (!File.Exists(path)) return null;
        var attempt = AtomicJson.Read<LauncherUpdateAttempt>(path, 8 * 1024 * 1024);
        // The hash must be exactly 64 ASCII hex characters and the operation id an N-format GUID.
        if (attempt.TargetBuild <= 0 || string.IsNullOrEmpty(attempt.PackageSha256) ||
            attempt.PackageSha256.Length != 64 || attempt.PackageSha256.Any(c => !char.IsAsciiHexDigit(c)) ||
            !Guid.TryParseExact(attempt.OperationId, "N", out _))
            throw new InvalidDataException("Der Launcherupdate-Versuchsnachweis ist ungültig. Automatische Updates bleiben pausiert.");
        return attempt;
    }
}
