/*
 * Drives the real launcher window headlessly through a LauncherDriver and checks how background
 * jobs behave on the Activities page and elsewhere: profile clones that fail, finish, are retried,
 * are cancelled, wait for the running game or get blocked at activation, plus the profile folder
 * migration, cache maintenance and the restored window placement. The constructor gives each test
 * a library "Bibliothek" with a source profile "Quelle" that has no game folder yet. Pages,
 * buttons and dialogs are reached by their visible German labels. A card's state is read from its
 * text blocks. Dispose ends any started game and lifts folder protections before it disposes the
 * driver.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Launcher;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so these window tests never run alongside
/// each other.
/// </summary>
[Collection("LauncherWindowJobs")]
public sealed class ActivityJobsTests : IDisposable
{
    private readonly LauncherDriver ui = new();
    private readonly Library library;
    private readonly Profile source;
    /// <summary>
    /// Only set by InstallGame(start: true); Dispose kills it so no process outlives the test.
    /// </summary>
    private Process? game;

    public ActivityJobsTests()
    {
        library = ui.Library("Bibliothek");
        // The source starts without a Game folder, which is why a clone made before InstallGame
        // fails.
        source = ui.Runtime.CreateProfile(library, "Quelle", "personal", "1.6", "win-x64");
    }

    /// <summary>
    /// Protections still in force, so Dispose can undo them even when an assertion stops a test
    /// halfway.
    /// </summary>
    private readonly List<string> protectedFolders = [];

    public void Dispose()
    {
        game?.Kill();
        game?.WaitForExit();
        // Iterates over a copy because Protect(folder, false) removes the entry from this list.
        foreach (var folder in protectedFolders.ToArray()) Protect(folder, false);
        ui.Dispose();
    }

    /// <summary>
    /// Creates a named pipe; a return value of 0 means success, which the pipe test asserts.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);

    /// <summary>
    /// Makes a folder refuse to take in a moved folder: read-only for a user, immutable for root,
    /// whom a read-only folder does not stop.
    /// </summary>
    private void Protect(string folder, bool on)
    {
        if (on) protectedFolders.Add(folder); else protectedFolders.Remove(folder);
        // The file mode is enough for an ordinary user, but root ignores it, so root gets the
        // immutable attribute instead.
        if (Environment.UserName != "root") { File.SetUnixFileMode(folder, (UnixFileMode)(on ? 0x16d : 0x1ed)); return; }
        using var chattr = Process.Start("chattr", [on ? "+i" : "-i", folder])!;
        chattr.WaitForExit();
        // A chattr failure fails the test at once, because without the attribute the move the test
        // expects to be refused would succeed.
        Assert.Equal(0, chattr.ExitCode);
    }

    private string Game => Path.Combine(ui.Runtime.GetProfileRoot(source), "Game");

    /// <summary>The profile's game folder holds a copy of a native program; started, it is the running game.</summary>
    private void InstallGame(bool start = false)
    {
        Directory.CreateDirectory(Game);
        // A real native program under the game's file name, so the launcher finds an installed
        // game.
        File.Copy("/bin/sleep", Path.Combine(Game, "RimWorldWin64.exe"), true);
        // The argument 120 keeps the copied program running, standing in for a game in play until
        // the test kills it.
        if (start) game = Process.Start(Path.Combine(Game, "RimWorldWin64.exe"), "120");
    }

    /// <summary>
    /// LauncherCurrent yields a task whose result is itself a task, and the double await waits for
    /// both before the test goes on.
    /// </summary>
    private async Task OpenWithBackgroundWork() { ui.Open(); await await ui.LauncherCurrent(); }

    /// <summary>"Eigene Kopie erstellen" on the source's profile page; the job is named "&lt;copy&gt; · Klonen".</summary>
    private async Task Clone(string copy)
    {
        await ui.Page("Modpacks");
        // Filtering the list to "Quelle" makes the following "Details" click refer to the source
        // profile.
        ui.Tree().OfType<TextBox>().Single(t => t.Watermark == "Profile und Modpacks suchen").Text = "Quelle";
        await ui.Click("Details");
        await ui.Click("Eigene Kopie erstellen");
        var dialog = await ui.Dialog("Eigene Kopie erstellen");
        ui.Type(dialog, 0, copy);
        await ui.Click("Kopie erstellen", dialog);
        // Ends on the Activities page with the history open, where the card of the new clone job
        // appears.
        await Activities();
    }

    private async Task Activities()
    {
        await ui.Page("Aktivitäten");
        // Finished activities are listed in the "Verlauf" expander.
        ui.Tree().OfType<Expander>().Single(e => $"{e.Header}".StartsWith("Verlauf")).IsExpanded = true;
    }

    /// <summary>The card's state, shown by its clock once done and in front of its phase before.</summary>
    private bool Is(string job, string state) => ui.Tree(ui.Card(job)).OfType<TextBlock>().Any(t => t.Text == state || t.Text?.StartsWith(state + " · ") == true);

    /// <summary>
    /// The filter box is the one whose items include "Fehler". The short pause gives the list time
    /// to apply the filter before visibility is checked.
    /// </summary>
    private async Task Filter(string choice) { ui.Tree().OfType<ComboBox>().Single(c => c.Items.Contains("Fehler")).SelectedItem = choice; await Task.Delay(300); }

    private bool Listed(string job) => ui.Card(job).IsEffectivelyVisible;

    [AvaloniaFact]
    public async Task ActivityPageFiltersAndActsOnItsCards()
    {
        await OpenWithBackgroundWork();
        // Fails because the source has no game folder yet. Kopie B, cloned after InstallGame,
        // succeeds.
        await Clone("Kopie A");
        await ui.Until(() => Is("Kopie A · Klonen", "Fehlgeschlagen"), "Fehler ohne Spielordner");
        InstallGame();
        await Clone("Kopie B");
        await ui.Until(() => Is("Kopie B · Klonen", "Abgeschlossen"), "Kopie B");
        Assert.True(ui.Shows("Verlauf (1)"));
        await Filter("Fehler");
        Assert.True(Listed("Kopie A · Klonen") && !Listed("Kopie B · Klonen"));
        await Filter("Abgeschlossen");
        Assert.True(!Listed("Kopie A · Klonen") && Listed("Kopie B · Klonen"));
        await Filter("Laufend");
        Assert.True(ui.Shows("Derzeit laufen keine Aktivitäten."));
        await Filter("Alle");
        // Hides only finished cards, so the failed Kopie A stays listed while Kopie B disappears.
        await ui.Click("Abgeschlossene ausblenden");
        await ui.Until(() => !Listed("Kopie B · Klonen") && Listed("Kopie A · Klonen"), "Abgeschlossene ausgeblendet");
        var failed = ui.Card("Kopie A · Klonen");
        await ui.Click("Fehlerdetails anzeigen", failed);
        var details = await ui.Dialog("Fehlerdetails");
        var report = ui.Tree(details).OfType<TextBox>().Single().Text!;
        Assert.Contains("Vorgang: Kopie A · Klonen", report);
        await ui.Click("Schließen", details);
        await ui.Click("Unteraufträge und Details anzeigen", failed);
        await ui.Click("Details kopieren", failed);
        Assert.Contains(report.Trim(), await ui.W.Clipboard!.TryGetTextAsync());
        // The retry succeeds now because the game folder was installed after the first failure.
        await ui.Click("Erneut versuchen", failed);
        await ui.Until(() => Is("Kopie A · Klonen", "Abgeschlossen"), "Wiederholung");
        await ui.Click("Ausblenden", ui.Card("Kopie A · Klonen"));
        await ui.Until(() => !Listed("Kopie A · Klonen"), "ausgeblendet");
        Assert.Equal(3, ui.Runtime.ListProfiles().Count(p => p.Name.StartsWith("Kopie")));
    }

    [AvaloniaFact]
    public async Task NoticeBarReportsTheWholeErrorAndCloses()
    {
        await OpenWithBackgroundWork();
        await Clone("Kopie");
        // The notice bar shows the error in short form, and the "Vorgang:" header appears only in
        // the full report behind "Details".
        await ui.Until(() => ui.Notice.StartsWith("Kopie · Klonen: Fehler:"), "Fehlermeldung");
        Assert.DoesNotContain("Vorgang:", ui.Notice);
        await ui.Click("Details");
        var dialog = await ui.Dialog("Vorgangsdetails");
        var report = ui.Tree(dialog).OfType<TextBox>().Single().Text!;
        Assert.Contains("Vorgang: Kopie · Klonen", report);
        await ui.Click("Bericht kopieren", dialog);
        Assert.Equal(report, await ui.W.Clipboard!.TryGetTextAsync());
        await ui.Click("Schließen", dialog);
        await ui.Click("Schließen");
        // Closing the notice clears its text completely.
        Assert.Equal("", ui.Notice);
    }

    [AvaloniaFact]
    public async Task JobWaitsForTheRunningGameAndStartsWhenItEnds()
    {
        InstallGame(start: true);
        await OpenWithBackgroundWork();
        await Clone("Kopie");
        const string job = "Kopie · Klonen";
        // With the game process running, the clone is deferred instead of started.
        await ui.Until(() => ui.Shows("Nach Spielende fortsetzen · Spiel ist aktiv", ui.Card(job)), "zurückgestellt");
        await ui.Click("Abbrechen", ui.Card(job));
        await ui.Until(() => Is(job, "Abgebrochen"), "abgebrochen");
        // After the pause, the card must still read "Abgebrochen": a cancelled job is not picked
        // up again by itself.
        await Task.Delay(1500);
        Assert.True(Is(job, "Abgebrochen"));
        await ui.Click("Erneut versuchen", ui.Card(job));
        await ui.Until(() => ui.Shows("Nach Spielende fortsetzen", ui.Card(job)), "wieder zurückgestellt");
        // Ending the game is what lets the deferred job continue to a finished, installed copy.
        game!.Kill();
        await game.WaitForExitAsync();
        await ui.Until(() => Is(job, "Abgeschlossen"), "nach Spielende fortgesetzt");
        Assert.Contains(ui.Runtime.ListProfiles(), p => p.Name == "Kopie" && p.InstallationState == "installed");
    }

    [AvaloniaFact]
    public async Task CompactMigrationWaitsWhileTheProfileIsInUseAndFinishesWhenFree()
    {
        // The profile lies in the long "Profiles/<id>" folder of older launchers.
        var compact = ui.Runtime.GetProfileRoot(source);
        // Moves the profile back into the longer legacy layout and rewrites profile.json to match,
        // so the next ListProfiles sees the old path.
        source.Paths.Root = "Profiles/" + source.Id;
        var legacy = Path.Combine(library.RootPath, source.Paths.Root);
        Directory.Move(compact, legacy);
        AtomicJson.Write(Path.Combine(legacy, "profile.json"), source);
        ui.Runtime.ListProfiles();
        const string job = "Profilordner automatisch verkürzen";
        // Holding the lock file exclusively marks the profile as in use; the migration must defer
        // it and leave the legacy folder where it is.
        using (new FileStream(Path.Combine(legacy, ".profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            await OpenWithBackgroundWork();
            await Activities();
            ui.Due("nextCompactMigration");
            await ui.Until(() => ui.Shows("Zurückgestellt · 1 Profile werden später erneut geprüft", ui.Card(job)), "zurückgestellt");
            Assert.True(Directory.Exists(legacy));
        }
        // The lock has been released, so the migration runs again when it is made due. It moves
        // the folder back to its compact name.
        ui.Due("nextCompactMigration");
        await ui.Until(() => Is(job, "Abgeschlossen"), "Migration abgeschlossen");
        Assert.False(Directory.Exists(legacy));
        Assert.Equal("Profiles/" + Path.GetFileName(compact), ui.Runtime.ListProfiles().Single().Paths.Root);
    }

    [AvaloniaFact]
    public async Task CacheMaintenanceRemovesOldPackagesAndLeavesALockedOneForLater()
    {
        using (var http = new HttpClient()) _ = new DownloadCache(http, ui.Cache);
        // Each package is 4096 bytes, so every removed package adds 4 KB to the freed total;
        // eigene.zip has another name and stays.
        string Package(char name) { var path = Path.Combine(ui.Cache, new string(name, 64) + ".pkg"); File.WriteAllBytes(path, new byte[4096]); return path; }
        string old = Package('a'), locked = Package('b'), own = Path.Combine(ui.Cache, "eigene.zip");
        File.WriteAllText(own, "");
        // The open handle keeps the first maintenance pass from removing this package, so it is
        // counted as pending.
        using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            await OpenWithBackgroundWork();
            await ui.Settings("Speicherorte");
            Assert.True(ui.Shows("Automatisch freigegeben: 4 KB · Bereinigung ausstehend: 1 Dateien"));
            Assert.True(!File.Exists(old) && File.Exists(locked));
        }
        ui.Due("nextCacheMaintenance");
        // The total reaches 8 KB: 4 KB from the first pass plus 4 KB for the package freed once
        // its handle is closed.
        await ui.Until(() => ui.Shows("Automatisch freigegeben: 8 KB · Bereinigung ausstehend: 0 Dateien"), "später bereinigt");
        Assert.True(!File.Exists(locked) && File.Exists(own));
    }

    [AvaloniaFact]
    public async Task BlockedActivationIsRetriedOrCancelledFromItsActivity()
    {
        InstallGame();
        await OpenWithBackgroundWork();
        var pipe = Path.Combine(Game, "zz.pipe");
        var profiles = Path.Combine(library.RootPath, "Profiles");
        // The same sequence runs twice. The first block is resolved with a retry, the second with
        // a cancel.
        foreach (var (copy, retry) in new[] { ("Kopie", true), ("Kopie zwei", false) })
        {
            // Copying a named pipe waits for a writer, so the test acts between preparation and activation.
            File.Delete(pipe);
            // The pipe is recreated on each pass because the previous pass replaced it with an
            // ordinary file.
            Assert.Equal(0, mkfifo(pipe, 0x1a4));
            var stamp = File.GetLastWriteTimeUtc(pipe);
            var before = Directory.GetDirectories(profiles);
            await Clone(copy);
            string root = "", next = "";
            // Waits until the new profile folder holds a prepared Game.next copy; root and next
            // are set inside the condition for use below.
            await ui.Until(() => Directory.GetDirectories(profiles).Except(before).SingleOrDefault() is { } found
                && File.Exists(Path.Combine(next = Path.Combine(root = found, ".transaction", "Game.next"), "RimWorldWin64.exe")), "vorbereitet");
            // The move of Game.next into the profile root is now refused, so activation cannot
            // complete.
            Protect(root, true);
            // A file held open in the prepared folder makes the refused move a block at once.
            var held = new FileStream(Path.Combine(next, "gesperrt.txt"), FileMode.Create, FileAccess.Write, FileShare.None);
            // The pipe ends empty and becomes an equal empty file for the second, hashing read.
            await Task.Run(() =>
            {
                // Opening the pipe for writing frees the copy that waits on it, and closing the
                // writer leaves that copy with no data.
                using var writer = new FileStream(pipe, FileMode.Open, FileAccess.Write);
                var empty = Path.Combine(ui.Root, "leer");
                File.WriteAllBytes(empty, []);
                // The empty replacement keeps the pipe's write time, so the later hashing read
                // sees a file equal to what was copied.
                File.SetLastWriteTimeUtc(empty, stamp);
                File.Move(empty, pipe, true);
            }).WaitAsync(TimeSpan.FromSeconds(20));
            var job = copy + " · Klonen";
            await ui.Until(() => ui.Shows("Aktivierung blockiert · Vorbereitung bleibt erhalten", ui.Card(job)), "blockiert");
            await ui.Click("Fehlerdetails anzeigen", ui.Card(job));
            var details = await ui.Dialog("Fehlerdetails");
            var report = ui.Tree(details).OfType<TextBox>().Single().Text;
            // The report names both ends of the refused move: the prepared folder and the Game
            // folder it should replace.
            Assert.Contains("Quelle: " + next, report);
            Assert.Contains("Ziel: " + Path.Combine(root, "Game"), report);
            await ui.Click("Schließen", details);
            Protect(root, false);
            held.Dispose();
            await ui.Click(retry ? "Aktivierung erneut versuchen" : "Abbrechen", ui.Card(job));
            await ui.Until(() => Is(job, retry ? "Abgeschlossen" : "Abgebrochen"), retry ? "fortgesetzt" : "abgebrochen");
            // Only a retry leaves the game in place. In both cases the transaction folder is
            // removed.
            Assert.Equal(retry, File.Exists(Path.Combine(root, "Game", "RimWorldWin64.exe")));
            Assert.False(Directory.Exists(Path.Combine(root, ".transaction")));
        }
    }

    [AvaloniaFact]
    public async Task WindowSizeAndPlaceAreRestoredAtTheNextStart()
    {
        ui.Open();
        (ui.W.Position, ui.W.Width, ui.W.Height) = (new PixelPoint(120, 80), 1200, 760);
        await Task.Delay(100);
        // Maximizing after setting the bounds checks that the normal size and position are still
        // stored alongside the maximized flag.
        ui.W.WindowState = WindowState.Maximized;
        await Task.Delay(100);
        ui.W.Close();
        var prefs = ui.Prefs;
        Assert.Equal((120, 80, 1200d, 760d, true), (prefs.WindowX, prefs.WindowY, prefs.WindowWidth, prefs.WindowHeight, prefs.WindowMaximized));
        ui.Open();
        await Task.Delay(100);
        Assert.Equal((WindowState.Maximized, 1200d, 760d), (ui.W.WindowState, ui.W.Width, ui.W.Height));
        ui.W.WindowState = WindowState.Normal;
        // Leaving the maximized state returns the window to the stored normal position.
        Assert.Equal(new PixelPoint(120, 80), ui.W.Position);
    }
}
