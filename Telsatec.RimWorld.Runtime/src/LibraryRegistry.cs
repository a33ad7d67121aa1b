/*
 * Keeps the list of library folders in libraries.json under the state root. Each library root
 * holds a .telsatec-library.json marker whose Id must match the registry entry for the library to
 * count as available. Register and Unregister hold an exclusive libraries.lock while they read and
 * rewrite the list. AcquireUse returns an open lock-file stream in the library root that the
 * caller disposes to end the use, and a removal marker in the state root blocks non-exclusive use.
 */
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed class LibraryRegistry
{
    private readonly string stateRoot, registryPath;
    public LibraryRegistry(string stateRoot)
    {
        this.stateRoot = SafeFiles.Canonical(stateRoot); Directory.CreateDirectory(this.stateRoot);
        registryPath = Path.Combine(this.stateRoot, "libraries.json");
    }

    public IReadOnlyList<Library> List()
        => File.Exists(registryPath) ? AtomicJson.Read<List<Library>>(registryPath, 8 * 1024 * 1024) : [];

    public bool IsAvailable(Library library)
    {
        var marker = Path.Combine(library.RootPath, ".telsatec-library.json");
        // A folder whose marker carries a different Id, such as another drive mounted at the same
        // path, counts as unavailable.
        return File.Exists(marker) && AtomicJson.Read<Library>(marker, 8 * 1024 * 1024).Id == library.Id;
    }

    public Library Register(string root, string name)
    {
        root = SafeFiles.Canonical(root); SafeFiles.RejectLinks(root);
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Bibliotheksname fehlt.", nameof(name));
        // Folder paths that are unavailable on this system come back empty and are dropped instead
        // of matching everything.
        var denied = new[] { Path.GetPathRoot(root), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
            .Where(p => !string.IsNullOrEmpty(p));
        // Any path segment named "steamapps" or "Steam", in any case, rejects the root; for
        // example "D:\Games\Steam\lib" is refused.
        if (denied.Any(p => string.Equals(SafeFiles.Canonical(p!), root, SafeFiles.PathComparison)) || root.Split(Path.DirectorySeparatorChar).Any(p => p.Equals("steamapps", StringComparison.OrdinalIgnoreCase) || p.Equals("Steam", StringComparison.OrdinalIgnoreCase)))
            throw new RuntimeException("LibraryRootRejected", "System-, Benutzer- und Steamwurzeln sind keine Bibliotheken.");
        // The exclusive lock is held until the method returns, so the read, the checks and the
        // write are not interleaved with another Register or Unregister.
        using var mutation = new FileStream(Path.Combine(stateRoot, "libraries.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var items = List().ToList();
        // Registering the same root again returns the existing entry and ignores the new name, but
        // only while its marker still matches.
        if (items.FirstOrDefault(l => string.Equals(SafeFiles.Canonical(l.RootPath), root, SafeFiles.PathComparison)) is { } existing)
            return IsAvailable(existing) ? existing : throw new RuntimeException("LibraryNotAvailable", "Die Bibliotheksidentität stimmt nicht überein.");
        if (items.Any(l => SafeFiles.Overlaps(l.RootPath, root))) throw new RuntimeException("LibraryOverlap", "Bibliotheken dürfen sich nicht überlappen.");
        Directory.CreateDirectory(root);
        var metadata = Path.Combine(root, ".telsatec-library.json");
        Library library;
        // An existing marker is adopted only if its recorded root equals this root; a moved
        // library is refused.
        if (File.Exists(metadata))
        {
            library = AtomicJson.Read<Library>(metadata, 8 * 1024 * 1024);
            if (!string.Equals(library.RootPath, root, SafeFiles.PathComparison)) throw new RuntimeException("LibraryRootRejected", "Bibliothek wurde verschoben; explizite Migration erforderlich.");
        }
        else
        {
            // A new library needs an empty folder, so unrelated files are never claimed.
            if (Directory.EnumerateFileSystemEntries(root).Any()) throw new RuntimeException("LibraryRootRejected", "Eine neue Bibliothek benötigt einen leeren, eigenen Ordner.");
            library = new Library { Id = Guid.NewGuid().ToString("N"), Name = name, RootPath = root, LastSeenUtc = DateTimeOffset.UtcNow };
            AtomicJson.Write(metadata, library);
        }
        items.Add(library);
        AtomicJson.Write(registryPath, items);
        return library;
    }

    public Library Require(string id)
    {
        // SingleOrDefault throws if the id appears more than once in the list.
        var library = List().SingleOrDefault(l => l.Id == id) ?? throw new RuntimeException("LibraryNotRegistered", "Bibliothek ist nicht registriert.");
        if (!IsAvailable(library)) throw new RuntimeException("LibraryNotAvailable", "Bibliothek ist nicht verbunden oder hat eine andere Identität.");
        SafeFiles.RejectLinks(library.RootPath);
        return library;
    }

    /// <summary>Normal use takes a shared OS file lock; exclusive use takes a lock that no other use can share.
    /// The shared lock closes the time-of-check/time-of-use race between validation and file selection.</summary>
    public IDisposable AcquireUse(string id, bool exclusive = false)
    {
        var library = Require(id);
        if (!exclusive && File.Exists(Path.Combine(stateRoot, "library-removal-" + id + ".json")))
            throw new RuntimeException("LibraryRemovalPending", "Die Bibliothekslöschung muss ausdrücklich fortgesetzt werden.");
        try
        {
            // Normal use opens read-only and shares Read and Delete, so many normal uses coexist.
            // Exclusive use shares only Delete, so it fails while any use is open and blocks later
            // ones.
            var stream = new FileStream(Path.Combine(library.RootPath, ".telsatec-library-use.lock"), FileMode.OpenOrCreate,
                exclusive ? FileAccess.ReadWrite : FileAccess.Read, exclusive ? FileShare.Delete : FileShare.Read | FileShare.Delete);
            // A removal may have committed its marker after the check above; revalidate after the lock.
            if (!exclusive && File.Exists(Path.Combine(stateRoot, "library-removal-" + id + ".json"))) { stream.Dispose(); throw new RuntimeException("LibraryRemovalPending", "Die Bibliothekslöschung muss ausdrücklich fortgesetzt werden."); }
            return stream;
        }
        catch (IOException exception) { throw new RuntimeException("LibraryBusy", "Die Bibliothek wird verwendet oder entfernt.", exception); }
    }

    internal void Unregister(string id)
    {
        using var mutation = new FileStream(Path.Combine(stateRoot, "libraries.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Only the registry entry is removed; the library folder and its marker are left
        // untouched.
        AtomicJson.Write(registryPath, List().Where(l => l.Id != id).ToList());
    }
}
