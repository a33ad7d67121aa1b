/*
 * Builds a test distribution on disk from a release number: Publish(n) runs an external bash
 * script to get the executable bytes, then derives build, version, release ids and image colours
 * from n and writes zips, one-colour PNGs and JSON manifests. Every write goes to a ".tmp" file
 * that is then moved over the target, and each ArtifactRef hashes the bytes read back from disk.
 * WriteCatalog reads the game-release.json, modpack-release.json and originals/originals.json
 * files back, keeping the highest build per line and rid and all pack releases in sequence order,
 * so Publish must have run first. The catalog revision only goes up when the serialized catalog
 * differs from the existing catalog.json, with revision and timestamp left out of that comparison.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.DistributionStandIn;

/// <summary>
/// Packs releases into the content folder and derives every manifest, ArtifactRef and the catalog
/// from the bytes written there. Layout (all paths relative to the catalog base):
/// games/1.6/win-x64/{releaseId}/ (base.zip, royalty.zip, game-release.json),
/// packs/{packId}/{releaseId}/ (package.zip, PNGs, modpack-release.json), originals/, servers/,
/// launcher/, update.json, catalog.json.
/// </summary>
internal sealed class Packer(string root, string? gameScript)
{
    private const string Line = "1.6", Rid = "win-x64", PackId = "telsatec-testpaket";
    private const string PackName = "Telsatec Testpaket", PackDescription = "Kleines Testmodpack des lokalen Verteilungsservers mit drei Mods und einer Konfigurationsvorlage.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly (string Folder, string PackageId, string Name)[] ModDefinitions =
        [("StandInAlpha", "telsatec.standin.alpha", "Stand-in Alpha"), ("StandInBeta", "telsatec.standin.beta", "Stand-in Beta"), ("Multiplayer", "rwmt.multiplayer", "Multiplayer (Stand-in)")];

    public List<int> PublishedReleases() => !Directory.Exists(P("packs"))
        ? []
        : Directory.EnumerateFiles(P("packs"), "modpack-release.json", SearchOption.AllDirectories).Select(f => (int)Read<ModpackRelease>(f).Sequence).ToList();

    /// <summary>Packs game release and modpack release number <paramref name="n"/>, and the original archives of that build.</summary>
    public void Publish(int n)
    {
        var now = DateTimeOffset.UtcNow;
        var build = 4500 + n;
        var version = $"{Line}.{build} rev{100 + n}";
        var exe = BuildGame();
        Console.WriteLine($"Veröffentliche Release {n}: Spiel {version}, Modpack Sequenz {n}");

        // Game release: base component (game, Core data, empty Mods/) and the Royalty DLC.
        var gameId = $"rimworld-{Line}.{build}-{Rid}";
        var gameDir = $"games/{Line}/{Rid}/{gameId}";
        var baseEntries = BaseGameFiles(exe, "RimWorldWin64.exe", version);
        var dlcEntries = new List<Entry> { new("Data/Royalty/About/About.xml", About("Royalty", "ludeon.rimworld.royalty", "Ludeon Studios", null)), new($"Data/Royalty/Defs/StandInRoyalty.xml", Utf8($"<Defs><!-- Royalty stand-in, Release {n} --></Defs>\n")) };
        var components = new List<GameComponent>
        {
            new() { Id = "core", Kind = "base", Archive = WriteZip($"{gameDir}/base.zip", baseEntries), PackageIds = ["ludeon.rimworld"], UnpackedSizeBytes = Size(baseEntries) },
            new() { Id = "royalty", Kind = "dlc", Archive = WriteZip($"{gameDir}/royalty.zip", dlcEntries), PackageIds = ["ludeon.rimworld.royalty"], UnpackedSizeBytes = Size(dlcEntries) },
        };
        WriteJson($"{gameDir}/game-release.json", new GameRelease
        {
            Build = build, ReleaseId = gameId, GameLine = Line, Rid = Rid, ExecutableRelativePath = "RimWorldWin64.exe", ModRootRelativePath = "Mods",
            VersionFileRelativePath = "Version.txt", PublishedUtc = now, Components = components, UnpackedSizeBytes = components.Sum(c => c.UnpackedSizeBytes),
        });

        // Modpack release: Mods/<folder>/ for three mods (one a Multiplayer-mod stand-in) and ConfigTemplate/Config/ModsConfig.xml.
        var releaseId = $"testpaket-r{n}";
        var packDir = $"packs/{PackId}/{releaseId}";
        var active = new List<string> { "ludeon.rimworld", "ludeon.rimworld.royalty" };
        active.AddRange(ModDefinitions.Select(m => m.PackageId));
        var packEntries = new List<Entry> { new("Mods/"), new("ConfigTemplate/") };
        var mods = new List<ModInventoryEntry>();
        foreach (var (folder, packageId, name) in ModDefinitions)
        {
            var files = new List<Entry>
            {
                new($"Mods/{folder}/About/About.xml", About(name, packageId, "Telsatec", $"1.{n}.0")),
                new($"Mods/{folder}/Defs/{folder}_Things.xml", Utf8($"<Defs><!-- {name}, Release {n} --></Defs>\n")),
                new($"Mods/{folder}/Languages/German (Deutsch)/Keyed/{folder}.xml", Utf8($"<LanguageData><{folder}Hallo>Hallo aus {name} (Release {n})</{folder}Hallo></LanguageData>\n")),
            };
            packEntries.AddRange(files);
            mods.Add(new ModInventoryEntry { PackageId = packageId, Name = name, Folder = $"Mods/{folder}", Origin = "official", ContentHash = ContentHash($"Mods/{folder}/", files), SupportedLines = [Line] });
        }
        packEntries.Add(new("ConfigTemplate/Config/ModsConfig.xml", Utf8(
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ModsConfigData>\n  <version>{version}</version>\n  <activeMods>\n"
            + string.Concat(active.Select(id => $"    <li>{id}</li>\n")) + "  </activeMods>\n  <knownExpansions>\n    <li>ludeon.rimworld.royalty</li>\n  </knownExpansions>\n</ModsConfigData>\n")));
        var hue = (byte)(40 * n);
        var artwork = new Artwork
        {
            Cover = WriteFile($"{packDir}/cover.png", Png(600, 900, (byte)(120 + hue), 70, 40)),
            Banner = WriteFile($"{packDir}/banner.png", Png(1200, 400, 50, (byte)(90 + hue), 70)),
            Screenshots = [WriteFile($"{packDir}/screenshot-1.png", Png(1280, 720, 60, 80, (byte)(130 + hue))), WriteFile($"{packDir}/screenshot-2.png", Png(1280, 720, 150, 140, (byte)(100 + hue)))],
            FocalPoint = new ArtworkFocalPoint { X = 0.5, Y = 0.4 },
        };
        WriteJson($"{packDir}/modpack-release.json", new ModpackRelease
        {
            Sequence = n, PackId = PackId, ReleaseId = releaseId, Label = $"Testpaket {n}", GameLine = Line,
            Changelog = n == 1 ? "Erste Veröffentlichung des Testpakets." : $"Release {n}: neue Modversionen 1.{n}.0 und neues Spiel {version}.",
            Rids = [Rid], ActivePackageIds = active, RequiredDlcPackageIds = ["ludeon.rimworld.royalty"], ProjectRevision = n, PublishedUtc = now,
            Artwork = artwork, Package = WriteZip($"{packDir}/package.zip", packEntries), Mods = mods,
            ConfigRules = [new ConfigRule { Path = "Config/ModsConfig.xml", Mode = "replace", Reason = "Aktive Mods und Ladereihenfolge des Modpacks" }],
        });

        // Original archives of this build for two platforms (stored verbatim by the launcher).
        var originals = new List<OriginalDownload>();
        foreach (var (platform, executable) in new[] { ("windows", "RimWorldWin64.exe"), ("linux", "RimWorldLinux") })
        {
            var files = BaseGameFiles(exe, executable, version);
            originals.Add(new OriginalDownload
            {
                Id = $"rimworld-{Line}-{platform}", Platform = platform, GameLine = Line, Architecture = "x64", Component = "RimWorld", Kind = "base",
                Build = build, PackageIds = ["ludeon.rimworld"], Artifact = WriteZip($"originals/RimWorld-{Line}.{build}-{platform}.zip", files),
            });
        }
        WriteJson("originals/originals.json", originals);

        if (!File.Exists(P("servers/servers.json")))
            WriteJson("servers/servers.json", new ServerDirectory
            {
                Revision = 1,
                Servers =
                [
                    new Server { Id = "lokal", Name = "Lokaler Testserver", Host = "127.0.0.1", Transport = "local", Port = 30502 },
                    new Server { Id = "localhost-direkt", Name = "Localhost direkt", Host = "localhost", Transport = "direct", Password = "test", Port = 30503 },
                ],
            });
    }

    /// <summary>update.json with the given UpdateBuild; its package path is relative to update.json's folder.</summary>
    public void WriteLauncherUpdate(long updateBuild, string? launcherFile)
    {
        var bytes = launcherFile is null ? Utf8($"Platzhalter des Launcherpakets, Build {updateBuild} (kein ausführbares Programm).\n") : File.ReadAllBytes(launcherFile);
        WriteJson("update.json", new LauncherUpdate
        {
            Version = $"1.0.{updateBuild}", Rid = Rid, EntryRelativePath = "TelsatecLauncher.exe", ReleaseNotes = $"Launcher-Build {updateBuild} des lokalen Verteilungsservers.",
            UpdateBuild = updateBuild, ProtocolMin = 1, ProtocolMax = 1, PublishedUtc = DateTimeOffset.UtcNow,
            Package = WriteFile($"launcher/TelsatecLauncher-{updateBuild}.exe", bytes),
        });
    }

    /// <summary>Rebuilds catalog.json from the manifests on disk; it is rewritten (with a higher revision) only when something changed.</summary>
    public void WriteCatalog()
    {
        var games = Directory.EnumerateFiles(P("games"), "game-release.json", SearchOption.AllDirectories)
            .Select(f => (File: f, Release: Read<GameRelease>(f)))
            .GroupBy(x => (x.Release.GameLine, x.Release.Rid))
            .Select(g => g.MaxBy(x => x.Release.Build))
            .Select(x => new CatalogGame { Line = x.Release.GameLine, Rid = x.Release.Rid, CurrentReleaseId = x.Release.ReleaseId, Manifest = Ref(Relative(x.File)) })
            .OrderBy(g => g.Line, StringComparer.Ordinal).ToList();
        var packs = Directory.EnumerateFiles(P("packs"), "modpack-release.json", SearchOption.AllDirectories)
            .Select(f => (File: f, Release: Read<ModpackRelease>(f)))
            .GroupBy(x => x.Release.PackId)
            .Select(g =>
            {
                var releases = g.OrderBy(x => x.Release.Sequence).ToList();
                return new CatalogPack
                {
                    PackId = g.Key, Name = PackName, Description = PackDescription, GameLine = releases[^1].Release.GameLine,
                    LatestSequence = releases[^1].Release.Sequence, Artwork = releases[^1].Release.Artwork,
                    Releases = releases.Select(x => new CatalogPackRelease
                    {
                        ReleaseId = x.Release.ReleaseId, Label = x.Release.Label, ProjectRevision = x.Release.ProjectRevision, Sequence = x.Release.Sequence,
                        PublishedUtc = x.Release.PublishedUtc, Manifest = Ref(Relative(x.File)),
                    }).ToList(),
                };
            }).ToList();
        var originals = Read<List<OriginalDownload>>(P("originals/originals.json"));
        foreach (var original in originals) original.Artifact = Ref(original.Artifact.Path);
        var catalog = new Catalog { Games = games, Modpacks = packs, ServerDirectory = Ref("servers/servers.json"), OriginalDownloads = originals };
        var path = P("catalog.json");
        var previous = File.Exists(path) ? Read<Catalog>(path) : null;
        if (previous is not null)
        {
            (catalog.CatalogRevision, catalog.GeneratedUtc) = (previous.CatalogRevision, previous.GeneratedUtc);
            if (JsonSerializer.Serialize(catalog, Json) == JsonSerializer.Serialize(previous, Json)) return;
        }
        (catalog.CatalogRevision, catalog.GeneratedUtc) = ((previous?.CatalogRevision ?? 0) + 1, DateTimeOffset.UtcNow);
        WriteJson("catalog.json", catalog);
    }

    // ---- game stand-in -------------------------------------------------------------------------

    private byte[] BuildGame()
    {
        var script = gameScript ?? FindGameScript() ?? throw new FileNotFoundException("stubs/game/build.sh nicht gefunden; --game-script angeben.");
        var output = Directory.CreateTempSubdirectory("telsatec-game-");
        try
        {
            var start = new ProcessStartInfo("bash") { ArgumentList = { Path.GetFullPath(script), output.FullName } };
            using var process = Process.Start(start)!;
            process.WaitForExit();
            var exe = Path.Combine(output.FullName, "RimWorldWin64.exe");
            if (process.ExitCode != 0 || !File.Exists(exe)) throw new InvalidOperationException($"{script} ist fehlgeschlagen (Exitcode {process.ExitCode}).");
            return File.ReadAllBytes(exe);
        }
        finally { output.Delete(true); }
    }

    private static string? FindGameScript()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "game", "build.sh"))) return Path.Combine(dir.FullName, "stubs", "game", "build.sh");
        return null;
    }

    private static List<Entry> BaseGameFiles(byte[] exe, string executableName, string version) =>
    [
        new(executableName, exe, Executable: true),
        new("Version.txt", Utf8(version + "\n")),
        new("Mods/"),
        new("Data/Core/About/About.xml", About("Core", "ludeon.rimworld", "Ludeon Studios", null)),
        new("Data/Core/Languages/English/"),
        new("Data/Core/Languages/English/LanguageInfo.xml", Utf8("<LanguageInfo><friendlyNameNative>English</friendlyNameNative></LanguageInfo>\n")),
        new("Data/Core/Languages/German (Deutsch)/"),
        new("Data/Core/Languages/German (Deutsch)/LanguageInfo.xml", Utf8("<LanguageInfo><friendlyNameNative>Deutsch</friendlyNameNative></LanguageInfo>\n")),
    ];

    private static byte[] About(string name, string packageId, string author, string? modVersion) => Utf8(
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ModMetaData>\n  <name>{name}</name>\n  <author>{author}</author>\n  <packageId>{packageId}</packageId>\n"
        + (modVersion is null ? "" : $"  <modVersion>{modVersion}</modVersion>\n") + $"  <supportedVersions>\n    <li>{Line}</li>\n  </supportedVersions>\n</ModMetaData>\n");

    // ---- artifacts -----------------------------------------------------------------------------

    /// <summary>A zip entry; Data null means a directory entry (name ends with '/').</summary>
    private sealed record Entry(string Name, byte[]? Data = null, bool Executable = false);

    private static long Size(IEnumerable<Entry> entries) => entries.Sum(e => (long)(e.Data?.Length ?? 0));

    /// <summary>Per-mod hash as OwnedModInventory computes it: SHA-256 over "path-in-mod\0sha256-hex\n" in ordinal path order.</summary>
    private static string ContentHash(string prefix, IEnumerable<Entry> files)
    {
        var text = new StringBuilder();
        foreach (var file in files.Where(f => f.Data is not null).OrderBy(f => f.Name, StringComparer.Ordinal))
            text.Append(file.Name[prefix.Length..]).Append('\0').Append(Convert.ToHexStringLower(SHA256.HashData(file.Data!))).Append('\n');
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private ArtifactRef WriteZip(string relative, IEnumerable<Entry> entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var entry in entries)
            {
                var item = zip.CreateEntry(entry.Name, CompressionLevel.Optimal);
                // Unix mode in the high 16 bits: directories 0755 (plus the DOS directory bit),
                // the executable 0755 so the launcher keeps its x bit, other files 0644.
                item.ExternalAttributes = entry.Data is null ? (0x41ED << 16) | 0x10 : (entry.Executable ? 0x81ED : 0x81A4) << 16;
                if (entry.Data is not null) { using var stream = item.Open(); stream.Write(entry.Data); }
            }
        return WriteFile(relative, buffer.ToArray());
    }

    private ArtifactRef WriteFile(string relative, byte[] bytes)
    {
        var path = P(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the target and moved over it, so the running server never serves half a file.
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, true);
        return Ref(relative);
    }

    private void WriteJson<T>(string relative, T value) => WriteFile(relative, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    private ArtifactRef Ref(string relative)
    {
        var bytes = File.ReadAllBytes(P(relative));
        return new ArtifactRef { Path = relative, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), SizeBytes = bytes.Length };
    }

    private string P(string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    private string Relative(string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
    private static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json)!;
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    // ---- PNG -----------------------------------------------------------------------------------

    /// <summary>A one-colour RGB PNG: signature, IHDR, one zlib IDAT, IEND.</summary>
    private static byte[] Png(int width, int height, byte red, byte green, byte blue)
    {
        var row = 1 + width * 3;
        var raw = new byte[height * row];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++) (raw[y * row + 1 + x * 3], raw[y * row + 2 + x * 3], raw[y * row + 3 + x * 3]) = (red, green, blue);
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(raw);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2; // 8 bits per channel, truecolour
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);
        var number = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(body);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(body));
        png.Write(number);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
