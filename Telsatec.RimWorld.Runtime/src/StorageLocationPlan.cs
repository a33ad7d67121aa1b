/*
 * Checks a library folder and a download cache folder before use, turning each failure into a
 * StorageLocationException tagged with the field it concerns. Validate runs the steps in a fixed
 * order: normalization, library identity, overlap checks and cache ownership, and only then the
 * write probes. Because of this order, nothing is created on disk for a path that is already
 * rejected. The library path may be null and is then skipped; the cache path is always checked.
 */
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;
/// <summary>
/// Derives from IOException, which is why each catch block below rethrows it first. Without that,
/// the broader IOException filters would wrap it again under a generic message.
/// </summary>
public sealed class StorageLocationException(string field, string message, Exception? inner = null) : IOException(message, inner) { public string Field { get; } = field; }
public sealed record StorageLocationPlan(string? LibraryPath, string CachePath);

public static class StorageLocations
{
    public const string LibraryField = "library", CacheField = "cache";
    public static StorageLocationPlan Validate(string? libraryInput, string cacheInput, IReadOnlyList<Library> registeredLibraries)
    {
        string? library = libraryInput is null ? null : Normalize(libraryInput, LibraryField);
        string cache = Normalize(cacheInput, CacheField);
        if (library is not null) try { ValidateLibrary(library, registeredLibraries); } catch (StorageLocationException) { throw; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { throw Error(LibraryField, "Der Bibliotheksordner ist nicht zugänglich.", ex); }
        // The cache is checked against every registered library, not only the one chosen here.
        foreach (var item in registeredLibraries) if (SafeFiles.Overlaps(cache, item.RootPath)) throw Error(CacheField, "Downloadordner und Bibliotheken müssen getrennte, nicht überlappende Ordner sein.");
        if (library is not null && SafeFiles.Overlaps(cache, library)) throw Error(CacheField, "Downloadordner und Installationsbibliothek dürfen sich nicht überlappen.");
        ValidateCacheOwnership(cache);
        if (library is not null) Probe(library, LibraryField);
        Probe(cache, CacheField);
        return new(library, cache);
    }

    /// <summary>
    /// Returns the trimmed canonical path. It throws for input that is empty, relative or a drive
    /// root, or equal to the user profile. It also throws for a path equal to or within the Windows
    /// or Program Files folders, one containing a Steam or steamapps segment, one naming an
    /// existing file, or one whose root does not exist.
    /// </summary>
    private static string Normalize(string input, string field)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(input)) throw Error(field, "Bitte einen vollständigen Ordnerpfad eingeben.");
            if (!Path.IsPathFullyQualified(input.Trim())) throw Error(field, "Bitte einen absoluten Ordnerpfad verwenden.");
            string path = SafeFiles.Canonical(input.Trim());
            string? root = Path.GetPathRoot(path);
            if (string.Equals(path, SafeFiles.Canonical(root), SafeFiles.PathComparison)) throw Error(field, "Bitte einen eigenen Unterordner statt einer Laufwerkswurzel wählen.");
            string relativeFromRoot = Path.GetRelativePath(root!, path).Replace('\\', '/');
            SafeFiles.ValidateRelative(relativeFromRoot);
            SafeFiles.RejectLinks(path);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home) && string.Equals(path, SafeFiles.Canonical(home), SafeFiles.PathComparison)) throw Error(field, "Der gesamte Benutzerordner ist kein eigener Speicherort.");
            // The Steam check compares whole path segments case-insensitively, so D:\Games\Steam
            // is rejected but D:\SteamGames is not.
            if (new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Where(value => !string.IsNullOrWhiteSpace(value)).Any(system => string.Equals(path, SafeFiles.Canonical(system), SafeFiles.PathComparison) || SafeFiles.IsWithin(system, path)) || path.Split(Path.DirectorySeparatorChar).Any(part => part.Equals("Steam", StringComparison.OrdinalIgnoreCase) || part.Equals("steamapps", StringComparison.OrdinalIgnoreCase))) throw Error(field, "System- und Steamordner sind keine eigenen Launcher-Speicherorte.");
            if (File.Exists(path)) throw Error(field, "An dieser Stelle liegt eine Datei. Bitte einen Ordner wählen.");
            // A missing target folder is allowed here; only its root must exist, because Probe
            // creates the rest later.
            if (!Directory.Exists(root)) throw Error(field, "Das Laufwerk oder die Netzwerkfreigabe ist nicht verfügbar.");
            return path;
        }
        catch (StorageLocationException) { throw; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) { throw Error(field, "Dieser Speicherpfad ist ungültig oder nicht erreichbar.", ex); }
    }

    /// <summary>
    /// A library may equal a registered root but may not otherwise overlap one. A missing folder
    /// passes as a new library. An existing folder needs either a marker that names this exact
    /// root, and the Id of any library registered there, or it must be empty and unregistered.
    /// </summary>
    private static void ValidateLibrary(string path, IReadOnlyList<Library> registered)
    {
        foreach (var library in registered) if (SafeFiles.Overlaps(path, library.RootPath) && !string.Equals(path, SafeFiles.Canonical(library.RootPath), SafeFiles.PathComparison)) throw Error(LibraryField, "Bibliotheken dürfen sich nicht ineinander befinden.");
        if (!Directory.Exists(path)) return;
        string marker = Path.Combine(path, ".telsatec-library.json");
        if (File.Exists(marker))
        {
            try
            {
                // The read is capped at 8 MiB. The recorded root is compared in canonical form, so
                // differently written paths to the same folder still match.
                var existing = AtomicJson.Read<Library>(marker, 8 * 1024 * 1024);
                if (string.IsNullOrWhiteSpace(existing.Id) || string.IsNullOrWhiteSpace(existing.RootPath) || !string.Equals(SafeFiles.Canonical(existing.RootPath), path, SafeFiles.PathComparison)) throw Error(LibraryField, "Die Bibliotheksidentität passt nicht zu diesem Ordner.");
                var registeredRoot = registered.FirstOrDefault(item => string.Equals(SafeFiles.Canonical(item.RootPath), path, SafeFiles.PathComparison));
                if (registeredRoot is not null && registeredRoot.Id != existing.Id) throw Error(LibraryField, "Dieser Ordner gehört zu einer anderen Bibliothek.");
            }
            catch (StorageLocationException) { throw; }
            catch (Exception ex) when (ex is IOException or JsonException or ArgumentException) { throw Error(LibraryField, "Die vorhandene Bibliothekskennung ist nicht lesbar.", ex); }
        }
        else if (registered.Any(item => string.Equals(SafeFiles.Canonical(item.RootPath), path, SafeFiles.PathComparison))) throw Error(LibraryField, "Die registrierte Bibliothekskennung fehlt; bitte die ursprüngliche Bibliothek verbinden.");
        else if (Directory.EnumerateFileSystemEntries(path).Any()) throw Error(LibraryField, "Eine neue Bibliothek benötigt einen leeren, eigenen Ordner.");
    }

    private static void ValidateCacheOwnership(string path)
    {
        // A missing cache folder needs no ownership marker because Probe creates it empty.
        if (!Directory.Exists(path)) return;
        try
        {
            string marker = Path.Combine(path, ".telsatec-cache");
            if (File.Exists(marker))
            {
                SafeFiles.RejectLinks(marker);
                var info = new FileInfo(marker);
                // The size check runs before the read, so an oversized marker is rejected without
                // being loaded. The content must match exactly, with no trimming of whitespace or
                // line endings.
                if (info.Length > 128 || File.ReadAllText(marker) != "telsatec-rimworld-cache-v1") throw Error(CacheField, "Die vorhandene Cachekennung ist ungültig. Bitte einen leeren eigenen Cacheordner wählen.");
            }
            else if (Directory.EnumerateFileSystemEntries(path).Any()) throw Error(CacheField, "Ein bestehender Downloadordner benötigt die gültige Launcher-Cachekennung; ein neuer Cacheordner muss leer sein.");
        }
        catch (StorageLocationException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw Error(CacheField, "Der Cacheordner oder seine Besitzkennung ist nicht zugänglich.", ex); }
    }

    private static void Probe(string path, string field)
    {
        var createdDirectories = new List<string>();
        // Records the path and each missing ancestor, deepest first, so cleanup can delete them in
        // that order. Example: with only D:\ existing, D:\a\b yields [D:\a\b, D:\a].
        for (var directory = new DirectoryInfo(path); directory is not null && !directory.Exists; directory = directory.Parent) createdDirectories.Add(directory.FullName);
        // A random name keeps concurrent probes from colliding, and CreateNew fails rather than
        // open an existing file.
        string probe = Path.Combine(path, ".telsatec-write-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(path);
            // DeleteOnClose removes the probe file when the stream is disposed, so a passing check
            // leaves no file behind.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { throw Error(field, "Der Ordner ist nicht beschreibbar. Bitte Zugriff und freien Speicher prüfen.", ex); }
        finally
        {
            // Runs on success and on failure: directories created by this probe are removed again
            // if still empty, and errors during deletion are ignored.
            foreach (var created in createdDirectories)
            {
                try { if (Directory.Exists(created) && !Directory.EnumerateFileSystemEntries(created).Any()) Directory.Delete(created, false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }
    /// <summary>
    /// Any field other than the library field gets the download-folder prefix.
    /// </summary>
    private static StorageLocationException Error(string field, string message, Exception? inner = null) => new(field, (field == LibraryField ? "Installationsbibliothek: " : "Downloadordner: ") + message, inner);
}
