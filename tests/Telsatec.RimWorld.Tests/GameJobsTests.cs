/*
 * Runs the install, update, play, join and removal flows through RuntimeService, CatalogClient and
 * the launcher's MainWindow. Each test gets a temporary root with a "state" folder and a
 * registered library. It also gets a TestDistribution that publishes game build 4501 and pack
 * release 1 around the executable from the shared StandInGame fixture. Runtime-level tests call
 * RuntimeService directly. The AvaloniaFact tests open MainWindow on the same state folder, find
 * controls by their visible text, and use reflection on private fields to give the window the
 * loopback distribution. Sessions are real processes that the tests kill and then poll until the
 * runtime records their end.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Launcher;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>
/// Installing bases, vanilla profiles and modpacks, playing and joining, through the runtime calls the
/// window makes or the window's own controls on the headless platform, against a loopback distribution
/// and the game stand-in of stubs/game.
/// </summary>
public sealed class GameJobsTests : IClassFixture<StandInGame>, IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance a unique folder. Dispose deletes it together
    /// with everything the runtime wrote.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("rw-game-jobs-").FullName;
    private readonly TestDistribution feed;
    private readonly RuntimeService runtime;
    private readonly Library library;
    private readonly CatalogClient distribution;

    public GameJobsTests(StandInGame game)
    {
        // The feed is built per test from the fixture's executable, and the distribution client
        // shares the runtime's state folder.
        feed = new TestDistribution(game.Executable);
        feed.PublishGame(4501);
        feed.PublishPack(1);
        runtime = new RuntimeService(Path.Combine(root, "state"));
        library = runtime.Libraries.Register(Path.Combine(root, "library"), "Bibliothek");
        distribution = feed.Client(Path.Combine(root, "state"));
    }

    public void Dispose() { feed.Dispose(); Directory.Delete(root, true); }

    /// <summary>
    /// Assumes the refresh produced a catalog, which holds while the loopback feed is up.
    /// </summary>
    private async Task<Catalog> RefreshAsync() => (await distribution.RefreshAsync()).Catalog!;

    /// <summary>Personal settings all "Vom Spiel verwalten", as the captures set them on a non-Windows host.</summary>
    private static GameSettingsLaunch GameManaged() => new(new GameSettingsValues { Fields = PersonalGameSettings.Keys.ToDictionary(k => k, _ => new GameSetting("game")) }, 1920, 1080);

    private static void AssertExecutable(string path)
    {
        Assert.True(File.Exists(path), path);
        // Outside Windows an installed executable must also carry the user-execute bit, because a
        // copy without it could not be started.
        if (!OperatingSystem.IsWindows()) Assert.True(File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute), path);
    }

    /// <summary>InstallPanel.StartInstall: the latest release, not pinned, into the planned profile folder.</summary>
    private async Task<Profile> InstallPackAsync()
    {
        var catalog = await RefreshAsync();
        var pack = catalog.Modpacks.Single();
        // The id is chosen first so that PlanProfilePath and InstallAsync use the same one, and
        // the profile lands in the planned folder. The game is the win-x64 build of the pack's
        // line, and the release is the one with the highest Sequence.
        var id = Guid.NewGuid().ToString("N");
        return await runtime.InstallAsync(library, pack.Name, distribution, catalog.Games.Single(g => g.Line == pack.GameLine && g.Rid == "win-x64"),
            pack.Releases.MaxBy(r => r.Sequence), false, default, id, null, runtime.PlanProfilePath(library, id));
    }

    private async Task<Session> WaitForEndAsync(Profile profile, string sessionId)
    {
        // Polls for up to 300 × 100 ms = 30 s while the session's completeness is still "running".
        for (var i = 0; i < 300; i++)
        {
            var session = runtime.ListSessions(profile).Single(s => s.Id == sessionId);
            if (session.Completeness != "running") return session;
            await Task.Delay(100);
        }
        throw new TimeoutException("Sitzung wurde nicht abgeschlossen.");
    }

    [Fact]
    public async Task InstallBase_InstallsBaseAndVanillaProfileAtThePlannedPaths()
    {
        var offer = (await RefreshAsync()).Games.Single();
        // The plan comes from the game release manifest. Its VanillaPath is handed to the install,
        // so the paths can be compared afterwards.
        var plan = runtime.PlanBaseInstallation(library, await distribution.GetManifestAsync<GameRelease>(offer.Manifest, "gameRelease"));

        var result = await runtime.InstallBaseWithVanillaAsync(library, distribution, offer, default, null, plan.VanillaPath);

        Assert.Null(result.VanillaError);
        Assert.True(result.VanillaCreated);
        Assert.Equal([result.Installation], runtime.ListInstallations());
        Assert.Equal(plan.BasePath, result.Installation.Root);
        AssertExecutable(Path.Combine(plan.BasePath, "RimWorldWin64.exe"));
        Assert.True(File.Exists(Path.Combine(plan.BasePath, "Data", "Royalty", "About", "About.xml")));
        var vanilla = result.VanillaProfile;
        // 4501 is the build TestDistribution published in the constructor.
        Assert.Equal(("vanilla", "installed", 4501L), (vanilla.Type, vanilla.InstallationState, vanilla.InstalledGameBuild));
        Assert.Equal(plan.VanillaPath, runtime.GetProfileRoot(vanilla));
        AssertExecutable(Path.Combine(plan.VanillaPath, "Game", "RimWorldWin64.exe"));
        Assert.True(runtime.IsProfileComplete(vanilla));
        Assert.False(runtime.NeedsVanillaPreparation(result.Installation));
    }

    [Fact]
    public async Task VanillaFromBase_PreparesTheMissingProfileOnceAndCreatesFurtherCopies()
    {
        // InstallBaseAsync alone creates no vanilla profile, so preparation is still needed.
        var installation = await runtime.InstallBaseAsync(library, distribution, (await RefreshAsync()).Games.Single());
        Assert.True(runtime.NeedsVanillaPreparation(installation));

        // "Vanilla ergänzen": the dialog shows and confirms the planned folder.
        var release = AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installation.Root)!, "game-release.json"));
        // The game-release.json read above sits in the parent folder of the installation root, and
        // it gives the same planned vanilla path as a fresh base install.
        var prepared = await runtime.EnsureVanillaFromBaseAsync(installation, default, null, runtime.PlanBaseInstallation(library, release).VanillaPath);
        Assert.True(prepared.Created);
        Assert.True(runtime.IsProfileComplete(prepared.Profile));
        Assert.False(runtime.NeedsVanillaPreparation(installation));
        // A second call finds the profile already prepared and reports Created false.
        Assert.False((await runtime.EnsureVanillaFromBaseAsync(installation)).Created);

        // "Weiteres Vanilla-Profil erstellen": an independent copy under a new id.
        var id = Guid.NewGuid().ToString("N");
        // A further vanilla profile gets its own id and its own planned folder, which gives two
        // vanilla profiles.
        var another = await runtime.CreateVanillaFromBaseAsync(library, "Vanilla 2", installation, default, id, runtime.PlanProfilePath(library, id));
        Assert.Equal(("vanilla", "installed"), (another.Type, another.InstallationState));
        AssertExecutable(Path.Combine(runtime.GetProfileRoot(another), "Game", "RimWorldWin64.exe"));
        Assert.Equal(2, runtime.ListProfiles().Count(p => p.Type == "vanilla"));
    }

    [Fact]
    public async Task RemoveBase_NeedsConfirmationAndKeepsProfiles()
    {
        var result = await runtime.InstallBaseWithVanillaAsync(library, distribution, (await RefreshAsync()).Games.Single());
        var folder = Path.GetDirectoryName(result.Installation.Root)!;

        // Without the confirmation flag, removal throws ConfirmationRequired before anything is
        // deleted.
        Assert.Equal("ConfirmationRequired", (await Assert.ThrowsAsync<RuntimeException>(() => runtime.RemoveInstallationAsync(result.Installation, false))).Code);
        await runtime.RemoveInstallationAsync(result.Installation, true);

        Assert.Empty(runtime.ListInstallations());
        // No "*.deleting" entry named after the folder is left next to it once removal has
        // finished.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(folder)!, "*" + Path.GetFileName(folder) + "*.deleting"));
        Assert.False(Directory.Exists(folder));
        // The vanilla profile stays complete because its game copy lives under the profile root
        // ("Game"), not in the removed base.
        Assert.True(runtime.IsProfileComplete(result.VanillaProfile));
    }

    [Fact]
    public async Task Play_UpdatesFirstThenRecordsTracksAndFinalisesTheSession()
    {
        var profile = await InstallPackAsync();
        // Publishing release 2 after installing release 1 gives the pre-play update something to
        // move to, and the binding then reads testpaket-r2.
        feed.PublishPack(2);
        // Play: the pre-play update, then the start with the launcher's player name and settings.
        await runtime.UpdateAsync(profile, distribution, await RefreshAsync());
        Assert.Equal("testpaket-r2", profile.ModBinding.ReleaseId);

        var session = await runtime.StartAsync(profile, "RimWorldWin64.exe", new LaunchOptions { Username = "Tester", PersonalSettings = GameManaged() });
        var profileRoot = runtime.GetProfileRoot(profile);
        var folder = Path.Combine(profileRoot, "Sessions", session.Id);
        // The checks run while the process is alive. The finally block kills it even if an
        // assertion fails, so it does not outlive the test.
        try
        {
            // Starting wrote Prefs.xml into the profile's UserData before the game ran.
            Assert.True(File.Exists(Path.Combine(profileRoot, "UserData", "Config", "Prefs.xml")));
            Assert.Equal("running", AtomicJson.Read<Session>(Path.Combine(folder, "session.json")).Completeness);
            Assert.True(runtime.IsProfileRunning(profile));
            // A second start of the same profile while its process runs is refused with
            // ProfileRunning.
            Assert.Equal("ProfileRunning", (await Assert.ThrowsAsync<RuntimeException>(() => runtime.StartAsync(profile, "RimWorldWin64.exe", new LaunchOptions { PersonalSettings = GameManaged() }))).Code);
        }
        finally { using var game = Process.GetProcessById((int)session.Pid); game.Kill(); }

        // Killing the process ends the session. The runtime then marks it "complete" with an end
        // time after the start.
        var ended = await WaitForEndAsync(profile, session.Id);
        Assert.Equal("complete", ended.Completeness);
        Assert.True(ended.EndedUtc > ended.StartedUtc);
        Assert.False(runtime.IsProfileRunning(profile));
        // Player.log in the session folder contains the session id, and the collection manifest
        // has been written next to it.
        Assert.Contains("session: " + session.Id, File.ReadAllText(Path.Combine(folder, "Player.log")));
        Assert.True(File.Exists(Path.Combine(folder, "collection-manifest.json")));
        // All personal keys were set to "game", so all of them are reported back as game-managed.
        Assert.Equal(PersonalGameSettings.Keys, (await runtime.ReadPersonalSettingsAsync(profile)).State.GameManagedFields);
    }

    [Fact]
    public void JoinArguments_CarryServerAndNameOnlyWhenReviewedAndValid()
    {
        var reviewed = new MultiplayerCapability(true, true, "bestätigt");
        var server = new Server { Host = "localhost", Port = 30502 };
        // A join with a reviewed capability, a valid server and a valid name yields the connect
        // and username arguments.
        var arguments = MultiplayerJoin.PrepareArguments(reviewed, server, "Spieler_1");
        var start = RuntimeService.PrepareGameStart("/game/RimWorldWin64.exe", "/game", "/profile", "/profile/Sessions/s/Player.log", "s", arguments);
        // The join arguments follow the first three entries of PrepareGameStart's argument list.
        Assert.Equal(["-connect=localhost:30502", "-username=Spieler_1"], start.ArgumentList.Skip(3));

        // The same capability with AutoJoinSupported false is refused, as are a name containing a
        // space, host "::1" and port 0.
        Assert.Equal("AutoJoinUnsupported", Assert.Throws<RuntimeException>(() => MultiplayerJoin.PrepareArguments(reviewed with { AutoJoinSupported = false }, server, "Spieler_1")).Code);
        Assert.Equal("UsernameInvalid", Assert.Throws<RuntimeException>(() => MultiplayerJoin.PrepareArguments(reviewed, server, "Spieler -x")).Code);
        Assert.Equal("ServerInvalid", Assert.Throws<RuntimeException>(() => MultiplayerJoin.PrepareArguments(reviewed, new Server { Host = "::1", Port = 30502 }, "Spieler_1")).Code);
        Assert.Equal("ServerInvalid", Assert.Throws<RuntimeException>(() => MultiplayerJoin.PrepareArguments(reviewed, new Server { Host = "localhost", Port = 0 }, "Spieler_1")).Code);
    }

    [Fact]
    public async Task UpdateInstallations_ReplacesTheBaseWithTheCatalogBuildAndRejectsDowngrades()
    {
        var old = await runtime.InstallBaseAsync(library, distribution, (await RefreshAsync()).Games.Single());
        // Build 4502 is published after 4501 was installed. The update installs it and deletes the
        // old base folder.
        feed.PublishGame(4502);

        await runtime.UpdateInstallationsAsync(distribution, await RefreshAsync());
        Assert.Equal(4502, Assert.Single(runtime.ListInstallations()).Build);
        Assert.False(Directory.Exists(old.Root));

        // Build 4500 is lower than the installed 4502, so it is rejected with
        // GameDowngradeRejected and 4502 stays listed.
        feed.PublishGame(4500);
        Assert.Equal("GameDowngradeRejected", (await Assert.ThrowsAsync<RuntimeException>(async () => await runtime.UpdateInstallationsAsync(distribution, await RefreshAsync()))).Code);
        Assert.Contains(runtime.ListInstallations(), i => i.Build == 4502);
    }

    [AvaloniaFact]
    public async Task AutomaticUpdate_CancelledWhileAProfileChildRunsEndsCancelledAndKeepsTheProfile()
    {
        var profile = await InstallPackAsync();
        feed.PublishPack(2);
        // The task returned by Hold for the r2 package is awaited, for up to 15 s, before
        // "Abbrechen" is clicked. This places the cancellation after the job has reached that
        // package.
        var download = feed.Hold("packs/testpaket-r2/package.zip");
        await WithWindowAsync(async window =>
        {
            await GoOnlineAsync(window);
            // QueueUpdates and automaticUpdateJob are private. The method is invoked by reflection
            // and its Task awaited, then the field gives the group job.
            await (Task)typeof(MainWindow).GetMethod("QueueUpdates", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null)!;
            var group = (LauncherJob)WindowField("automaticUpdateJob").GetValue(window)!;
            await download.WaitAsync(TimeSpan.FromSeconds(15));
            await ClickAsync(window, "Aktivitäten");
            await ClickAsync(window, "Abbrechen");
            await UntilAsync(() => group.Finished && group.Children.All(c => c.Finished));
            // The expected list is the group's status followed by its children's, so the group has
            // exactly one child and both end "Abgebrochen". The profile is still bound to r1
            // afterwards.
            Assert.Equal(["Abgebrochen", "Abgebrochen"], group.Children.Select(c => c.Status).Prepend(group.Status));
        });
        Assert.Equal("testpaket-r1", runtime.ListProfiles().Single(p => p.Id == profile.Id).ModBinding.ReleaseId);
    }

    // ---- the window on the headless platform ----------------------------------------------------

    /// <summary>The launcher window on the test's state folder, once its startup launcher check has settled; closed afterwards.</summary>
    private async Task WithWindowAsync(Func<MainWindow, Task> body)
    {
        // "--state-root" points the window at the same state folder the test's runtime uses.
        var window = new MainWindow(["--state-root", Path.Combine(root, "state")]);
        window.Show();
        // The body runs only after the startup check has settled as Current or Failed. Owned
        // dialogs are closed before the window, even when the body throws.
        try
        {
            await UntilAsync(() => Startup(window).State is LauncherStartupState.Current or LauncherStartupState.Failed);
            await body(window);
        }
        finally { foreach (var owned in window.OwnedWindows.ToArray()) owned.Close(); window.Close(); }
    }

    /// <summary>
    /// The "!" makes a renamed or missing field fail at once with a null reference.
    /// </summary>
    private static FieldInfo WindowField(string name) => typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static LauncherUpdateStartup Startup(MainWindow window) => (LauncherUpdateStartup)WindowField("startupUpdate").GetValue(window)!;

    /// <summary>
    /// What a successful launcher check and catalog refresh leave behind, with the loopback feed in
    /// place of the HTTPS source the launcher build embeds.
    /// </summary>
    private async Task GoOnlineAsync(MainWindow window)
    {
        WindowField("distribution").SetValue(window, distribution);
        WindowField("catalog").SetValue(window, await RefreshAsync());
        // Marks the startup check as current, which the window's start actions wait for.
        Startup(window).Current();
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Polls for up to 300 × 50 ms = 15 s, then asserts once more, so a timeout shows up as a
        // failed assertion.
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Collects every TextBlock in the visual tree and maps a null Text to "".
    /// </summary>
    private static IEnumerable<string> Texts(Visual visual) => visual.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>
    /// A button matches when one of its descendant TextBlocks has exactly the label as text.
    /// </summary>
    private static Button[] Buttons(Visual visual, string label) => visual.GetVisualDescendants().OfType<Button>().Where(b => Texts(b).Contains(label)).ToArray();

    /// <summary>Clicks the one button labelled <paramref name="label"/> once layout has shown it.</summary>
    private static async Task ClickAsync(Visual scope, string label, int index = 0)
    {
        // Waits until at least index + 1 matching buttons exist, then queries again and raises
        // ClickEvent on that button directly, without pointer input.
        await UntilAsync(() => Buttons(scope, label).Length > index);
        Buttons(scope, label)[index].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task InstalledBases_ListedWithSizeDlcBadgeAndVanillaOffer()
    {
        var installation = await runtime.InstallBaseAsync(library, distribution, (await RefreshAsync()).Games.Single());
        await WithWindowAsync(async window =>
        {
            await ClickAsync(window, "Installationen");
            // The expected size is the sum of all files under the installation root, formatted by
            // Ui.Bytes. It is polled until it appears.
            var size = Directory.EnumerateFiles(installation.Root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            await UntilAsync(() => Texts(window).Contains(Ui.Bytes(size)));
            // The page shows the build from the catalog and "royalty", matching the Data/Royalty
            // folder of the installed base.
            Assert.Contains("RimWorld 1.6.4501", Texts(window));
            Assert.Contains("royalty", Texts(window));
            Assert.Single(Buttons(window, "Vanilla ergänzen"));
        });
    }

    [AvaloniaFact]
    public async Task InstallPack_FromTheModpacksPageInstallsBaseGameCopyModsAndConfigRules()
    {
        await WithWindowAsync(async window =>
        {
            await GoOnlineAsync(window);
            await ClickAsync(window, "Modpacks");
            await ClickAsync(window, "Release auswählen");
            // "Release auswählen" opens a dialog owned by the window, and the install is started
            // from inside it.
            await UntilAsync(() => window.OwnedWindows.Count == 1);
            // The job is bound to the profile it is about to create.
            await ClickAsync(window.OwnedWindows[0], "Spiel und Modpack installieren");
            // Waits for the job's status line to appear, then requires its finished form
            // "Abgeschlossen".
            await UntilAsync(() => Texts(window).Any(t => t.StartsWith("Telsatec Testpaket · Installation: ", StringComparison.Ordinal)));
            Assert.Contains("Telsatec Testpaket · Installation: Abgeschlossen", Texts(window));
        });

        var profile = runtime.ListProfiles().Single();
        Assert.True(runtime.IsProfileComplete(profile));
        var game = Path.Combine(runtime.GetProfileRoot(profile), "Game");
        // An install from the page gives type officialLatest, release r1 and build 4501, and it
        // installs exactly one base.
        Assert.Equal(("officialLatest", "testpaket-r1", 4501L), (profile.Type, profile.ModBinding.ReleaseId, profile.InstalledGameBuild));
        Assert.Single(runtime.ListInstallations());
        AssertExecutable(Path.Combine(game, "RimWorldWin64.exe"));
        Assert.True(File.Exists(Path.Combine(game, "Mods", "StandInAlpha", "About", "About.xml")));
        var modsConfig = ConfigRules.ReadXml(Path.Combine(runtime.GetProfileRoot(profile), "UserData", "Config", "ModsConfig.xml"));
        // The active mods in the written ModsConfig.xml, in order, equal
        // TestDistribution.ActiveMods.
        Assert.Equal(TestDistribution.ActiveMods, modsConfig.Root!.Element("activeMods")!.Elements("li").Select(e => e.Value));
    }

    [AvaloniaFact]
    public async Task ExternalInstallation_LinkedStartedAndUnlinked()
    {
        var target = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "extern")).FullName, "start.sh");
        // The script writes the marker next to itself through dirname "$0", whatever its working
        // directory.
        File.WriteAllText(target, "#!/bin/sh\necho ok > \"$(dirname \"$0\")/started\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await WithWindowAsync(async window =>
        {
            await ClickAsync(window, "Installationen");
            await ClickAsync(window, "Externe Installation verknüpfen");
            await UntilAsync(() => window.OwnedWindows.Count == 1);
            var dialog = window.OwnedWindows.Single();
            var fields = dialog.GetVisualDescendants().OfType<TextBox>().ToArray();
            // The two text boxes are told apart by watermark. The box without the "Name" watermark
            // takes the executable path.
            fields.Single(f => f.Watermark as string == "Name").Text = "Steam-Kopie";
            fields.Single(f => f.Watermark as string != "Name").Text = target;
            await ClickAsync(dialog, "Verknüpfen");
            await UntilAsync(() => window.OwnedWindows.Count == 0 && Texts(window).Contains("Steam-Kopie"));
            // A fresh LauncherState reads the preferences from disk, so this checks that the link
            // was saved.
            var stored = new LauncherState(Path.Combine(root, "state")).Preferences.ExternalInstallations;
            Assert.Equal(("Steam-Kopie", target), (Assert.Single(stored).Name, stored[0].Target));

            // "Starten" waits for a current launcher, as after a successful launcher check.
            Startup(window).Current();
            // "Starten" runs the script, which the test sees through the marker in the extern
            // folder.
            await ClickAsync(window, "Starten");
            await UntilAsync(() => File.Exists(Path.Combine(root, "extern", "started")));

            await ClickAsync(window, "Verknüpfung entfernen");
            await UntilAsync(() => !Texts(window).Contains("Steam-Kopie"));
            Assert.Empty(new LauncherState(Path.Combine(root, "state")).Preferences.ExternalInstallations);
            // Removing the link deletes the entry only. The target file stays.
            Assert.True(File.Exists(target));
        });
    }

    [AvaloniaFact]
    public async Task JoinDialog_CopiesAddressAndPasswordChecksTheNameAndStartsForAManualJoin()
    {
        var profile = await InstallPackAsync();
        // preferences.json is written before the window opens and reads it, with MinimizeOnPlay
        // false and game-managed defaults.
        File.WriteAllText(Path.Combine(root, "state", "preferences.json"), JsonSerializer.Serialize(new { MinimizeOnPlay = false, GameSettings = GameManaged().Defaults }));
        await WithWindowAsync(async window =>
        {
            await ClickAsync(window, "Modpacks");
            await ClickAsync(window, "Beitreten ▼");
            await UntilAsync(() => window.OwnedWindows.Count == 1);
            var dialog = window.OwnedWindows[0];
            await ClickAsync(dialog, "Adresse kopieren");
            Assert.Contains("Home Server", Texts(dialog));
            // The clipboard is read by polling until it holds the server address, and then the
            // password.
            await UntilAsync(() => window.Clipboard!.GetTextAsync().Result == "localhost:30502");
            await ClickAsync(dialog, "Passwort kopieren");
            await UntilAsync(() => window.Clipboard!.GetTextAsync().Result == "telsatec-home");

            // The fake Multiplayer folder has no reviewed DLLs: the game starts and the player connects in game.
            var name = dialog.GetVisualDescendants().OfType<TextBox>().Single();
            // With a blank name the start shows the "Bitte einen Spielernamen" message and creates
            // no session.
            name.Text = " ";
            await ClickAsync(dialog, "Spiel starten – im Spiel verbinden");
            await UntilAsync(() => dialog.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsVisible && t.Text?.StartsWith("Bitte einen Spielernamen") == true));
            Assert.Empty(runtime.ListSessions(profile));
            name.Text = "Tester";
            await ClickAsync(dialog, "Spiel starten – im Spiel verbinden");
            await UntilAsync(() => runtime.ListSessions(profile).Count == 1);

            var session = runtime.ListSessions(profile)[0];
            var folder = Path.Combine(runtime.GetProfileRoot(profile), "Sessions", session.Id);
            // The process is killed only after Player.log exists, so the log can be checked.
            using (var game = Process.GetProcessById((int)session.Pid)) { await UntilAsync(() => File.Exists(Path.Combine(folder, "Player.log"))); game.Kill(); }
            // launch.json records the manual-join mode, and the game logs "connect: -", so no
            // connect argument reached it.
            Assert.Contains("\"manual-join\"", File.ReadAllText(Path.Combine(folder, "launch.json")));
            Assert.Contains("connect: -", File.ReadAllText(Path.Combine(folder, "Player.log")));
            // The name used to join is saved as the PlayerName preference.
            Assert.Equal("Tester", new LauncherState(Path.Combine(root, "state")).Preferences.PlayerName);
            Assert.Equal("complete", (await WaitForEndAsync(profile, session.Id)).Completeness);
        });
    }
}
