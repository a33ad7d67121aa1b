/*
 * Drives the real launcher window headlessly through its visible German texts to check the
 * settings pages. Each test gets a LauncherDriver with its own temporary state root and a cache
 * path already written into the preferences. Tests open the window, navigate with Page and
 * Settings, find controls by label or card title, type into text boxes and poll with Until. They
 * then check the persisted preferences and libraries on disk through fresh LauncherState and
 * RuntimeService objects. Reflection releases the startup work, which is otherwise gated behind
 * the launcher-update check.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Launcher;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>
/// The launcher window on a state root of the test, driven by its visible texts. Both job files
/// share one collection, so these windows never run side by side.
/// </summary>
internal sealed class LauncherDriver : IDisposable
{
    /// <summary>
    /// Holds both the state root and the cache folder, and Dispose deletes the whole tree.
    /// </summary>
    internal readonly string Root = Directory.CreateTempSubdirectory("rw-jobs-").FullName;
    internal string State => Path.Combine(Root, "state");
    internal string Cache => Path.Combine(Root, "cache");
    internal MainWindow W = null!;

    /// <summary>
    /// Writing the cache path before any window opens keeps every test's downloads inside its temp
    /// root.
    /// </summary>
    internal LauncherDriver() => new LauncherState(State).UpdatePreferences(p => p.CachePath = Cache);

    /// <summary>
    /// W starts as null!, so the null-conditional close also covers tests that never open a window.
    /// </summary>
    public void Dispose() { W?.Close(); Directory.Delete(Root, true); }

    /// <summary>
    /// A new service is built over the same state root on every read, separate from the window's
    /// own objects.
    /// </summary>
    internal RuntimeService Runtime => new(State);
    internal LauncherPreferences Prefs => new LauncherState(State).Preferences;
    /// <summary>
    /// The folder name also serves as the library's display name, which is what Card later looks
    /// up.
    /// </summary>
    internal Library Library(string name) => Runtime.Libraries.Register(Path.Combine(Root, name), name);

    /// <summary>
    /// Closing the previous window first lets a second Open stand in for a launcher restart on the
    /// same state.
    /// </summary>
    internal void Open() { W?.Close(); W = new MainWindow(["--state-root", State]); W.Show(); }

    /// <summary>
    /// Buttons with icons or composed content carry several TextBlocks, and their texts are joined
    /// with spaces into one label.
    /// </summary>
    internal static string Label(Button b) => b.Content is TextBlock t ? t.Text ?? ""
        : string.Join(" ", ((ILogical)b).GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text));

    /// <summary>The controls below scope after a layout pass, which puts templated content in the tree.</summary>
    internal IEnumerable<Visual> Tree(Visual? scope = null)
    {
        (TopLevel.GetTopLevel(scope ?? W) ?? W).UpdateLayout();
        // Without the layout pass, templated parts such as dialog contents would not yet show up
        // among the descendants.
        return (scope ?? W).GetVisualDescendants();
    }

    internal IEnumerable<string> Texts(Visual? scope = null) => Tree(scope).OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");
    internal bool Shows(string part, Visual? scope = null) => Texts(scope).Any(t => t.Contains(part, StringComparison.Ordinal));
    /// <summary>
    /// Single throws unless exactly one OperationNotice border exists; a hidden bar gives an empty
    /// string.
    /// </summary>
    internal string Notice => Tree().OfType<Border>().Single(b => b.Name == "OperationNotice") is { IsVisible: true } bar ? string.Concat(Texts(bar)) : "";
    /// <summary>
    /// Appended to failure messages, so a failed lookup shows the current notice and every visible
    /// text.
    /// </summary>
    string Seen => " · " + Notice + " · " + string.Join(" | ", Texts());

    /// <summary>The panel that carries the given title, e.g. one library or activity card.</summary>
    internal Border Card(string title) => Tree().OfType<TextBlock>().Last(t => t.Text == title).GetVisualAncestors().OfType<Border>().First();

    /// <summary>
    /// When several visible buttons share a label, the last one in tree order is clicked.
    /// </summary>
    internal Task Click(string label, Visual? scope = null) => Click(Tree(scope).OfType<Button>().LastOrDefault(b => b.IsEffectivelyVisible && Label(b) == label)
        ?? throw new InvalidOperationException("Schaltfläche fehlt: " + label + Seen));

    internal static async Task Click(Button button)
    {
        // Lets input raised just before, such as a TextBox's TextChanged, run first.
        await Task.Delay(60);
        // Asserting enablement makes a click on a disabled button fail the test instead of doing
        // nothing.
        Assert.True(button.IsEffectivelyEnabled, Label(button));
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // The second pause gives the click handler time to start before the caller inspects the
        // window.
        await Task.Delay(60);
    }

    internal async Task Until(Func<bool> done, string what, int seconds = 15)
    {
        // Lookups such as Single, First or Last throw InvalidOperationException while an element
        // is still missing, and that counts as not done yet.
        bool Done() { try { return done(); } catch (InvalidOperationException) { return false; } }
        // Polls every 25 ms until the condition holds or the deadline passes.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !Done() && DateTime.UtcNow < end;) await Task.Delay(25);
        // One last check after the loop, so a condition that turns true right at the deadline
        // still passes.
        Assert.True(Done(), "Nicht erreicht: " + what + Seen);
    }

    internal async Task<LauncherDialog> Dialog(string title)
    {
        // Only a visible dialog owned by this window and carrying this exact title counts.
        await Until(() => W.OwnedWindows.OfType<LauncherDialog>().Any(d => d.Title == title && d.IsVisible), title);
        await Task.Delay(60);
        // The latest dialog with that title is returned in case an earlier one is still listed.
        return W.OwnedWindows.OfType<LauncherDialog>().Last(d => d.Title == title);
    }

    /// <summary>
    /// The index counts TextBoxes in visual-tree order within the scope, so 0 is the first field
    /// shown.
    /// </summary>
    internal void Type(Visual scope, int index, string text) => Tree(scope).OfType<TextBox>().ElementAt(index).Text = text;

    /// <summary>
    /// Restricting the search to nav-class buttons avoids clicking a page button with the same
    /// label inside the content.
    /// </summary>
    internal Task Page(string name) => Click(Tree().OfType<Button>().First(b => b.Classes.Contains("nav") && Label(b) == name));

    internal async Task Settings(string category) { await Page("Einstellungen"); await Click(category); }

    /// <summary>
    /// A test cannot serve the launcher-update check (the window asks only its HTTPS origin), so
    /// once the window's own check has settled, its answer "current" is stood in for: the gate
    /// opens and the startup work is released, as CheckLauncherUpdate does. Returns that work.
    /// </summary>
    internal async Task<Task> LauncherCurrent()
    {
        // The field is private and is found by name, so renaming it in MainWindow breaks this only
        // at run time.
        var gate = (LauncherUpdateStartup)Field("startupUpdate").GetValue(W)!;
        // The test waits for the window's own check to finish either way before overriding its
        // result.
        await Until(() => gate.State is LauncherStartupState.Failed or LauncherStartupState.Current, "Launcherprüfung beendet");
        gate.Current();
        // The returned task lets a test wait until the released startup work has finished.
        return (Task)typeof(MainWindow).GetMethod("ReleaseStartupBackgroundWork", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(W, null)!;
    }

    /// <summary>Stands in for the minute the window waits between two runs of a maintenance.</summary>
    internal void Due(string next) => Field(next).SetValue(W, DateTimeOffset.MinValue);

    /// <summary>
    /// GetField returns null for an unknown name, which then fails at its first use.
    /// </summary>
    static FieldInfo Field(string name) => typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
}

/// <summary>
/// Both job test classes join this collection, so xUnit runs them one after another, never in
/// parallel.
/// </summary>
[CollectionDefinition("LauncherWindowJobs")]
public sealed class LauncherWindowJobs;

[Collection("LauncherWindowJobs")]
public sealed class SettingsJobsTests : IDisposable
{
    /// <summary>
    /// A new driver, and so a new temp root, for every test.
    /// </summary>
    private readonly LauncherDriver ui = new();
    public void Dispose() => ui.Dispose();

    [AvaloniaFact]
    public async Task FirstRunSetupRegistersLibraryAndCache()
    {
        ui.Open();
        // With no library registered, the setup dialog is expected to appear once the startup work
        // is released.
        var release = await ui.LauncherCurrent();
        var dialog = await ui.Dialog("Speicherorte einrichten");
        string library = Path.Combine(ui.Root, "Bibliothek"), cache = Path.Combine(ui.Root, "Downloads");
        ui.Type(dialog, 0, library);
        ui.Type(dialog, 1, cache);
        await ui.Click("Bibliothek einrichten", dialog);
        // Waiting for the startup work ensures registration has finished before the on-disk state
        // is read.
        await release;
        Assert.Equal(library, Assert.Single(ui.Runtime.Libraries.List()).RootPath);
        // The marker file in the library root is what identifies the folder as a library.
        Assert.True(File.Exists(Path.Combine(library, ".telsatec-library.json")));
        Assert.Equal(cache, ui.Prefs.CachePath);
        ui.Open();
        await ui.Settings("Speicherorte");
        Assert.True(ui.Shows(cache) && ui.Shows(library));
        // After the restart, no setup dialog may reappear, because a library now exists.
        Assert.Empty(ui.W.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task SetupRefusesAPlaceInsideALibraryAndTheHomeFolder()
    {
        var existing = ui.Library("Erste");
        ui.Open();
        await ui.Settings("Speicherorte");
        await ui.Click("Bibliothek hinzufügen");
        var dialog = await ui.Dialog("Speicherorte einrichten");
        // A folder inside an existing library and the user's home folder are both refused, each
        // with its own message, while the dialog stays open.
        foreach (var (refused, message) in new[] { (Path.Combine(existing.RootPath, "Innen"), "nicht ineinander"), (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Benutzerordner") })
        {
            ui.Type(dialog, 0, refused);
            await ui.Click("Bibliothek einrichten", dialog);
            await ui.Until(() => ui.Shows(message, dialog), message);
            Assert.True(dialog.IsVisible);
        }
        Assert.Single(ui.Runtime.Libraries.List());
        // Refusal must not create the requested folder.
        Assert.False(Directory.Exists(Path.Combine(existing.RootPath, "Innen")));
        // The cache path from the constructor stays unchanged.
        Assert.Equal(ui.Cache, ui.Prefs.CachePath);
    }

    [AvaloniaFact]
    public async Task LibraryCardShowsStatusCopiesAndMeasures()
    {
        var library = ui.Library("Bibliothek");
        ui.Runtime.CreateProfile(library, "Kolonie", "personal", "1.6", "win-x64");
        ui.Open();
        await ui.Settings("Speicherorte");
        var card = ui.Card("Bibliothek");
        // The status line is filled in asynchronously, so the test waits for it; the profile
        // created above is counted.
        await ui.Until(() => ui.Shows("Verbunden · 1 Profile · 0 Spielbasen", card), "Statuszeile");
        await ui.Click("Bibliothekspfad kopieren", card);
        Assert.Equal(library.RootPath, await ui.W.Clipboard!.TryGetTextAsync());
        await ui.Click("Speicherbelegung ermitteln", card);
        await ui.Until(() => ui.Shows(" belegt · ", card), "Speicherbelegung");
        // With the folder deleted, opening it must report a disconnected or missing library
        // instead of failing silently.
        Directory.Delete(library.RootPath, true);
        await ui.Click("Bibliotheksordner öffnen", card);
        Assert.Contains("nicht verbunden oder nicht vorhanden", ui.Notice);
    }

    [AvaloniaFact]
    public async Task LibraryIsRemovedKeepingFilesOrDeletedByItsNameAlsoAfterAnInterruption()
    {
        var alpha = ui.Library("Alpha");
        var beta = ui.Library("Beta");
        Directory.CreateDirectory(Path.Combine(beta.RootPath, "Profiles", "abcd"));
        File.WriteAllText(Path.Combine(beta.RootPath, "Profiles", "abcd", "rest.txt"), "");
        // A deletion of Beta stopped after its journal was written.
        AtomicJson.Write(Path.Combine(ui.State, "library-removal-" + beta.Id + ".json"), new LibraryRemovalJournal { Library = beta, Files = ["Profiles/abcd/rest.txt"], Directories = ["Profiles/abcd", "Profiles"] });
        ui.Open();
        await ui.Settings("Speicherorte");
        await ui.Click("Vollständig löschen …", ui.Card("Alpha"));
        var dialog = await ui.Dialog("Bibliothek vollständig löschen");
        // The lowercase name must be refused, so confirmation needs the exact library name.
        ui.Type(dialog, 0, "alpha");
        await ui.Click("Bibliothek unwiderruflich löschen", dialog);
        await ui.Until(() => ui.Shows("vollständige Bibliotheksname", dialog), "Namensprüfung");
        await ui.Click("Abbrechen", dialog);
        await ui.Click("Aus Launcher entfernen", ui.Card("Alpha"));
        await ui.Click("Aus Launcher entfernen", await ui.Dialog("Bibliothek aus Launcher entfernen"));
        await ui.Until(() => ui.Runtime.Libraries.List().All(l => l.Id != alpha.Id), "Alpha entfernt");
        // Removing a library from the launcher keeps its files, including the marker.
        Assert.True(File.Exists(Path.Combine(alpha.RootPath, ".telsatec-library.json")));
        var card = ui.Card("Beta");
        Assert.True(ui.Shows("Löschung unterbrochen", card));
        await ui.Click("Löschung fortsetzen …", card);
        dialog = await ui.Dialog("Bibliothek vollständig löschen");
        ui.Type(dialog, 0, "Beta");
        await ui.Click("Bibliothek unwiderruflich löschen", dialog);
        // Resuming deletes the files and folders listed in the journal together with the library
        // root.
        await ui.Until(() => !Directory.Exists(beta.RootPath), "Beta gelöscht");
        Assert.Empty(ui.Runtime.Libraries.List());
        // The journal must be gone once the deletion has completed.
        Assert.Empty(Directory.GetFiles(ui.State, "library-removal-*"));
    }

    [AvaloniaFact]
    public async Task CacheCleanupRemovesPackagesOnly()
    {
        // Only constructing the cache matters here; the client and the cache object are dropped
        // right away.
        using (var http = new HttpClient()) _ = new DownloadCache(http, ui.Cache);
        // Only the name of 64 characters ending in .pkg is expected to count as a removable
        // package; the own zip and the .pkg.partial file must survive.
        string package = Path.Combine(ui.Cache, new string('a', 64) + ".pkg"), own = Path.Combine(ui.Cache, "eigene.zip"), partial = Path.Combine(ui.Cache, new string('b', 64) + ".pkg.partial");
        foreach (var file in new[] { package, own, partial }) File.WriteAllBytes(file, new byte[2048]);
        ui.Open();
        await ui.Settings("Speicherorte");
        Assert.True(ui.Shows(ui.Cache));
        await ui.Click("Cache bereinigen");
        await ui.Click("Cache bereinigen", await ui.Dialog("Downloadcache bereinigen"));
        // Only the package's 2048 bytes are removed, which the notice reports as 2 KB.
        await ui.Until(() => ui.Notice.Contains("2 KB aus dem ungenutzten Cache entfernt"), "Bereinigung");
        Assert.False(File.Exists(package));
        Assert.True(File.Exists(own) && File.Exists(partial));
    }

    [AvaloniaFact]
    public async Task PlayerNameIsCheckedAndKept()
    {
        ui.Open();
        await ui.Settings("Multiplayer");
        // A name of only spaces and one with a bell character are both refused with the same
        // notice.
        foreach (var refused in new[] { "   ", "Kolonist\u0007" })
        {
            ui.Type(ui.W, 0, refused);
            await ui.Click("Speichern");
            Assert.Contains("Bitte einen Spielernamen ohne Steuerzeichen", ui.Notice);
        }
        // Refused saves must leave the stored player name empty.
        Assert.Equal("", ui.Prefs.PlayerName);
        ui.Type(ui.W, 0, "  Siedlerin ");
        await ui.Click("Speichern");
        // Surrounding spaces are trimmed before saving.
        Assert.Equal("Siedlerin", ui.Prefs.PlayerName);
        ui.Open();
        await ui.Settings("Multiplayer");
        Assert.Equal("Siedlerin", ui.Tree().OfType<TextBox>().First().Text);
    }

    [AvaloniaFact]
    public async Task ServersAreAddedEditedAndRemovedWhileCentralOnesStayHidden()
    {
        ui.Open();
        await ui.Settings("Multiplayer");
        await ui.Click("Server hinzufügen");
        var dialog = await ui.Dialog("Server hinzufügen");
        ui.Type(dialog, 0, "Eigener");
        ui.Type(dialog, 1, "user@eigen.example");
        await ui.Click("Speichern", dialog);
        // A host with user info is refused and the dialog stays open, so the same dialog is
        // corrected and saved again.
        await ui.Until(() => ui.Shows("gültigen Host", dialog), "Hostprüfung");
        ui.Type(dialog, 1, "eigen.example");
        await ui.Click("Speichern", dialog);
        // No port was typed, so the new server is listed with 30502.
        await ui.Until(() => ui.Shows("eigen.example:30502"), "neuer Server");
        await ui.Click("Server bearbeiten", ui.Card("HOST-A"));
        dialog = await ui.Dialog("Server bearbeiten");
        ui.Type(dialog, 0, "Mein Host A");
        await ui.Click("Speichern", dialog);
        await ui.Click("Server entfernen", ui.Card("HOST-B"));
        await ui.Click("Bestätigen", await ui.Dialog("Server entfernen"));
        await ui.Until(() => !ui.Shows("HOST-B"), "HOST-B entfernt");
        // The next catalog refresh merges the central list again.
        new LauncherState(ui.State).MergeServerDirectory(new ServerDirectory());
        ui.Open();
        await ui.Settings("Multiplayer");
        Assert.True(ui.Shows("Mein Host A") && ui.Shows("Eigener") && !ui.Shows("HOST-B") && !ui.Shows("HOST-A"));
        var prefs = ui.Prefs;
        // Cards are found by the shown titles HOST-A and HOST-B, while the stored lists use the
        // ids host-a and host-b.
        Assert.Equal(["host-b"], prefs.HiddenServerIds);
        Assert.Contains("host-a", prefs.ServerOverrideIds);
        // Hiding a server keeps it in the stored central list.
        Assert.Contains(prefs.CentralServers, s => s.Id == "host-b");
    }

    [AvaloniaFact]
    public async Task GlobalGameSettingsAreSavedOrDiscarded()
    {
        ui.Open();
        await ui.Settings("Spielkonfiguration");
        await ui.Until(() => ui.Shows("Fenstermodus"), "Spielkonfiguration geladen");
        // Returns the ComboBoxes of one settings card in tree order.
        ComboBox[] Row(string title) => ui.Tree(ui.Card(title)).OfType<ComboBox>().ToArray();
        Row("Fenstermodus")[0].SelectedIndex = 0;
        Row("Fenstermodus")[1].SelectedIndex = 1;
        await ui.Click("Speichern");
        await ui.Until(() => ui.Shows("Gespeichert · gilt beim nächsten Spielstart."), "gespeichert");
        Row("UI-Skalierung")[0].SelectedIndex = 0;
        await ui.Click("Verwerfen");
        // Discard restores the saved selection, index 1, in place of the unsaved change.
        Assert.Equal(1, Row("UI-Skalierung")[0].SelectedIndex);
        var fields = ui.Prefs.GameSettings.Fields;
        // The fullscreen choices saved above are expected to be stored as mode value with the text
        // true.
        Assert.Equal(new GameSetting("value", "true"), fields["fullscreen"]);
        Assert.Equal("game", fields["scale"].Mode);
        ui.Open();
        await ui.Settings("Spielkonfiguration");
        await ui.Until(() => ui.Shows("Fenstermodus"), "Spielkonfiguration nach Neustart");
        // After a restart, both selections of the fullscreen row are restored.
        Assert.Equal([0, 1], Row("Fenstermodus").Select(c => c.SelectedIndex));
    }

    [AvaloniaFact]
    public async Task GeneralAndBackupPreferencesAreKept()
    {
        new LauncherState(ui.State).UpdatePreferences(p => p.SessionRetention = 9);
        ui.Open();
        await ui.Settings("Allgemein");
        ui.Tree().OfType<CheckBox>().Single().IsChecked = false;
        // Plain HTTP and an address with user info are both refused as catalog addresses.
        foreach (var refused in new[] { "http://katalog.example/", "https://nutzer@katalog.example/" })
        {
            ui.Type(ui.W, 0, refused);
            await ui.Click("Speichern");
            Assert.Contains("gültige HTTPS-Adresse", ui.Notice);
        }
        // The refused saves must also leave the cleared checkbox unsaved.
        Assert.True(ui.Prefs.MinimizeOnPlay);
        ui.Type(ui.W, 0, "https://katalog.example/");
        await ui.Click("Speichern");
        await ui.Settings("Sicherungen & Logs");
        var numbers = ui.Tree().OfType<NumericUpDown>().ToArray();
        Assert.Equal(5, numbers[1].Value);
        ui.Tree().OfType<CheckBox>().Single().IsChecked = false;
        numbers[0].Value = 7;
        numbers[1].Value = 2;
        await ui.Click("Speichern");
        var prefs = ui.Prefs;
        // All five values are compared in one tuple so that a mismatch shows them together.
        Assert.Equal((false, "https://katalog.example/", false, 7, 2), (prefs.MinimizeOnPlay, prefs.CatalogUrl, prefs.AutomaticBackups, prefs.BackupRetention, prefs.SessionRetention));
        ui.Open();
        await ui.Settings("Allgemein");
        Assert.Equal("https://katalog.example/", ui.Tree().OfType<TextBox>().First().Text);
        Assert.False(ui.Tree().OfType<CheckBox>().Single().IsChecked);
        await ui.Settings("Sicherungen & Logs");
        // NumericUpDown values are decimals, hence the literals 7m and 2m.
        Assert.Equal([7m, 2m], ui.Tree().OfType<NumericUpDown>().Select(n => n.Value));
    }
}
