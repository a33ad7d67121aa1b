/*
 * Exercises the marker that keeps the launcher from repeating an automatic self-update it has
 * already attempted. Each test works in its own temporary folder, which Dispose deletes with
 * everything in it. Recorded builds a store on that folder and records one attempt for the given
 * build. Update builds the descriptor whose build number and package hash the store compares. The
 * tests check when the block holds, how an explicit retry or a confirmed start of the target build
 * lifts it, and that a marker the store cannot accept raises an error instead of answering.
 */
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

public sealed class LauncherUpdateAttemptStoreTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);
    /// <summary>
    /// The version follows the build, so Update(7) is version "1.7". The hash character is repeated
    /// 64 times to fill Sha256, so Update(7, 'b') differs from Update(7) only in the package hash.
    /// </summary>
    static LauncherUpdate Update(long build, char hash = 'a') => new() { Version = "1." + build, Rid = "win-x64", EntryRelativePath = "Launcher.exe", UpdateBuild = build, ProtocolMin = 1, ProtocolMax = 1, Package = new() { Path = "launcher/Launcher.exe", Sha256 = new string(hash, 64), SizeBytes = 10 } };

    LauncherUpdateAttemptStore Recorded(long build)
    {
        // The attempt id is a fresh GUID on each call, and no assertion here depends on its value.
        var store = new LauncherUpdateAttemptStore(root); store.Record(Update(build), Guid.NewGuid().ToString("N")); return store;
    }

    [Fact]
    public void Blocks_OnlyTheSameBuildAndPackage()
    {
        var store = Recorded(7);
        Assert.True(store.BlocksAutomaticAttempt(Update(7)));
        // The same build with a different package hash is not treated as the recorded attempt.
        Assert.False(store.BlocksAutomaticAttempt(Update(7, 'b')));
        Assert.False(store.BlocksAutomaticAttempt(Update(8)));
    }

    [Fact]
    public void ExplicitRetry_LiftsBlockAndKeepsPreviousAttempt()
    {
        var store = Recorded(7);
        store.AllowExplicitRetry();
        Assert.False(store.BlocksAutomaticAttempt(Update(7)));
        // The marker is kept under a previous-* suffix rather than deleted, and one retry leaves
        // exactly one such file.
        Assert.Single(Directory.GetFiles(root, "launcher-update-attempt.json.previous-*"));
    }

    [Fact]
    public void ConfirmInitialized_ClearsOnlyOnceTargetBuildRuns()
    {
        var store = Recorded(7);
        // Confirming a start of build 6 leaves the block on build 7 in place.
        store.ConfirmInitialized(6);
        Assert.True(store.BlocksAutomaticAttempt(Update(7)));
        store.ConfirmInitialized(7);
        Assert.False(store.BlocksAutomaticAttempt(Update(7)));
    }

    [Fact]
    public void CorruptMarker_KeepsUpdatesPaused()
    {
        AtomicJson.Write(Path.Combine(root, "launcher-update-attempt.json"), new LauncherUpdateAttempt(7, "xyz", Guid.NewGuid().ToString("N")));
        // The check must throw InvalidDataException rather than return false, so this damaged
        // marker is not read as leave to update.
        Assert.Throws<InvalidDataException>(() => new LauncherUpdateAttemptStore(root).BlocksAutomaticAttempt(Update(7)));
    }
}
