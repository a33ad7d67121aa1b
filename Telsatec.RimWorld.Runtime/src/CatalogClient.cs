/*
 * Fetches the distribution's catalog and the manifests it lists, and falls back to a locally
 * stored catalog when fetching fails. RefreshAsync downloads the catalog, caps its size, validates
 * it and stores it under feedRoot. Any HTTP error, timeout or invalid content instead returns
 * LoadCached's copy with Offline set and a message. GetManifestAsync holds a cache lease while it
 * reads a manifest, then checks that the requested kind matches T and that the schema version is
 * supported.
 */
using System.Net.Http;
using System.Text.Json;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
/// <summary>Result of a catalog refresh: the catalog to show, whether it came from the local copy, and why.</summary>
public sealed record CatalogRefreshResult(Catalog? Catalog, bool Offline, string? Error);
/// <summary>
/// Reads the distribution's catalog.json below BaseUri and the manifests it points at. The catalog
/// is the root of trust and is fetched directly; every manifest goes through the download cache,
/// which checks its size and SHA-256 before it is parsed. The last good catalog is kept under the
/// feed root so the launcher can start offline.
/// </summary>
public sealed class CatalogClient
{
    /// <summary>
    /// 8 &lt;&lt; 20 is 8,388,608 bytes, the limit for both the stored copy and a downloaded body.
    /// </summary>
    private const long MaximumCatalogBytes = 8L << 20;
    private readonly HttpClient http;
    private readonly string feedRoot;
    public Uri BaseUri { get; }
    public DownloadCache Cache { get; }
    public CatalogClient(HttpClient http, Uri baseUri, string feedRoot, DownloadCache cache)
    {
        this.http = http; Cache = cache; this.feedRoot = feedRoot;
        // ResolveUri refuses anything but https (or loopback http) without user info.
        BaseUri = new Uri(DownloadCache.ResolveUri(baseUri, "catalog.json"), ".");
    }
    private string CachedPath => Path.Combine(feedRoot, "catalog.json");
    public Catalog? LoadCached()
    {
        // A missing stored copy yields null, so callers get no catalog rather than an exception.
        if (!File.Exists(CachedPath)) return null;
        try { return Validate(AtomicJson.Read<Catalog>(CachedPath, MaximumCatalogBytes)); }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException) { return null; }
    }
    public async Task<CatalogRefreshResult> RefreshAsync(CancellationToken token = default)
    {
        Catalog catalog;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the Content-Length check
            // below runs before the body is read.
            using var response = await http.GetAsync(DownloadCache.ResolveUri(BaseUri, "catalog.json"), HttpCompletionOption.ResponseHeadersRead, token);
            // The fallback catalog may be null when nothing has been stored yet.
            if (!response.IsSuccessStatusCode) return new(LoadCached(), true, $"Katalogquelle antwortet mit {(int)response.StatusCode} {response.ReasonPhrase}.");
            if (response.Content.Headers.ContentLength > MaximumCatalogBytes) return new(LoadCached(), true, "Katalog ist zu groß.");
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var bounded = new MemoryStream();
            await stream.CopyToAsync(bounded, token);
            // This counted length also catches bodies that send no Content-Length, because a null
            // length makes the earlier comparison false.
            if (bounded.Length > MaximumCatalogBytes) return new(LoadCached(), true, "Katalog ist zu groß.");
            bounded.Position = 0;
            catalog = Validate(JsonSerializer.Deserialize<Catalog>(bounded, AtomicJson.Options) ?? throw new InvalidDataException("Katalog ist leer."));
        }
        catch (HttpRequestException ex) { return new(LoadCached(), true, "Katalogquelle nicht erreichbar: " + ex.Message); }
        catch (TaskCanceledException ex) when (!token.IsCancellationRequested) { return new(LoadCached(), true, "Katalogquelle antwortet nicht: " + ex.Message); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return new(LoadCached(), true, "Katalog ist ungültig: " + ex.Message); }
        // Only a validated catalog reaches this point, and the atomic write means LoadCached sees
        // either the old file or the new one.
        Directory.CreateDirectory(feedRoot);
        AtomicJson.Write(CachedPath, catalog);
        return new(catalog, false, null);
    }
    public async Task<T> GetManifestAsync<T>(ArtifactRef manifest, string kind, CancellationToken token = default)
    {
        using var lease = await Cache.AcquireAsync(BaseUri, manifest, token);
        // The manifest's declared size is the read limit; Math.Max turns a declared size of 0 into
        // a limit of 1.
        T value = AtomicJson.Read<T>(lease.Path, Math.Max(manifest.SizeBytes, 1));
        // For example, T = GameRelease with kind "modpackRelease" matches no arm and throws
        // ManifestInvalid.
        long schema = value switch
        {
            GameRelease release when kind == "gameRelease" => release.SchemaVersion,
            ModpackRelease release when kind == "modpackRelease" => release.SchemaVersion,
            ServerDirectory directory when kind == "serverDirectory" => directory.SchemaVersion,
            _ => throw new RuntimeException("ManifestInvalid", $"Manifestart {kind} passt nicht zu {typeof(T).Name}.")
        };
        if (schema != 1) throw new RuntimeException("ManifestInvalid", $"Manifest {manifest.Path} hat die nicht unterstützte Schemaversion {schema}.");
        return value;
    }
    private static Catalog Validate(Catalog catalog)
    {
        if (catalog.SchemaVersion != 1) throw new InvalidDataException($"Katalogschema {catalog.SchemaVersion} wird nicht unterstützt.");
        // The artifacts checked are the game manifests, every release manifest of every modpack,
        // and the original downloads. Errors are rethrown as InvalidDataException, which the catch
        // clauses in RefreshAsync and LoadCached both handle.
        foreach (var artifact in catalog.Games.Select(g => g.Manifest).Concat(catalog.Modpacks.SelectMany(p => p.Releases).Select(r => r.Manifest)).Concat(catalog.OriginalDownloads.Select(d => d.Artifact)))
            try { DownloadCache.ValidateArtifact(artifact); } catch (RuntimeException ex) { throw new InvalidDataException(ex.Message + " " + artifact.Path); }
        return catalog;
    }
}
