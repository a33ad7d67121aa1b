namespace Telsatec.RimWorld.Runtime;
/// <summary>
/// A verified package held in the cache. While the lease lives, its file lock, its per-package
/// gate and the cache's shared use stay taken, so no cleanup can remove the file.
/// </summary>
public sealed class CacheLease : IDisposable
{
    private SemaphoreSlim? gate; private IDisposable? fileLock; private IDisposable? use;
    public string Path { get; }
    internal CacheLease(string path, SemaphoreSlim gate, IDisposable fileLock, IDisposable use) { Path = path; this.gate = gate; this.fileLock = fileLock; this.use = use; }
    public void Dispose()
    {
        // Released in the order AcquireAsync's failure path uses; a second Dispose does nothing.
        Interlocked.Exchange(ref fileLock, null)?.Dispose();
        Interlocked.Exchange(ref gate, null)?.Release();
        Interlocked.Exchange(ref use, null)?.Dispose();
    }
}
/// <summary>Progress of one package download, raised by DownloadCache.ProgressChanged.</summary>
public sealed record DownloadProgress(string ArtifactPath, long BytesReceived, long TotalBytes, double BytesPerSecond);
