/*
 * Checks which folders the library registry accepts as a library root, and how it recognises a
 * root it has registered before. Each test uses a fresh temporary folder that Dispose removes. The
 * registry's own state lives under state, and the candidate libraries sit beside it. Registering a
 * root leaves a .telsatec-library.json marker in it. The second test copies and rewrites that
 * marker to make the registry refuse roots whose marker no longer fits.
 */
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

public sealed class LibraryRegistryTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);

    [Theory]
    [InlineData("~", "LibraryRootRejected")]
    [InlineData("games/steamapps/lib", "LibraryRootRejected")]
    [InlineData("used", "LibraryRootRejected")]          // not empty
    [InlineData("first/inner", "LibraryOverlap")]
    public void Register_RejectsForeignOrOverlappingRoots(string path, string code)
    {
        // Every case starts with one library registered at first. Later cases overlap it, and the
        // final List check counts it.
        var registry = new LibraryRegistry(Path.Combine(root, "state")); registry.Register(Path.Combine(root, "first"), "Erste");
        // The used folder is given a file so that it is not empty, which is the case its
        // InlineData marks.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "used")).FullName, "x.txt"), "");
        // "~" stands for the user's profile folder; any other value is taken relative to the test
        // folder.
        var target = path == "~" ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Path.Combine(root, path);
        Assert.Equal(code, Assert.Throws<RuntimeException>(() => registry.Register(target, "Neu")).Code);
        // A refused registration adds nothing, so the registry still lists only the first library.
        Assert.Single(registry.List());
    }

    [Fact]
    public void Register_ReusesSameRootAndRefusesChangedOrMovedMarker()
    {
        var registry = new LibraryRegistry(Path.Combine(root, "state")); var first = registry.Register(Path.Combine(root, "first"), "Erste");
        // With a trailing slash the path still names the same root, so the existing id comes back
        // instead of a second library being created.
        Assert.Equal(first.Id, registry.Register(Path.Combine(root, "first") + "/", "Anders").Id);
        // A copied library keeps a marker naming its old root and is not adopted.
        Directory.CreateDirectory(Path.Combine(root, "copy")); File.Copy(Path.Combine(root, "first", ".telsatec-library.json"), Path.Combine(root, "copy", ".telsatec-library.json"));
        // The copied marker still names the first root, so the copy folder is refused as a root.
        Assert.Equal("LibraryRootRejected", Assert.Throws<RuntimeException>(() => registry.Register(Path.Combine(root, "copy"), "Kopie")).Code);
        // Rewriting the marker with another id for the same root makes the registered library
        // unavailable, both to a new Register and to Require by its id.
        AtomicJson.Write(Path.Combine(root, "first", ".telsatec-library.json"), new Library { Id = "other", RootPath = first.RootPath });
        Assert.Equal("LibraryNotAvailable", Assert.Throws<RuntimeException>(() => registry.Register(Path.Combine(root, "first"), "Erste")).Code);
        Assert.Equal("LibraryNotAvailable", Assert.Throws<RuntimeException>(() => registry.Require(first.Id)).Code);
    }
}
