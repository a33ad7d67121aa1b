/*
 * Runs the bash build script once into a temporary folder and keeps the game executable it
 * produces. TestDistribution serves an in-memory map from path to bytes over a loopback
 * HttpListener. PublishGame and PublishPack pack zip archives and JSON manifests into that map,
 * each with an ArtifactRef hashed from exactly the bytes that are served, and then rewrite
 * catalog.json. Tests publish first and then point a CatalogClient at BaseUri. Hold lets a test
 * keep the reply to one path pending.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>The game stand-in of stubs/game, built once per test class with its build.sh.</summary>
public sealed class StandInGame : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("rw-standin-").FullName;
    public byte[] Executable { get; }

    public StandInGame()
    {
        // Walks up from the test binaries' folder until stubs/game/build.sh is found, and throws
        // FileNotFoundException once it passes the file system root.
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "stubs", "game", "build.sh"))) repository = repository.Parent ?? throw new FileNotFoundException("stubs/game/build.sh");
        // The output folder is passed to the script as its argument.
        using var build = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { Path.Combine(repository.FullName, "stubs", "game", "build.sh"), Folder } })!;
        build.WaitForExit();
        // The bytes are read once here and handed to each TestDistribution through its
        // constructor.
        Executable = File.ReadAllBytes(Path.Combine(Folder, "RimWorldWin64.exe"));
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>
/// A distribution on a loopback HttpListener, packed as stubs/distribution/Packer.cs packs it: game
/// releases of line 1.6/win-x64 (base with the executable and its x bit, Royalty DLC) and the modpack
/// "telsatec-testpaket" (one mod, a Multiplayer mod folder without reviewed DLLs, ModsConfig.xml under a
/// replace rule). Every ArtifactRef is taken from the bytes served.
/// </summary>
internal sealed class TestDistribution : IDisposable
{
    public const string Line = "1.6", Rid = "win-x64", PackId = "telsatec-testpaket";
    /// <summary>
    /// The same ids go into the pack's ModsConfig.xml and into ActivePackageIds, so both describe
    /// the same set of mods.
    /// </summary>
    public static readonly string[] ActiveMods = ["ludeon.rimworld", "ludeon.rimworld.royalty", "telsatec.standin.alpha", "rwmt.multiplayer"];
    /// <summary>
    /// Written by the publish methods and read concurrently by the serving loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> files = new();
    /// <summary>
    /// Paths whose requests get no reply, each with a task that completes on the first request.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> held = new();
    private readonly HttpListener listener = new();
    private readonly List<CatalogGame> games = [];
    private readonly List<CatalogPackRelease> packReleases = [];
    private readonly byte[] executable;
    public Uri BaseUri { get; }

    public TestDistribution(byte[] executable)
    {
        this.executable = executable;
        // Binding to port 0 lets the operating system pick a free loopback port, which is released
        // again so that the HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        // The prefix ends in a slash, as HttpListener requires.
        listener.Prefixes.Add(BaseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => listener.Close();

    /// <summary>Leaves every request for <paramref name="path"/> unanswered; the task ends when the first one arrives.</summary>
    public Task Hold(string path) => held.GetOrAdd(path, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    private async Task ServeAsync()
    {
        // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop through
        // the return in the catch.
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            try
            {
                var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                // A held path skips Response.Close, so the client keeps waiting while the Hold
                // task completes.
                if (held.TryGetValue(path, out var request)) { request.TrySetResult(); continue; }
                if (files.TryGetValue(path, out var bytes)) { context.Response.ContentLength64 = bytes.Length; await context.Response.OutputStream.WriteAsync(bytes); }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }
    }

    /// <summary>A client with its feed and cache under <paramref name="root"/>, as the launcher builds it.</summary>
    public CatalogClient Client(string root) => new(new HttpClient(), BaseUri, Path.Combine(root, "Feed"), new DownloadCache(new HttpClient(), Path.Combine(root, "Cache")));

    /// <summary>Publishes game build <paramref name="build"/> as the line's current release.</summary>
    public string PublishGame(long build)
    {
        // Build 4500, for example, gives rimworld-1.6.4500-win-x64 and a Version.txt of 1.6.4500
        // rev1.
        var id = $"rimworld-{Line}.{build}-{Rid}";
        var baseEntries = new (string, byte[]?)[]
        {
            ("RimWorldWin64.exe", executable), ("Version.txt", Utf8($"{Line}.{build} rev1\n")), ("Mods/", null),
            ("Data/Core/About/About.xml", About("Core", "ludeon.rimworld")), ("Data/Core/Languages/English/", null),
        };
        var royalty = new (string, byte[]?)[] { ("Data/Royalty/About/About.xml", About("Royalty", "ludeon.rimworld.royalty")) };
        var components = new List<GameComponent>
        {
            new() { Id = "core", Kind = "base", Archive = Zip($"games/{id}/base.zip", baseEntries), PackageIds = ["ludeon.rimworld"], UnpackedSizeBytes = Size(baseEntries) },
            new() { Id = "royalty", Kind = "dlc", Archive = Zip($"games/{id}/royalty.zip", royalty), PackageIds = ["ludeon.rimworld.royalty"], UnpackedSizeBytes = Size(royalty) },
        };
        var manifest = Json($"games/{id}/game-release.json", new GameRelease
        {
            Build = build, ReleaseId = id, GameLine = Line, Rid = Rid, ExecutableRelativePath = "RimWorldWin64.exe", ModRootRelativePath = "Mods",
            VersionFileRelativePath = "Version.txt", Components = components, UnpackedSizeBytes = components.Sum(c => c.UnpackedSizeBytes),
        });
        // Clearing first keeps a single game in the catalog, so the last published build is the
        // current release of the line.
        games.Clear();
        games.Add(new CatalogGame { Line = Line, Rid = Rid, CurrentReleaseId = id, Manifest = manifest });
        WriteCatalog();
        return id;
    }

    /// <summary>Publishes modpack release <paramref name="sequence"/> as the pack's latest.</summary>
    public void PublishPack(int sequence)
    {
        var mods = new List<ModInventoryEntry>();
        // Entries with null data become directory entries in the zip.
        var entries = new List<(string, byte[]?)> { ("Mods/", null), ("ConfigTemplate/", null) };
        foreach (var (folder, packageId) in new[] { ("StandInAlpha", "telsatec.standin.alpha"), ("Multiplayer", "rwmt.multiplayer") })
        {
            var modFiles = new (string Name, byte[] Data)[] { ("About/About.xml", About(folder, packageId, $"1.{sequence}.0")), ($"Defs/{folder}.xml", Utf8($"<Defs><!-- {folder} {sequence} --></Defs>\n")) };
            entries.AddRange(modFiles.Select(f => ($"Mods/{folder}/{f.Name}", (byte[]?)f.Data)));
            // The content hash of a mod is the SHA-256 of one line per file, name, NUL and file
            // hash, sorted ordinally by name, so About/About.xml comes before
            // Defs/StandInAlpha.xml.
            var text = string.Concat(modFiles.OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => f.Name + "\0" + Convert.ToHexStringLower(SHA256.HashData(f.Data)) + "\n"));
            mods.Add(new ModInventoryEntry { PackageId = packageId, Name = folder, Folder = $"Mods/{folder}", Origin = "official", ContentHash = Convert.ToHexStringLower(SHA256.HashData(Utf8(text))), SupportedLines = [Line] });
        }
        entries.Add(("ConfigTemplate/Config/ModsConfig.xml", Utf8("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ModsConfigData>\n  <version>1.6</version>\n  <activeMods>\n"
            + string.Concat(ActiveMods.Select(id => $"    <li>{id}</li>\n")) + "  </activeMods>\n</ModsConfigData>\n")));
        var releaseId = $"testpaket-r{sequence}";
        var manifest = Json($"packs/{releaseId}/modpack-release.json", new ModpackRelease
        {
            Sequence = sequence, PackId = PackId, ReleaseId = releaseId, Label = $"Testpaket {sequence}", GameLine = Line, Rids = [Rid],
            ActivePackageIds = [.. ActiveMods], RequiredDlcPackageIds = ["ludeon.rimworld.royalty"], ProjectRevision = sequence,
            Package = Zip($"packs/{releaseId}/package.zip", entries), Mods = mods,
            ConfigRules = [new ConfigRule { Path = "Config/ModsConfig.xml", Mode = "replace", Reason = "Aktive Mods des Modpacks" }],
        });
        // Releases accumulate, unlike games, and the catalog reports the highest sequence as the
        // latest.
        packReleases.Add(new CatalogPackRelease { ReleaseId = releaseId, Label = $"Testpaket {sequence}", Sequence = sequence, ProjectRevision = sequence, Manifest = manifest });
        WriteCatalog();
    }

    private void WriteCatalog()
    {
        // Without any pack release the catalog lists no modpack at all.
        var packs = packReleases.Count == 0 ? [] : new List<CatalogPack> { new() { PackId = PackId, Name = "Telsatec Testpaket", GameLine = Line, LatestSequence = packReleases.Max(r => r.Sequence), Releases = [.. packReleases] } };
        // The revision is the number of stored paths at the time of writing, so it rises whenever
        // a publish adds new paths: after the first PublishGame three artifacts exist, giving
        // revision 3.
        files["catalog.json"] = JsonSerializer.SerializeToUtf8Bytes(new Catalog { CatalogRevision = files.Count, Games = [.. games], Modpacks = packs }, AtomicJson.Options);
    }

    private ArtifactRef Publish(string path, byte[] bytes)
    {
        files[path] = bytes;
        // The hash and size are taken from the same bytes that are stored, so every reference
        // matches what is downloaded.
        return new ArtifactRef { Path = path, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), SizeBytes = bytes.Length };
    }

    private ArtifactRef Json<T>(string path, T value) => Publish(path, JsonSerializer.SerializeToUtf8Bytes(value, AtomicJson.Options));

    /// <summary>Directories 0755 with the DOS directory bit, the executable 0755, other files 0644, as Packer.WriteZip does.</summary>
    private ArtifactRef Zip(string path, IEnumerable<(string Name, byte[]? Data)> entries)
    {
        using var buffer = new MemoryStream();
        // The archive leaves the stream open and must be disposed before ToArray, because its
        // central directory is written on dispose.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
            {
                var entry = zip.CreateEntry(name);
                // The upper 16 bits carry the Unix mode, directories additionally get the DOS
                // directory bit 0x10, and a name ending in .exe decides whether the file is
                // executable.
                entry.ExternalAttributes = data is null ? (0x41ED << 16) | 0x10 : (name.EndsWith(".exe", StringComparison.Ordinal) ? 0x81ED : 0x81A4) << 16;
                if (data is not null) { using var stream = entry.Open(); stream.Write(data); }
            }
        return Publish(path, buffer.ToArray());
    }

    /// <summary>
    /// Directory entries add zero, so the unpacked size counts file bytes only.
    /// </summary>
    private static long Size(IEnumerable<(string, byte[]? Data)> entries) => entries.Sum(e => (long)(e.Data?.Length ?? 0));
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
    /// <summary>
    /// The modVersion element only appears when a version is given, which PublishPack does and the
    /// game components do not.
    /// </summary>
    private static byte[] About(string name, string packageId, string? version = null) => Utf8(
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ModMetaData>\n  <name>{name}</name>\n  <packageId>{packageId}</packageId>\n"
        + (version is null ? "" : $"  <modVersion>{version}</modVersion>\n") + "  <supportedVersions>\n    <li>1.6</li>\n  </supportedVersions>\n</ModMetaData>\n");
}
