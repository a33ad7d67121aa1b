/*
 * Covers reading a local game folder into a release description, and installing a copy of it into
 * a profile. Source builds a fake game under source: About.xml files for three Data folders, a
 * version file, a save, and a minimal 64-bit PE executable. The caller can vary the executable's
 * machine field, the version text and Core's package id. NewProfile creates a runtime with its
 * state under state, registers a library and creates a localTest profile for the given game line.
 * The reading tests pin the parsed line, build, platform and components and the layouts that are
 * refused. The provisioning tests check the installed copy, the recorded release, and that a
 * mismatched game line changes nothing.
 */
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

public sealed class LocalProvisioningTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);

    static void Write(string folder, string relative, string text) { var path = Path.Combine(folder, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }

    /// <summary>
    /// The defaults give a valid 1.5 layout: an x64 image, build 4104, and Core carrying the base
    /// game's package id.
    /// </summary>
    string Source(ushort machine = 0x8664, string version = "1.5.4104 rev435", string core = "ludeon.rimworld")
    {
        var game = Path.Combine(root, "source");
        // Royalty's id is given in mixed case. Other carries an id the reader is expected to leave
        // out of the components.
        foreach (var (folder, id) in new[] { ("Core", core), ("Royalty", "Ludeon.RimWorld.Royalty"), ("Other", "someone.else") }) Write(game, $"Data/{folder}/About/About.xml", $"<ModMetaData><packageId>{id}</packageId></ModMetaData>");
        Write(game, "Version.txt", version); Write(game, "Saves/colony.rws", "save");
        // Smallest PE32+ header: MZ stub, PE signature, COFF header with the machine, 240-byte optional header.
        var pe = new byte[0x98 + 240]; pe[0] = (byte)'M'; pe[1] = (byte)'Z'; pe[0x3C] = 0x80; "PE\0\0"u8.CopyTo(pe.AsSpan(0x80));
        // 0x20B at the start of the optional header is the PE32+ magic, and byte 108 of a PE32+
        // optional header is the count of data directories, set to 16.
        BitConverter.GetBytes(machine).CopyTo(pe, 0x84); BitConverter.GetBytes((ushort)240).CopyTo(pe, 0x94); BitConverter.GetBytes((ushort)0x20B).CopyTo(pe, 0x98); pe[0x98 + 108] = 16;
        File.WriteAllBytes(Path.Combine(game, "RimWorldWin64.exe"), pe);
        return game;
    }

    (RuntimeService, Profile) NewProfile(string line)
    {
        var runtime = new RuntimeService(Path.Combine(root, "state"));
        // The profile is of type localTest on win-x64, in a library registered under library;
        // callers change only its game line.
        return (runtime, runtime.CreateProfile(runtime.Libraries.Register(Path.Combine(root, "library"), "Bibliothek"), "Lokal", "localTest", line, "win-x64"));
    }

    [Fact]
    public void ReadLocalGameRelease_ReadsLineBuildAndLudeonComponentsOnly()
    {
        var release = new RuntimeService(Path.Combine(root, "state")).ReadLocalGameRelease(Source());
        Assert.Equal(("1.5", 4104L, "win-x64"), (release.GameLine, release.Build, release.Rid));
        // Package ids come back lowercased, as the Royalty entry shows, and the Other folder is
        // absent. Ordering makes the comparison independent of the order in which folders are
        // read.
        Assert.Equal(["Core:base:ludeon.rimworld", "Royalty:dlc:ludeon.rimworld.royalty"],
            release.Components.Select(c => $"{c.Id}:{c.Kind}:{string.Join(',', c.PackageIds)}").Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Each case breaks one part of an otherwise valid layout, and all of them are refused with the
    /// same code.
    /// </summary>
    [Theory]
    [InlineData(0x014C, "1.5.4104", "ludeon.rimworld")]      // x86 image
    [InlineData(0x8664, "1.5.0", "ludeon.rimworld")]         // build 0
    [InlineData(0x8664, "Version 1.5", "ludeon.rimworld")]   // no major.minor.build
    [InlineData(0x8664, "1.5.4104", "ludeon.rimworld.core")] // Core is not the base game
    public void ReadLocalGameRelease_RejectsWrongLayout(int machine, string version, string core)
        => Assert.Equal("GameLayoutUnresolved", Assert.Throws<RuntimeException>(() => new RuntimeService(Path.Combine(root, "state")).ReadLocalGameRelease(Source((ushort)machine, version, core))).Code);

    [Fact]
    public async Task ProvisionLocal_InstallsCopyWithoutSavesAndRecordsRelease()
    {
        var (runtime, profile) = NewProfile("1.5");
        // The template folder is created empty and the last argument is an empty list.
        await runtime.ProvisionLocalAsync(profile, Source(), null, Directory.CreateDirectory(Path.Combine(root, "template")).FullName, []);
        var game = Path.Combine(runtime.GetProfileRoot(profile), "Game");
        // Revision goes from 1 after creation to 2 after the install, and the installed build is
        // the 4104 read from Version.txt.
        Assert.Equal(("installed", 4104L, 2L), (profile.InstallationState, profile.InstalledGameBuild, profile.Revision));
        Assert.True(File.Exists(Path.Combine(game, "RimWorldWin64.exe")));
        // Neither the source's Saves folder nor a .transaction folder beside Game may remain once
        // the install has finished.
        Assert.False(Directory.Exists(Path.Combine(game, "Saves")) || Directory.Exists(Path.Combine(game, "..", ".transaction")));
        // The release recorded next to Game gets an id that starts with local-, and profile.json
        // on disk carries the same installed release id as the in-memory profile.
        Assert.StartsWith("local-", AtomicJson.Read<GameRelease>(Path.Combine(game, "..", "game-release.json")).ReleaseId);
        Assert.Equal(profile.InstalledGameReleaseId, AtomicJson.Read<Profile>(Path.Combine(game, "..", "profile.json")).InstalledGameReleaseId);
    }

    [Fact]
    public async Task ProvisionLocal_OtherGameLineLeavesProfileUntouched()
    {
        var (runtime, profile) = NewProfile("1.6");
        Assert.Equal("GameLineMismatch", (await Assert.ThrowsAsync<RuntimeException>(() => runtime.ProvisionLocalAsync(profile, Source(), null, root, []))).Code);
        // The state stays notInstalled at revision 1 and no Game folder exists, so the failed
        // attempt left nothing behind.
        Assert.Equal(("notInstalled", 1L), (profile.InstallationState, profile.Revision));
        Assert.False(Directory.Exists(Path.Combine(runtime.GetProfileRoot(profile), "Game")));
    }
}
