using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Copies the game base into a staging folder when the mods come from elsewhere, so the source's
/// Mods folder is left out and the staged Mods folder does not exist afterwards.
/// </summary>
public static class GameBasePreparation
{
    public static async Task PrepareAsync(string source, string destination, CancellationToken cancellationToken, IProgress<OperationProgress>? progress, long additionalReserveBytes)
    {
        // Saves, agent files and the top-level Mods folder are skipped, as in the plain copy of
        // ReplaceAsync when mods are supplied separately.
        static bool Include(string relative) => !RuntimeService.IsProtectedImport(relative) && !RuntimeService.IsModPath(relative);
        progress?.Report(new("Speicherbedarf prüfen", source));
        // Space for the copied base plus the caller's reserve (backup, local mods) plus one MiB
        // headroom is checked before anything is written; skipped top-level folders such as Mods
        // are not walked at all, as in the copy itself.
        var bytes = Directory.EnumerateFileSystemEntries(source).Where(entry => Include(Path.GetFileName(entry)))
            .Sum(entry => Directory.Exists(entry) ? SafeFiles.EnumerateFiles(entry).Where(path => Include(Path.GetRelativePath(source, path))).Sum(path => new FileInfo(path).Length) : new FileInfo(entry).Length);
        SafeFiles.RequireSpace(destination, checked(bytes + additionalReserveBytes + 1024L * 1024L));
        // The copy verifies every file against a fresh hash of its source and fails when the source
        // changed meanwhile.
        await SafeFiles.CopyTreeWithConcurrencyAsync(source, destination, 4, Include, cancellationToken, progress);
    }
}
