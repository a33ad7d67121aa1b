/*
 * Checks the archive extractor and the relative-path validator through small ZIP files built on
 * the fly. Each test gets its own temporary folder, and the Zip helper writes archives into it.
 * The tests then assert three things: which entries land in the target folder, which error code
 * ends an extraction, and that a rejected archive leaves the target empty.
 */
using System.IO.Compression;
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Tests;

public sealed class SafeFilesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh, uniquely named temp
    /// folder, and Dispose removes it recursively.
    /// </summary>
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);
    string Target => Path.Combine(root, "out");

    /// <summary>
    /// Each tuple becomes one entry filled with Bytes zero bytes; a name ending in a slash produces
    /// a folder entry.
    /// </summary>
    string Zip(params (string Name, int Bytes, int UnixMode)[] entries)
    {
        var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes, mode) in entries)
        {
            // NoCompression keeps stored and declared sizes equal, which the size-patching test
            // relies on; the Unix mode goes into the upper 16 bits of the external attributes,
            // where ZIP tools carry it.
            var entry = zip.CreateEntry(name, CompressionLevel.NoCompression); entry.ExternalAttributes = mode << 16;
            using var stream = entry.Open(); stream.Write(new byte[bytes]);
        }
        return path;
    }

    [Fact]
    public async Task Extract_StripsPrefixKeepsEmptyFoldersAndLimitsExecutableMode()
    {
        // Only entries under the Game prefix are extracted, with the prefix removed, so
        // Other/skip.txt is expected to be skipped; 0b111_101_101 | 0x8000 is a regular file with
        // mode 755, and the 3 bytes stay well under the limit of 100.
        await SafeFiles.ExtractZipAsync(Zip(("Game/Mods/", 0, 0), ("Game/RimWorldWin64.exe", 3, 0b111_101_101 | 0x8000), ("Other/skip.txt", 1, 0)), Target, 100, "Game");
        Assert.Equal(["Mods", "RimWorldWin64.exe"], Directory.EnumerateFileSystemEntries(Target).Select(Path.GetFileName).Order());
        // Unix modes cannot be read on Windows; elsewhere the group and other bits of 755 are
        // expected to be dropped, leaving only user read, write and execute.
        if (!OperatingSystem.IsWindows()) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Path.Combine(Target, "RimWorldWin64.exe")));
    }

    [Theory]
    [InlineData("link", 0xA1FF, "a.txt", "ArchivePathRejected")]          // symlink entry
    [InlineData("a/b.txt", 0, "a\\b.txt", "ArchivePathRejected")]        // same target twice
    [InlineData("a.txt", 0, "Mods/Saves/x.rws", "UserDataProtected")]   // protected segment
    [InlineData("a.txt", 0, "docs/AGENTS.md", "UserDataProtected")]
    [InlineData("a.txt", 0, "../escape.txt", "ArchivePathRejected")]
    [InlineData("a.txt", 0, "b.txt", "ArchiveLimitExceeded")]           // 2 x 60 bytes over the 100 byte limit
    public async Task Extract_RejectsWholeArchiveBeforeWriting(string first, int firstMode, string second, string code)
    {
        // Both entries hold 60 bytes, so only the second entry decides each case: a bad path, a
        // protected name or the second 60 bytes that push the total past 100.
        var error = await Assert.ThrowsAsync<RuntimeException>(() => SafeFiles.ExtractZipAsync(Zip((first, 60, firstMode), (second, 60, 0)), Target, 100));
        Assert.Equal(code, error.Code);
        // The listing would throw if the folder were missing, so the destination is expected to
        // exist but hold nothing.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Target));
    }

    [Fact]
    public async Task Extract_StopsEntryLongerThanDeclared()
    {
        // The two signatures are the ZIP local-header and central-directory markers; offsets 22
        // and 24 are their uncompressed-size fields, and the stored size stays 100.
        var path = Zip(("a.txt", 100, 0)); var bytes = File.ReadAllBytes(path);
        // Declares 50 bytes in both headers while 100 stored bytes follow.
        foreach (var signature in new[] { (Sig: 0x04034b50, Offset: 22), (Sig: 0x02014b50, Offset: 24) })
            for (var i = 0; i + 4 <= bytes.Length; i++) if (BitConverter.ToInt32(bytes, i) == signature.Sig) BitConverter.GetBytes(50).CopyTo(bytes, i + signature.Offset);
        File.WriteAllBytes(path, bytes);
        // No limit is passed, so the default applies; the entry must still be stopped once it
        // yields more than the 50 bytes it declares.
        Assert.Equal("ArchiveLimitExceeded", (await Assert.ThrowsAsync<RuntimeException>(() => SafeFiles.ExtractZipAsync(path, Target))).Code);
    }

    [Fact]
    public async Task Extract_RequiresEmptyDestination()
    {
        // One existing file is enough to make the destination count as not empty.
        Directory.CreateDirectory(Target); File.WriteAllText(Path.Combine(Target, "keep.txt"), "x");
        Assert.Equal("StagingNotEmpty", (await Assert.ThrowsAsync<RuntimeException>(() => SafeFiles.ExtractZipAsync(Zip(("a.txt", 1, 0)), Target))).Code);
    }

    /// <summary>
    /// The cases cover empty, rooted and drive-relative paths, a NUL character, an empty or parent
    /// segment, trailing dot or space, a pipe, and reserved device names, both with and without an
    /// extension.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("C:x")]
    [InlineData("a\0b")]
    [InlineData("Mods//x")]
    [InlineData("Mods/../x")]
    [InlineData("name.")]
    [InlineData("name ")]
    [InlineData("a|b")]
    [InlineData("Mods/NUL.txt")]
    [InlineData("com1.log")]
    public void ValidateRelative_RejectsUnsafePaths(string relative)
        => Assert.Equal("ArchivePathRejected", Assert.Throws<RuntimeException>(() => SafeFiles.ValidateRelative(relative)).Code);

    /// <summary>
    /// A name that only starts with a device name, com10, a leading dot and a backslash separator
    /// all pass.
    /// </summary>
    [Theory]
    [InlineData("console.txt")]
    [InlineData("com10")]
    [InlineData(".hidden\\file")]
    public void ValidateRelative_AcceptsOrdinaryNames(string relative) => SafeFiles.ValidateRelative(relative);
}
