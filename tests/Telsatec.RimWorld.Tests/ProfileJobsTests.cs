/*
 * Exercises profile jobs first directly on the runtime and then through the launcher window, the
 * way a user clicks them. ProfileFixture owns a temporary folder with the runtime state and one
 * registered library. Its Profile method provisions a personal 1.6 profile from a fake game, then
 * adds a release file, a ModsConfig with two active mods, and one save. AddSession places a
 * finished session with a Player.log. Window writes preferences with a player name and a server
 * password, opens the main window and waits for the startup update check to settle, and the static
 * helpers find, click and poll through the window's asynchronous updates. The runtime tests assert
 * on files and error codes, while the window tests depend on the fixture's state and on the German
 * labels the window shows.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Launcher;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

using static Telsatec.RimWorld.Tests.ProfileFixture;

namespace Telsatec.RimWorld.Tests;

/// <summary>
/// A state root with one library and personal profiles provisioned from a folder laid out as a
/// game (runtime.CreateProfile + runtime.ProvisionAsync, as the captures make them), and the
/// launcher window on that state.
/// </summary>
internal sealed class ProfileFixture : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each fixture a unique folder, and Dispose deletes it
    /// recursively with every profile inside.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("rw-profile-").FullName;
    public string State => Path.Combine(Dir, "state");
    public readonly RuntimeService Runtime;
    public readonly Library Library;
    /// <summary>
    /// The library is registered once, in the constructor, so every profile a fixture creates
    /// shares it.
    /// </summary>
    public ProfileFixture() { Runtime = new RuntimeService(State); Library = Runtime.Libraries.Register(Path.Combine(Dir, "library"), "Bibliothek"); }
    public void Dispose() => Directory.Delete(Dir, true);
    public string Root(Profile p) => Runtime.GetProfileRoot(p);
    /// <summary>
    /// Parent folders are created first, so any nested path can be written in one call.
    /// </summary>
    public static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
    /// <summary>
    /// Name and package id are the same string, so a mod's name and id read the same.
    /// </summary>
    public static string About(string id) => $"<ModMetaData><name>{id}</name><packageId>{id}</packageId></ModMetaData>";

    public async Task<Profile> Profile(string name)
    {
        // Each call gets its own game folder, so several profiles can be provisioned from
        // independent sources.
        var game = Path.Combine(Dir, "game-" + Guid.NewGuid().ToString("N"));
        Write(Path.Combine(game, "RimWorldWin64.exe"), "exe");
        Write(Path.Combine(game, "Data", "Core", "About", "About.xml"), About("ludeon.rimworld"));
        Write(Path.Combine(game, "Mods", "mod-a", "About", "About.xml"), About("test.a"));
        var profile = Runtime.CreateProfile(Library, name, "personal", "1.6", "win-x64");
        await Runtime.ProvisionAsync(profile, game);
        // Everything written from here on goes straight into the profile root on disk, not through
        // the runtime.
        var root = Root(profile);
        // The release file names the executable and the mod root as relative paths.
        AtomicJson.Write(Path.Combine(root, "game-release.json"), new GameRelease { ReleaseId = "test-1.6", GameLine = "1.6", Rid = "win-x64", ExecutableRelativePath = "RimWorldWin64.exe", ModRootRelativePath = "Mods" });
        // Both the base game and test.a are active, so the removal tests can watch test.a
        // disappear while the base game entry stays.
        Write(Path.Combine(root, "UserData", "Config", "ModsConfig.xml"), "<ModsConfigData><activeMods><li>ludeon.rimworld</li><li>test.a</li></activeMods></ModsConfigData>");
        Write(Path.Combine(root, "UserData", "Saves", "Kolonie.rws"), "save");
        return profile;
    }

    public void AddSession(Profile profile, string id, string log)
    {
        // The session started two hours ago and ended one hour ago; tests that backdate files
        // place them inside this span. Its only log file is listed by name.
        var session = new Session { Id = id, ProfileId = profile.Id, StartedUtc = DateTimeOffset.UtcNow.AddHours(-2), EndedUtc = DateTimeOffset.UtcNow.AddHours(-1), Completeness = "complete", LogFiles = ["Player.log"] };
        var folder = Path.Combine(Root(profile), "Sessions", id);
        Write(Path.Combine(folder, "Player.log"), log);
        AtomicJson.Write(Path.Combine(folder, "session.json"), session);
    }

    // --- the launcher window on this state, driven through its own controls ---
    public async Task<MainWindow> Window()
    {
        // The player name and server password here are the values the profile page test requires
        // to be masked in the diagnostics package.
        Write(Path.Combine(State, "preferences.json"), """{"PlayerName":"Spielerin_7","ServerDefaultsInitialized":true,"Servers":[{"Id":"s","Name":"S","Host":"localhost","Port":30000,"Password":"geheim-42"}]}""");
        var window = new MainWindow(["--state-root", State]);
        window.Show();
        await Settled(window);
        return window;
    }
    /// <summary>
    /// Reads a private window field through reflection. A wrong name surfaces as a
    /// NullReferenceException, because the null-forgiving operators only silence warnings.
    /// </summary>
    static T Field<T>(MainWindow window, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
    /// <summary>The window rebuilds the page it shows once it sees the launcher self-update check change state; the user's clicks come after that.</summary>
    static Task Settled(MainWindow window) => Until(() => Field<LauncherUpdateStartup>(window, "startupUpdate") is { State: not LauncherStartupState.Checking } gate && Equals(Field<object>(window, "displayedStartupState"), gate.State));
    /// <summary>Queued jobs wait for that check; offline it fails, so the gate is opened as a passed check would.</summary>
    public static Task AllowJobs(MainWindow window) { Field<LauncherUpdateStartup>(window, "startupUpdate").Current(); return Settled(window); }
    /// <summary>
    /// A button with plain string content is labelled by that string. Any other control is labelled
    /// by its logical TextBlocks joined with spaces.
    /// </summary>
    static string Label(Control c) => c is Button { Content: string s } ? s : string.Join(" ", c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
    /// <summary>The last button so labelled: page content comes after the sidebar and the notice bar; class "tab" or "nav" picks those.</summary>
    static Button? Find(Visual root, string label, string? style) => root.GetVisualDescendants().OfType<Button>().LastOrDefault(b => Label(b) == label && (style is null || b.Classes.Contains(style)));
    /// <summary>
    /// Waits until a matching button exists, then searches again to return it; Until fails the test
    /// if none appears within 30 seconds.
    /// </summary>
    public static async Task<Button> Button(Visual root, string label, string? style = null) { await Until(() => Find(root, label, style) is not null); return Find(root, label, style)!; }
    /// <summary>
    /// Raises Click as a routed event on the button instead of simulating pointer input.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    public static async Task Click(Visual root, string label, string? style = null) => Click(await Button(root, label, style));
    /// <summary>
    /// Takes the first item whose header equals the given text; if no item matches, First throws.
    /// </summary>
    public static void Menu(ContextMenu menu, string header) => menu.Items.OfType<MenuItem>().First(i => (string?)i.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    /// <summary>The "…" menu of the profile page as it is shown now (a finished job may have rebuilt the page).</summary>
    public static async Task ProfileMenu(Visual window, string header)
    {
        Button? more = null;
        // more is assigned inside the condition, so once the poll succeeds it holds the latest
        // matching button.
        await Until(() => (more = window.GetVisualDescendants().OfType<Button>().LastOrDefault(b => ToolTip.GetTip(b) as string == "Weitere Profilaktionen")) is not null);
        Menu(more!.ContextMenu!, header);
    }
    /// <summary>
    /// Returns the code of the RuntimeException the action throws; any other outcome fails the
    /// test.
    /// </summary>
    public static async Task<string> Code(Func<Task> action) => (await Assert.ThrowsAsync<RuntimeException>(action)).Code;
    /// <summary>
    /// Only effectively visible controls count, and a substring of a TextBlock's or TextBox's text
    /// is enough.
    /// </summary>
    public static bool Shows(Visual root, string text) => root.GetVisualDescendants().Any(v => v.IsEffectivelyVisible && ((v as TextBlock)?.Text?.Contains(text) == true || (v as TextBox)?.Text?.Contains(text) == true));
    /// <summary>
    /// Polls every 50 ms, seconds * 20 times, so the default of 30 gives 600 polls. The final
    /// assertion evaluates done once more, so a condition met on the last wait still passes.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 30) { for (var i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50); Assert.True(done()); }
    /// <summary>
    /// found is set inside the condition, so the matching owned window is returned after a further
    /// 100 ms wait.
    /// </summary>
    public static async Task<Window> Dialog(Window owner, string title) { Window? found = null; await Until(() => (found = owner.OwnedWindows.LastOrDefault(w => w.Title == title)) is not null); await Task.Delay(100); return found!; }
}

public sealed class ProfileJobsTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh fixture, and with it its own state and library folder.
    /// </summary>
    readonly ProfileFixture f = new();
    public void Dispose() => f.Dispose();
    /// <summary>
    /// Mods live inside the game copy, under Game/Mods of the profile root.
    /// </summary>
    string Mods(Profile p) => Path.Combine(f.Root(p), "Game", "Mods");

    [Fact] // 29: the overview's storage line
    public async Task Overview_MeasuresGameModsAndUserDataApart()
    {
        var p = await f.Profile("A");
        // GameBytes counts the copied executable (3 bytes) and Core's About.xml (93 bytes), 96 in
        // all. ModsBytes counts only mod-a's About.xml (75 bytes). The save, the config and the
        // files at the profile root count toward neither.
        var size = await f.Runtime.MeasureAsync(p);
        Assert.Equal(("exe".Length + About("ludeon.rimworld").Length, About("test.a").Length), ((int)size.GameBytes, (int)size.ModsBytes));
    }

    [Fact] // 35–37: "Modordner hinzufügen", "ZIP hinzufügen", "Mod entfernen"
    public async Task Mods_ImportFolderAndZipThenRemoveTakesItOutOfModsConfig()
    {
        var p = await f.Profile("A");
        var folder = Path.Combine(f.Dir, "folder-mod"); Write(Path.Combine(folder, "About", "About.xml"), About("test.folder"));
        var zip = Path.Combine(f.Dir, "mod.zip");
        // The zip wraps the mod in a Wrapped folder, so the import has to find About.xml one level
        // down.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) using (var w = new StreamWriter(archive.CreateEntry("Wrapped/About/About.xml").Open())) w.Write(About("test.zip"));
        await f.Runtime.ImportLocalModAsync(p, folder);
        await f.Runtime.ImportLocalModAsync(p, zip);
        // Both imports land in new folders named local- plus 16 lowercase hex digits, each with
        // About/About.xml at its top.
        var local = Directory.GetDirectories(Mods(p), "local-*");
        Assert.Equal(2, local.Length);
        Assert.All(local, d => Assert.Matches("^local-[0-9a-f]{16}$", Path.GetFileName(d)));
        Assert.All(local, d => Assert.True(File.Exists(Path.Combine(d, "About", "About.xml"))));
        // Importing the same folder a second time is refused with DuplicateModIdentity.
        Assert.Equal("DuplicateModIdentity", await Code(() => f.Runtime.ImportLocalModAsync(p, folder)));

        // Removing mod-a by folder name deletes the folder and drops test.a from ModsConfig.xml,
        // while the base game entry stays.
        await f.Runtime.RemoveModAsync(p, "mod-a", true);
        Assert.False(Directory.Exists(Path.Combine(Mods(p), "mod-a")));
        var config = File.ReadAllText(Path.Combine(f.Root(p), "UserData", "Config", "ModsConfig.xml"));
        Assert.Contains("ludeon.rimworld", config); Assert.DoesNotContain("test.a", config);

        // The official profile is never provisioned, yet a local import into it is still refused
        // with OfficialProfileProtected.
        var official = f.Runtime.CreateProfile(f.Library, "Offiziell", "official", "1.6", "win-x64");
        Assert.Equal("OfficialProfileProtected", await Code(() => f.Runtime.ImportLocalModAsync(official, folder)));
    }

    [Fact] // 40: the dialog's choices and the masking of what it passes as DiagnosticSecrets
    public async Task Diagnostics_HoldsTheChosenPartsWithSecretsMasked()
    {
        var p = await f.Profile("A");
        // The log holds both configured secrets, a home path containing a user name, and a
        // password= pair, and all of them must be gone from the export.
        f.AddSession(p, "s1", "Verbinde als Spielerin_7 mit geheim-42 aus /home/anna/RimWorld\npassword=abc123");
        f.AddSession(p, "s2", "andere Sitzung");
        var desyncs = Directory.CreateDirectory(Path.Combine(f.Root(p), "Sessions", "s1", "MpDesyncs")).FullName;
        // An empty desync archive in s1 is enough for the full export to include an MpDesyncs
        // entry.
        using (var desync = ZipFile.Open(Path.Combine(desyncs, "desync.zip"), ZipArchiveMode.Create)) desync.CreateEntry("host.txt");
        // Prefs.xml carries a user path whose user name must be masked as well.
        Write(Path.Combine(f.Root(p), "UserData", "Config", "Prefs.xml"), "<PrefsData><path>C:\\Users\\anna\\x</path></PrefsData>");
        f.Runtime.DiagnosticSecrets = ["geheim-42", "Spielerin_7"];
        var full = Path.Combine(f.Dir, "out", "full.zip");
        // Exports only session s1 and the two chosen config files, with the last argument true.
        // The lean export below passes no configs and false, and then has no config/ or MpDesyncs
        // entries.
        await f.Runtime.ExportDiagnosticsAsync(p, full, ["s1"], ["Config/ModsConfig.xml", "Config/Prefs.xml"], true);
        using (var zip = ZipFile.OpenRead(full))
        {
            Assert.Subset(zip.Entries.Select(e => e.FullName).ToHashSet(), new HashSet<string> { "sessions/s1/Player.log", "sessions/s1/MpDesyncs/desync.zip", "config/ModsConfig.xml", "config/Prefs.xml", "summary.json", "system.json", "files-manifest.json" });
            Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("sessions/s2/"));
            // Nested zips are skipped because their bytes are not text; every other entry is read
            // and joined for the secret check.
            var text = string.Concat(zip.Entries.Where(e => !e.FullName.EndsWith(".zip")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
            // The profile root path itself must not appear in the text either.
            foreach (var secret in new[] { "Spielerin_7", "geheim-42", "anna", "abc123", f.Root(p) }) Assert.DoesNotContain(secret, text);
        }
        var lean = Path.Combine(f.Dir, "out", "lean.zip");
        await f.Runtime.ExportDiagnosticsAsync(p, lean, ["s1"], [], false);
        using (var zip = ZipFile.OpenRead(lean)) Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("config/") || e.FullName.Contains("MpDesyncs"));
        // The three-argument call targets the existing lean.zip and is refused rather than
        // overwriting it.
        Assert.Equal("OutputExists", await Code(() => f.Runtime.ExportDiagnosticsAsync(p, lean, ["s1"])));
    }

    [Fact] // 40: compatibility files that do not parse are flagged each on its own, and the scan goes on
    public async Task Diagnostics_FlagUnparsableCompatibilityFilesAndScanTheRest()
    {
        var p = await f.Profile("A");
        // The empty session s1 gives the compatibility files a session to be checked against.
        f.AddSession(p, "s1", "");
        var folder = Path.Combine(f.Root(p), "UserData", "TelsatecMPCompatibility");
        Write(Path.Combine(folder, "mpcompat-runtime.json"), """{"SessionMarker":"s1","Settings":[]}""");
        Write(Path.Combine(folder, "mpcompat-settings.json"), "{\"Settings\":");
        // The runtime file names s1 as its marker, the settings file stops after its first key,
        // and the power log holds two records separated by a blank line.
        Write(Path.Combine(folder, "mpcompat-power.jsonl"), "{\"Session\":\"s1\"}\r\n\r\n{\"Session\":\"s1\"}\r\n");
        // Ninety minutes ago lies inside the session AddSession made, which runs from two hours
        // ago to one hour ago.
        foreach (var file in Directory.GetFiles(folder)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-90));
        var status = new Dictionary<string, string>();
        // Results arrive one per file and are keyed by their path under UserData.
        await foreach (var o in f.Runtime.ScanDiagnosticsAsync(p, f.Runtime.ListSessions(p).Single())) status[o.Relative] = o.Status;
        // The truncated settings file is reported as not matching the session report, and the
        // power log as invalid session metadata.
        Assert.Equal(("session-marker-verified", "settings-do-not-match-session-report", "invalid-session-metadata"),
            (status["TelsatecMPCompatibility/mpcompat-runtime.json"], status["TelsatecMPCompatibility/mpcompat-settings.json"], status["TelsatecMPCompatibility/mpcompat-power.jsonl"]));
    }

    [Fact] // 40: MaximumDiagnosticsEntries / MaximumDiagnosticsArchiveBytes and the choices it refuses
    public async Task Diagnostics_OverALimitOrOutsideTheChoicesLeavesNoPackage()
    {
        var p = await f.Profile("A");
        f.AddSession(p, "many", "");
        // With Player.log and session.json, the many session holds 1,026 files.
        for (var i = 0; i < 1024; i++) File.WriteAllText(Path.Combine(f.Root(p), "Sessions", "many", $"{i}.log"), "x");
        f.AddSession(p, "big", "");
        // SetLength makes the file 500 MiB plus one byte, that is 524,288,001 bytes, without
        // writing its contents.
        using (var big = File.Create(Path.Combine(f.Root(p), "Sessions", "big", "big.bin"))) big.SetLength(500L * 1024 * 1024 + 1);
        var output = Path.Combine(Directory.CreateDirectory(Path.Combine(f.Dir, "out")).FullName, "d.zip");
        // Two sessions exceed a limit, one does not exist, and one request asks for a save instead
        // of a config. Each is refused with its own code, and all use the same output path.
        foreach (var (sessions, configs, code) in new (string[], string[], string)[] { (["many"], [], "DiagnosticsTooLarge"), (["big"], [], "DiagnosticsTooLarge"), (["nope"], [], "SessionUnknown"), ([], ["Saves/Kolonie.rws"], "UserDataProtected") })
            Assert.Equal(code, await Code(() => f.Runtime.ExportDiagnosticsAsync(p, output, sessions, configs)));
        // The output folder is still empty after every refusal, so no partial package was left
        // behind.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(output)!));
    }

    [Fact] // 41: "Profileinstellungen speichern"
    public async Task ProfileSettings_PersistNameAndBackupPolicy()
    {
        var p = await f.Profile("A");
        // The name is passed with surrounding spaces and is stored trimmed.
        f.Runtime.SaveProfileSettings(p, " Neu ", new BackupPolicy { AutomaticEnabled = false, AutomaticRetentionCount = 7, KeepManualUntilDeleted = true });
        // A second RuntimeService on the same state reads back what the first one saved, so the
        // settings reached disk.
        var stored = new RuntimeService(f.State).ListProfiles().Single(x => x.Id == p.Id);
        Assert.Equal(("Neu", false, 7L), (stored.Name, stored.BackupPolicy.AutomaticEnabled, stored.BackupPolicy.AutomaticRetentionCount));
        // A blank name and a retention count of 0 are both rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => f.Runtime.SaveProfileSettings(p, " ", stored.BackupPolicy));
        Assert.Throws<ArgumentException>(() => f.Runtime.SaveProfileSettings(p, "Neu", new BackupPolicy { AutomaticRetentionCount = 0 }));
    }

    [Fact] // 42: "Speichern" with the snapshot the tab opened with, "Alle Profilwerte auf global zurücksetzen"
    public async Task GameSettings_SaveRefusesAStaleSnapshotAndResetClearsOverrides()
    {
        var p = await f.Profile("A");
        // The snapshot read here is the baseline that later saves are checked against.
        var opened = await f.Runtime.ReadPersonalSettingsAsync(p);
        await f.Runtime.SavePersonalSettingsAsync(p, opened, new GameSettingsValues { Fields = { ["fullscreen"] = new("value", "true") } });
        var current = await f.Runtime.ReadPersonalSettingsAsync(p);
        Assert.Equal("true", current.State.Overrides.Fields["fullscreen"].Value);
        // Saving with the first snapshot after a save has changed the settings is refused with
        // PrefsConflict.
        Assert.Equal("PrefsConflict", await Code(() => f.Runtime.SavePersonalSettingsAsync(p, opened, new())));
        // A value for fps is refused with PrefsInvalid, even against the current snapshot.
        Assert.Equal("PrefsInvalid", await Code(() => f.Runtime.SavePersonalSettingsAsync(p, current, new GameSettingsValues { Fields = { ["fps"] = new("value", "60") } })));
        // Saving an empty value set against the current snapshot removes every override.
        await f.Runtime.SavePersonalSettingsAsync(p, current, new());
        Assert.Empty((await f.Runtime.ReadPersonalSettingsAsync(p)).State.Overrides.Fields);
    }

    [Fact] // 30: "Eigene Kopie erstellen"
    public async Task Clone_IsAPlayablePersonalCopyWithSavesOnlyWhenAsked()
    {
        var source = await f.Profile("Quelle");
        var plain = await f.Runtime.CloneAsync(source, f.Library, "Kopie");
        // The trailing true is the only difference between the two clones.
        var withSaves = await f.Runtime.CloneAsync(source, f.Library, "Kopie mit Saves", true);
        // A clone is personal, has mod binding mode none, and records the source profile's id.
        Assert.Equal(("personal", "none", source.Id), (plain.Type, plain.ModBinding.Mode, plain.ClonedFromProfileId));
        Assert.True(f.Runtime.IsProfileComplete(plain));
        Assert.True(File.Exists(Path.Combine(Mods(plain), "mod-a", "About", "About.xml")));
        Assert.True(File.Exists(Path.Combine(f.Root(plain), "UserData", "Config", "ModsConfig.xml")));
        Assert.Equal((false, true), (File.Exists(Path.Combine(f.Root(plain), "UserData", "Saves", "Kolonie.rws")), File.Exists(Path.Combine(f.Root(withSaves), "UserData", "Saves", "Kolonie.rws"))));
    }

    [Fact] // 33, 34: "Deinstallieren · UserData behalten", "Vollständig löschen …"
    public async Task Uninstall_KeepsUserDataAndDelete_RemovesTheProfile()
    {
        var p = await f.Profile("A"); var root = f.Root(p);
        // Without confirmation, both uninstall and delete fail with ConfirmationRequired.
        Assert.Equal("ConfirmationRequired", await Code(() => f.Runtime.UninstallAsync(p, false)));
        Assert.Equal("ConfirmationRequired", await Code(() => f.Runtime.DeleteAsync(p, false)));
        await f.Runtime.UninstallAsync(p, true);
        // Uninstalling removes Game and marks the profile notInstalled and incomplete, while the
        // save under UserData remains.
        Assert.Equal(("notInstalled", false, false, true), (p.InstallationState, f.Runtime.IsProfileComplete(p), Directory.Exists(Path.Combine(root, "Game")), File.Exists(Path.Combine(root, "UserData", "Saves", "Kolonie.rws"))));
        await f.Runtime.DeleteAsync(p, true);
        Assert.False(Directory.Exists(root));
        // A fresh service no longer lists the profile, so the deletion reached the stored profile
        // list.
        Assert.DoesNotContain(new RuntimeService(f.State).ListProfiles(), x => x.Id == p.Id);
    }

    /// <summary>"Modpacks", then "Details" on the card of the named profile.</summary>
    static async Task OpenProfile(MainWindow window, string name = "Kolonie")
    {
        await Click(window, "Modpacks", "nav");
        await Until(() => Shows(window, "Vanilla-Profil erstellen"));
        // Of all the Details buttons, it takes the last one whose nearest Grid ancestor also holds
        // a TextBlock with the profile name, which picks that profile's card.
        Click(window.GetVisualDescendants().OfType<Button>().Last(b => b.Content is TextBlock { Text: "Details" } && b.GetVisualAncestors().OfType<Grid>().First().GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name)));
        // The page counts as open once the clone button's text is visible.
        await Until(() => Shows(window, "Eigene Kopie erstellen"));
    }

    [AvaloniaFact] // 28, 29, 35, 38–43: "Details", then every tab the way a user goes through them
    public async Task ProfilePage_TabsWorkAsAUserReachesThem()
    {
        var p = await f.Profile("Kolonie");
        // mod-b is written straight into the Mods folder, so the profile holds two mod folders on
        // disk.
        Write(Path.Combine(Mods(p), "mod-b", "About", "About.xml"), About("test.b"));
        // The installed modpack record lists five mods, which gives the overview's count of 5,
        // while only mod-a and mod-b exist on disk, hence 2 / 2 in the mod list.
        AtomicJson.Write(Path.Combine(f.Root(p), "installed-modpack.json"), new ModpackRelease { PackId = "pack", ReleaseId = "r1", GameLine = "1.6", Mods = Enumerable.Range(0, 5).Select(i => new ModInventoryEntry { Name = "Mod " + i, Folder = "Mods/m" + i, PackageId = "m" + i }).ToList() });
        // The session log contains the player name and server password that Window puts into the
        // preferences.
        f.AddSession(p, "s1", "Spielerin_7 mit geheim-42");
        var window = await f.Window();
        try
        {
            await OpenProfile(window);
            Assert.True((await Button(window, "Profilordner öffnen")).IsEnabled);
            await Click(window, "Alle 5 Mods anzeigen");
            await Until(() => Shows(window, "2 / 2 Mods"));
            Assert.True((await Button(window, "Modordner hinzufügen")).IsEnabled && (await Button(window, "ZIP hinzufügen")).IsEnabled);
            await Click(window, "Modliste filtern");
            // Filtering by test.b leaves one of the two mods shown.
            window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Modname oder Package-ID filtern").Text = "test.b";
            await Until(() => Shows(window, "1 / 2 Mods"));
            await Click(window, "Spielstände", "tab");
            await Until(() => Shows(window, "Kolonie.rws"));
            await Click(window, "Sitzungen", "tab");
            await Click(window, "Diagnose …");
            var chooser = await Dialog(window, "Diagnosepaket erstellen");
            // The dialog opens with the first two choices ticked and the third not.
            Assert.Equal([true, true, false], chooser.GetVisualDescendants().OfType<CheckBox>().Select(c => c.IsChecked == true));
            await Click(chooser, "Abbrechen");
            // The same dialog with the save picker answered: the package leaves out the player name and server password from the preferences.
            var zip = Path.Combine(f.Dir, "diagnose.zip");
            // BuildDiagnosticsDialog is private and takes a save picker, so a function returning
            // the zip path stands in for the save dialog.
            var dialog = (Window)typeof(MainWindow).GetMethod("BuildDiagnosticsDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, [p, "s1", (Func<Task<string?>>)(() => Task.FromResult<string?>(zip))])!;
            // The task completes when the dialog closes, and the test expects true once the
            // package has been written.
            var done = dialog.ShowDialog<bool>(window);
            await Click(dialog, "Diagnosepaket erstellen");
            Assert.True(await done.WaitAsync(TimeSpan.FromSeconds(30)));
            // The log consists of the name, "mit" and the password, so masking both leaves exactly
            // this text.
            using (var archive = ZipFile.OpenRead(zip)) Assert.Equal("[REDACTED] mit [REDACTED]", new StreamReader(archive.GetEntry("sessions/s1/Player.log")!.Open()).ReadToEnd());
            await Click(window, "Einstellungen", "tab");
            // The name box is found by its current text, Kolonie, and saving writes the new name
            // into profile.json.
            window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "Kolonie").Text = "Kolonie Neu";
            await Click(window, "Profileinstellungen speichern");
            Assert.Equal("Kolonie Neu", AtomicJson.Read<Profile>(Path.Combine(f.Root(p), "profile.json")).Name);
            await Click(window, "Spieleinstellungen", "tab");
            await Until(() => Shows(window, "Fenstermodus"));
            await Click(window, "Alle Profilwerte auf global zurücksetzen");
            await Click(window, "Speichern");
            // Gespeichert appears once the reset values have been saved.
            await Until(() => Shows(window, "Gespeichert"));
            await Click(window, "Vorlagen", "tab");
            await Until(() => Shows(window, "Eine Vorlage auswählen, um Details anzuzeigen."));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact] // 30–34, 37, 40, 60: the profile menu, "Eigene Kopie erstellen" and "Mod entfernen" as queued jobs
    public async Task ProfileMenu_PathCheckCloneRemoveModUninstallAndDelete()
    {
        var p = await f.Profile("Kolonie"); var root = f.Root(p);
        var window = await f.Window();
        try
        {
            // This test starts queued jobs, so the update gate is opened before the first one.
            await AllowJobs(window);
            await OpenProfile(window);
            await ProfileMenu(window, "Pfadlängen prüfen");
            var report = await Dialog(window, "Pfadlängen prüfen");
            // The report must count 3 files and enable copying it.
            Assert.True(Shows(report, "3 Dateien") && (await Button(report, "Bericht kopieren")).IsEnabled);
            await Click(report, "Schließen");
            await ProfileMenu(window, "Sicherungen verwalten");
            await Click(await Dialog(window, "Sicherungen · Kolonie"), "Schließen");
            await ProfileMenu(window, "Diagnosepaket erstellen");
            await Click(await Dialog(window, "Diagnosepaket erstellen"), "Abbrechen");

            await Click(window, "Eigene Kopie erstellen");
            var clone = await Dialog(window, "Eigene Kopie erstellen");
            // Ticking the dialog's single checkbox is what brings Kolonie.rws into the copy
            // checked below.
            clone.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
            await Click(clone, "Kopie erstellen");
            await Until(() => Shows(window, "Klonen: Abgeschlossen"));
            // The copy is found under the name the dialog offers unchanged, and it must be
            // complete and hold the save.
            Assert.Contains(f.Runtime.ListProfiles(), x => x.Name == "Kolonie · Meine Kopie" && f.Runtime.IsProfileComplete(x) && File.Exists(Path.Combine(f.Root(x), "UserData", "Saves", "Kolonie.rws")));

            // This profile has only mod-a, hence the tab label Mods (1).
            await Click(window, "Mods (1)", "tab");
            await Until(() => Shows(window, "1 / 1 Mods"));
            // Asked while another process holds the profile, the removal waits ("Profil wird noch freigegeben") and then runs.
            using (new FileStream(Path.Combine(root, ".profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                await Click(window, "Mod entfernen");
                await Click(await Dialog(window, "Mod entfernen"), "Mod entfernen");
                // The lock is released only after the waiting notice has appeared, so the job
                // first waits and then finds the profile free.
                await Until(() => Shows(window, "Profil wird noch freigegeben"));
            }
            await Until(() => Shows(window, "Mod entfernen: Abgeschlossen"));
            // Once released, the removal finishes and mod-a's folder is gone.
            Assert.False(Directory.Exists(Path.Combine(Mods(p), "mod-a")));

            await ProfileMenu(window, "Deinstallieren · UserData behalten");
            await Click(await Dialog(window, "Profil deinstallieren"), "Deinstallieren");
            await Until(() => !Directory.Exists(Path.Combine(root, "Game")));
            // Uninstalling removed Game, but the save under UserData remains.
            Assert.True(File.Exists(Path.Combine(root, "UserData", "Saves", "Kolonie.rws")));
            // The profile page is opened again before deleting, because the menu is taken from the
            // page shown now.
            await OpenProfile(window);
            await ProfileMenu(window, "Vollständig löschen …");
            await Click(await Dialog(window, "Profil vollständig löschen"), "Vollständig löschen");
            // Full deletion removes the whole profile root.
            await Until(() => !Directory.Exists(root));
        }
        finally { window.Close(); }
    }
}
