using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
public sealed partial class DownloadCache
{
    /// <summary>
    /// Makes sure the verified package is at path. It runs under the package's gate and file lock.
    /// A download goes to "path.partial"; its ETag is kept in "path.partial.etag", so an
    /// interrupted download resumes with If-Range, and a server that answers with the whole file
    /// starts it over. More bytes than the reference names are refused, and only bytes that match
    /// size and SHA-256 are moved into place.
    /// </summary>
    private async Task EnsureAsync(Uri baseUri, ArtifactRef artifact, string path, CancellationToken cancellationToken, IProgress<OperationProgress>? progress)
    {
        if (File.Exists(path))
        {
            try { SafeFiles.Verify(path, artifact.Sha256, artifact.SizeBytes); return; }
            catch (RuntimeException) { File.Delete(path); }
        }
        string partial = path + ".partial", tag = partial + ".etag";
        SafeFiles.RejectLinks(partial); SafeFiles.RejectLinks(tag);
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        string? etag = offset > 0 && File.Exists(tag) ? File.ReadAllText(tag) : null;
        if (offset > artifact.SizeBytes || etag is null) offset = 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, ResolveUri(baseUri, artifact.Path));
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
            request.Headers.IfRange = new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(etag!));
        }
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A resumed request that is answered with the whole file, for example because the file
        // changed on the server, starts over from the first byte.
        if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
        if (!response.IsSuccessStatusCode)
            throw new RuntimeException("DownloadFailed", $"Download von {artifact.Path} fehlgeschlagen: {(int)response.StatusCode} {response.ReasonPhrase}");
        if (response.Headers.ETag is { } entityTag) File.WriteAllText(tag, entityTag.ToString());
        else if (File.Exists(tag)) File.Delete(tag);
        var timer = Stopwatch.StartNew();
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[128 * 1024]; long received = offset; int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                received += read;
                if (received > artifact.SizeBytes)
                    throw new RuntimeException("HashMismatch", $"Download von {artifact.Path} ist größer als im Manifest angegeben.");
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                double seconds = Math.Max(timer.Elapsed.TotalSeconds, 0.001);
                ProgressChanged?.Invoke(new DownloadProgress(artifact.Path, received, artifact.SizeBytes, (received - offset) / seconds));
                progress?.Report(new("Herunterladen", artifact.Path, received, artifact.SizeBytes));
            }
            target.Flush(true);
        }
        try { SafeFiles.Verify(partial, artifact.Sha256, artifact.SizeBytes); }
        catch (RuntimeException)
        {
            // Bytes that do not verify are never resumed.
            File.Delete(partial); if (File.Exists(tag)) File.Delete(tag);
            throw;
        }
        File.Move(partial, path, overwrite: true);
        if (File.Exists(tag)) File.Delete(tag);
    }
}
