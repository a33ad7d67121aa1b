/*
 * Tests that RuntimeService registers, lists and starts external executables, using a shell script
 * in a per-test temporary folder. Registrations are written under the "state" folder, so a new
 * RuntimeService on that folder reads them back.
 */
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Tests;

public sealed class ExternalInstallationTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The script writes "started" into its working directory, so the marker appears in the game
    /// folder only when the process is started there. Outside Windows the user-execute bit is set
    /// so that the script can run directly.
    /// </summary>
    string Executable()
    {
        var game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName; var path = Path.Combine(game, "start.sh");
        File.WriteAllText(path, "#!/bin/sh\necho ok > started\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task RegisterAndStart_RunsExecutableInItsOwnFolder()
    {
        var item = new RuntimeService(Path.Combine(root, "state")).RegisterExternal(Executable(), "Steam-Kopie");
        // A second service instance reads the registration back from external.json.
        var runtime = new RuntimeService(Path.Combine(root, "state"));
        Assert.Equal([item], runtime.ListExternalInstallations());
        runtime.StartExternal(item.Id);
        var marker = Path.Combine(root, "game", "started");
        // The marker is written by a separate process, so the test polls for up to 100 × 50 ms = 5
        // s.
        for (var i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(50);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void Register_SameExecutableKeepsFirstEntry()
    {
        var runtime = new RuntimeService(Path.Combine(root, "state")); var path = Executable();
        var first = runtime.RegisterExternal(path, "Erste");
        // "game/../game/start.sh" names the same file as the first registration. The registration
        // is matched to it, and the second name "Zweite" is not stored.
        var again = runtime.RegisterExternal(Path.Combine(root, "game", "..", "game", "start.sh"), "Zweite");
        Assert.Equal(first, again);
        Assert.Single(runtime.ListExternalInstallations());
    }

    /// <summary>
    /// Both a file that does not exist and a blank name are reported with the code
    /// ExecutableMissing.
    /// </summary>
    [Theory]
    [InlineData("missing.exe", "Name")]
    [InlineData("game/start.sh", " ")]
    public void Register_RejectsMissingFileOrName(string relative, string name)
    {
        // Creates game/start.sh so that in the blank-name row only the name is wrong.
        Executable();
        var error = Assert.Throws<RuntimeException>(() => new RuntimeService(Path.Combine(root, "state")).RegisterExternal(Path.Combine(root, relative), name));
        Assert.Equal("ExecutableMissing", error.Code);
    }
}
