/*
 * Tests CatalogClient and DownloadCache against an HttpListener on loopback that serves the
 * in-memory files dictionary. The constructor starts ServeAsync on a background task, and it runs
 * until Dispose closes the listener. Tests steer the server through shared fields: files holds the
 * content served, ranges records accepted Range headers, and cutAfter truncates one response.
 * Publish stores bytes and returns the ArtifactRef, with hash and size, that the client checks
 * downloads against.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>The catalog client and the download cache against a small server run by the test on loopback.</summary>
public sealed class DistributionTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "rw-dist-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, byte[]> files = new();
    /// <summary>
    /// Range header values of requests answered with 206. A test uses them to prove that a resumed
    /// request was sent.
    /// </summary>
    private readonly List<string> ranges = new();
    private readonly HttpListener listener = new();
    private readonly Uri baseUri;
    /// <summary>
    /// When non-negative, the next response announces its full length but sends only this many
    /// bytes, then aborts. It then resets to -1, so only one response is cut.
    /// </summary>
    private int cutAfter = -1;

    public DistributionTests()
    {
        Directory.CreateDirectory(root);
        // Binding to port 0 lets the OS choose a free loopback port. The probe is then stopped so
        // that HttpListener can take that port under the /feed/ prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        baseUri = new Uri($"http://127.0.0.1:{port}/feed/");
        listener.Prefixes.Add(baseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener has been stopped or closed, which ends the
            // serving loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            // Strips the "/feed/" prefix so that the key matches the paths given to Publish, such
            // as "pkg/game.zip".
            var name = context.Request.Url!.AbsolutePath["/feed/".Length..];
            if (!files.TryGetValue(name, out var bytes)) { context.Response.StatusCode = 404; context.Response.Close(); continue; }
            // The ETag is the first 16 hex characters of the content's SHA-256, in quotes, so it
            // changes whenever the served bytes change.
            var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(bytes))[..16] + "\"";
            context.Response.Headers["ETag"] = etag;
            long start = 0;
            // A Range header is honoured only when If-Range matches the current ETag. Otherwise
            // the whole body goes out with status 200.
            if (context.Request.Headers["Range"] is { } range && context.Request.Headers["If-Range"] == etag)
            {
                ranges.Add(range);
                // Only the open form "bytes=N-" is parsed. For example, "bytes=200000-" on 300,000
                // bytes gives start 200000 and "bytes 200000-299999/300000".
                start = long.Parse(range["bytes=".Length..].TrimEnd('-'));
                context.Response.StatusCode = 206;
                context.Response.Headers["Content-Range"] = $"bytes {start}-{bytes.Length - 1}/{bytes.Length}";
            }
            var body = bytes.AsMemory((int)start);
            // A truncated response declares the full remaining length, writes cutAfter bytes and
            // aborts, so the client sees the connection drop mid-body. An HttpListenerException
            // from a client that went away is swallowed, and the loop keeps serving.
            try
            {
                if (cutAfter >= 0) { context.Response.ContentLength64 = body.Length; await context.Response.OutputStream.WriteAsync(body[..cutAfter]); cutAfter = -1; context.Response.Abort(); continue; }
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }
    }

    private ArtifactRef Publish(string path, byte[] bytes)
    {
        files[path] = bytes;
        // The hash and size are taken from the bytes at publish time. Overwriting files[path]
        // later without Publish leaves the returned reference pointing at the old hash.
        return new ArtifactRef { Path = path, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), SizeBytes = bytes.Length };
    }

    public void Dispose() { listener.Close(); Directory.Delete(root, true); }

    /// <summary>
    /// Each client gets its own HttpClient but the same Feed and Cache folders under root, so a
    /// later client sees what an earlier one stored.
    /// </summary>
    private CatalogClient Client() => new(new HttpClient(), baseUri, Path.Combine(root, "Feed"), new DownloadCache(new HttpClient(), Path.Combine(root, "Cache")));

    [Fact]
    public async Task RefreshKeepsTheCatalogForOfflineStartAndReadsCheckedManifests()
    {
        // The server directory is published as a hashed artifact and referenced from catalog.json.
        // catalog.json itself is placed in files directly.
        var directory = Publish("servers.json", JsonSerializer.SerializeToUtf8Bytes(new ServerDirectory { Revision = 3, Servers = [new Server { Id = "a", Name = "A", Host = "localhost", Port = 30502, Transport = "internet" }] }, AtomicJson.Options));
        files["catalog.json"] = JsonSerializer.SerializeToUtf8Bytes(new Catalog { CatalogRevision = 7, ServerDirectory = directory }, AtomicJson.Options);
        var client = Client();

        var online = await client.RefreshAsync();
        Assert.False(online.Offline);
        Assert.Equal(7, online.Catalog!.CatalogRevision);
        Assert.Equal(3, (await client.GetManifestAsync<ServerDirectory>(online.Catalog.ServerDirectory!, "serverDirectory")).Revision);

        // Once the listener has stopped, a fresh client's refresh fails on the network. It still
        // returns revision 7, with Offline set and an Error, read from the Feed folder the first
        // client filled.
        listener.Stop();
        var offline = await Client().RefreshAsync();
        Assert.True(offline.Offline);
        Assert.NotNull(offline.Error);
        Assert.Equal(7, offline.Catalog!.CatalogRevision);
    }

    [Fact]
    public async Task ManifestWithAnotherHashOrKindIsRefused()
    {
        var manifest = Publish("game.json", JsonSerializer.SerializeToUtf8Bytes(new GameRelease { ReleaseId = "r1" }, AtomicJson.Options));
        var client = Client();
        // Replacing the served bytes after Publish makes them differ from manifest.Sha256, which
        // the client reports as HashMismatch.
        files["game.json"] = JsonSerializer.SerializeToUtf8Bytes(new GameRelease { ReleaseId = "r2" }, AtomicJson.Options);
        var tampered = await Assert.ThrowsAsync<RuntimeException>(() => client.GetManifestAsync<GameRelease>(manifest, "gameRelease"));
        Assert.Equal("HashMismatch", tampered.Code);

        manifest = Publish("game.json", files["game.json"]);
        Assert.Equal("r2", (await client.GetManifestAsync<GameRelease>(manifest, "gameRelease")).ReleaseId);
        // The hash matches here, so the failure comes from asking for "modpackRelease" when the
        // content is a GameRelease.
        Assert.Equal("ManifestInvalid", (await Assert.ThrowsAsync<RuntimeException>(() => client.GetManifestAsync<GameRelease>(manifest, "modpackRelease"))).Code);
    }

    [Fact]
    public async Task InterruptedDownloadResumesFromItsPartialFile()
    {
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        var artifact = Publish("pkg/game.zip", bytes);
        var cache = new DownloadCache(new HttpClient(), Path.Combine(root, "Cache"));
        // The first GetAsync receives 200,000 of the 300,000 bytes before the connection is
        // aborted.
        cutAfter = 200_000;
        await Assert.ThrowsAnyAsync<Exception>(() => cache.GetAsync(baseUri, artifact));
        // The unfinished download is kept under the cache root as the SHA-256 followed by
        // ".pkg.partial".
        Assert.True(File.Exists(Path.Combine(cache.Root, artifact.Sha256 + ".pkg.partial")));

        var reported = new List<DownloadProgress>();
        cache.ProgressChanged += reported.Add;
        // The server records a Range only when If-Range matches, so the single entry in ranges
        // shows that this call resumed with the ETag of the first response.
        var path = await cache.GetAsync(baseUri, artifact);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.StartsWith("bytes=", Assert.Single(ranges));
        // The handler was attached only for this second call, which transfers 100,000 bytes. A
        // final value of 300,000 therefore includes the bytes already on disk.
        Assert.Equal(bytes.Length, reported[^1].BytesReceived);
        Assert.False(File.Exists(path + ".partial"));
    }
}
