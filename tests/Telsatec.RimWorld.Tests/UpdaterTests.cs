/*
 * Checks the update helper's exit codes through its entry point: no arguments return 2, and a
 * request file whose restart arguments hold a relative path returns 1 and leaves an error file.
 */
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>The launcher-update helper's answers, through its own entry point.</summary>
public sealed class UpdaterTests
{
    [Fact]
    public async Task AnswersUsageAndRefusedRequestsWithTheirExitCodes()
    {
        Assert.Equal(2, await Program.RunAsync([]));

        var directory = Directory.CreateTempSubdirectory("rw-update-").FullName;
        var id = Guid.NewGuid().ToString("N");
        // The request, staged executable and error file share this prefix, so prefix.json yields
        // prefix.error.txt beside it.
        var prefix = Path.Combine(directory, ".telsatec-update-" + id);
        var request = new LauncherUpdateRequest { OperationId = id, TargetPath = Path.Combine(directory, "Launcher.exe"), StagedPath = prefix + ".exe", RestartArguments = ["--state-root", "relative"], TargetFileId = "x" };
        // Web defaults serialize properties in camelCase.
        File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(request, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        Assert.Equal(1, await Program.RunAsync([prefix + ".json"]));
        Assert.Contains("Neustartargumente", File.ReadAllText(prefix + ".error.txt"));
        Directory.Delete(directory, true);
    }
}
