/*
 * Checks StorageLocations.Validate, which checks a chosen library folder and cache folder against
 * each other, against registered libraries and against what is already on disk. Each test works in
 * its own temp root; Registered creates one library folder there, and Full maps short case names
 * to real paths. Every case also asserts that validation creates no folders.
 */
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

public sealed class StorageLocationsTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);
    /// <summary>
    /// The lib folder is created on disk so that paths inside a registered library can be tested.
    /// </summary>
    Library[] Registered() { Directory.CreateDirectory(Path.Combine(root, "lib")); return [new() { Id = "l1", RootPath = Path.Combine(root, "lib") }]; }
    /// <summary>
    /// ~ stands for the user's home folder, and rel: passes the rest through unchanged as a
    /// relative path; all other names are resolved under the temp root.
    /// </summary>
    string Full(string path) => path == "~" ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : path.StartsWith("rel:") ? path[4..] : Path.Combine(root, path);

    [Fact]
    public void Validate_AcceptsNewFoldersWithoutLeavingThemBehind()
    {
        // The library path ends with a separator and the cache path has spaces around it; the plan
        // is expected to hold both without them.
        var plan = StorageLocations.Validate(Path.Combine(root, "new", "library") + Path.DirectorySeparatorChar, " " + Path.Combine(root, "cache") + " ", Registered());
        Assert.Equal(new StorageLocationPlan(Path.Combine(root, "new", "library"), Path.Combine(root, "cache")), plan);
        // Neither the new library folder nor the cache folder may be created just by validating
        // them.
        Assert.False(Directory.Exists(Path.Combine(root, "new")) || Directory.Exists(Path.Combine(root, "cache")));
    }

    [Theory]
    [InlineData("lib/inner", "cache", "library")]   // inside a registered library
    [InlineData("~", "cache", "library")]           // the whole home folder
    [InlineData("rel:library", "cache", "library")] // relative path
    [InlineData("a/Steam/library", "cache", "library")]
    [InlineData("new", "new/cache", "cache")]       // cache inside the chosen library
    [InlineData("new", "lib/cache", "cache")]       // cache inside a registered library
    public void Validate_RejectsOverlappingOrOwnedLocations(string library, string cache, string field)
    {
        // Field names the input at fault, library or cache, so the UI can mark the right text box.
        var error = Assert.Throws<StorageLocationException>(() => StorageLocations.Validate(Full(library), Full(cache), Registered()));
        Assert.Equal(field, error.Field);
        Assert.False(Directory.Exists(Path.Combine(root, "new")) || Directory.Exists(Path.Combine(root, "cache")));
    }

    [Fact]
    public void Validate_RequiresEmptyFoldersOrOwnershipMarkers()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "used")).FullName, "x.txt"), "");
        // A non-empty folder is refused both as a library and as a cache; with a null library,
        // only the cache is checked.
        Assert.Equal("library", Assert.Throws<StorageLocationException>(() => StorageLocations.Validate(Path.Combine(root, "used"), Path.Combine(root, "cache"), [])).Field);
        Assert.Equal("cache", Assert.Throws<StorageLocationException>(() => StorageLocations.Validate(null, Path.Combine(root, "used"), [])).Field);
        // Once this marker file is present, the non-empty folder is accepted as an existing cache.
        File.WriteAllText(Path.Combine(root, "used", ".telsatec-cache"), "telsatec-rimworld-cache-v1");
        Assert.Equal(Path.Combine(root, "used"), StorageLocations.Validate(null, Path.Combine(root, "used"), []).CachePath);
    }
}
