using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed partial class RuntimeService
{
    /// <summary>
    /// A profile is complete when it is marked installed, its Game folder holds the executable named
    /// in game-release.json and, for official profiles, installed-modpack.json records the bound
    /// release and every one of its mod folders exists. Files that cannot be read count as
    /// incomplete.
    /// </summary>
    public bool IsProfileComplete(Profile profile)
    {
        if (profile.InstallationState != "installed") return false;
        try
        {
            var root = RequireRoot(profile); var game = Path.Combine(root, "Game"); var releasePath = Path.Combine(root, "game-release.json");
            if (!File.Exists(releasePath) || !File.Exists(SafeFiles.Resolve(game, AtomicJson.Read<GameRelease>(releasePath).ExecutableRelativePath))) return false;
            if (profile.Type is not ("official" or "officialLatest" or "officialPinned")) return true;
            var modpackPath = Path.Combine(root, "installed-modpack.json");
            if (!File.Exists(modpackPath)) return false;
            var modpack = AtomicJson.Read<ModpackRelease>(modpackPath);
            return modpack.ReleaseId.Length > 0 && modpack.ReleaseId == profile.ModBinding.ReleaseId && modpack.Mods.All(mod => Directory.Exists(SafeFiles.Resolve(game, mod.Folder)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
}
