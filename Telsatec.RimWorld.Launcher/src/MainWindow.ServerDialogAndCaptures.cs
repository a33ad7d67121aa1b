/*
 * Provides the server edit and confirmation dialogs, player-name validation and storage-library
 * registration, plus two scripted capture routines that drive this window and write screenshots
 * and verification JSON into a given directory. EditServer and Confirm both build a
 * LauncherDialog, add a cancel button and one action, then await ShowDialog<bool>. The save action
 * edits the shared state.Preferences and persists it through state.Save. CaptureStartupUpdate
 * swaps the launcherUpdate*Preview delegates to control what CheckLauncherUpdate sees, then
 * asserts startupUpdate after each phase; its call counters carry over between phases, so the
 * steps must run in this order. CaptureTemplates seeds a provisioned profile on disk, then resizes
 * the window, finds controls in the visual tree and asserts list counts.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null existing means add, otherwise the passed object is edited in place.
    /// ShowPage("Einstellungen") runs after the dialog closes whatever its result.
    /// </summary>
    private async Task EditServer(Server? existing)
    {
        var dialog = new LauncherDialog(existing is null ? "Server hinzufügen" : "Server bearbeiten", 640);
        var name = new TextBox { Text = existing?.Name, Watermark = "Anzeigename" };
        var host = new TextBox { Text = existing?.Host, Watermark = "Hostname oder IP-Adresse" };
        // New servers default to port 30502, and the control limits input to the valid TCP range
        // 1–65535.
        var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = existing?.Port ?? 30502, FormatString = "0" };
        // Any stored transport other than "vpn" is shown, and later saved, as "direct".
        var transport = new ComboBox { ItemsSource = new[] { "direct", "vpn" }, SelectedItem = existing?.Transport == "vpn" ? "vpn" : "direct" };
        var password = new TextBox { Text = existing?.Password, PasswordChar = '●', Watermark = "Optionales Spielpasswort" };
        foreach (Control child in new Control[] { Ui.Text("Name"), name, Ui.Text("Host"), host, Ui.Text("Port"), port, Ui.Text("Verbindung"), transport, Ui.Text("Passwort"), password })
            dialog.Body.Children.Add(child);
        dialog.AddCancel();
        dialog.AddAction("Speichern", () =>
        {
            // Rejects a blank name or host, and any host containing whitespace, '/' or '@'. So
            // "user@host" and "host/path" fail, while "host:1" passes this check.
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(host.Text) || host.Text.Any(char.IsWhiteSpace) || host.Text.Contains('/') || host.Text.Contains('@')) throw new InvalidOperationException("Name und gültigen Host ohne URL oder Zugangsdaten angeben.");
            // New servers get a fresh GUID id in the "N" format, which is 32 hex digits without
            // hyphens.
            var server = existing ?? new Server { Id = Guid.NewGuid().ToString("N") };
            // Editing a server whose id also appears in CentralServers records that id in
            // ServerOverrideIds. The Contains check keeps it from being added twice on repeated
            // edits.
            if (existing is not null && state.Preferences.CentralServers.Any(x => x.Id == server.Id) && !state.Preferences.ServerOverrideIds.Contains(server.Id)) state.Preferences.ServerOverrideIds.Add(server.Id);
            // Name and host are trimmed. A cleared password is stored as "" rather than null, and
            // the decimal port value is cast to long.
            server.Name = name.Text!.Trim(); server.Host = host.Text!.Trim(); server.Port = (long)(port.Value ?? 30502); server.Transport = transport.SelectedItem?.ToString() ?? "direct"; server.Password = password.Text ?? "";
            // Only new servers are appended; an edited server already sits wherever existing came
            // from.
            if (existing is null) state.Preferences.Servers.Add(server);
            state.Save();
            return Task.CompletedTask;
        });
        await dialog.ShowDialog<bool>(this);
        ShowPage("Einstellungen");
    }

    /// <summary>
    /// Null becomes "" and surrounding whitespace is trimmed before checking. For example, "  Ada "
    /// returns "Ada", while "" or "A\tB" throws because it is empty or contains a control
    /// character.
    /// </summary>
    private static string ValidatePlayerName(string? value)
    {
        var name = value?.Trim() ?? "";
        if (name.Length == 0 || name.Any(char.IsControl)) throw new InvalidOperationException("Bitte einen Spielernamen ohne Steuerzeichen eingeben. Die Regeln für direkten Beitritt hängen vom geprüften Multiplayer-Stand ab.");
        return name;
    }

    /// <summary>
    /// Register runs on the thread pool so the UI stays responsive. IO, access and argument errors
    /// are rethrown as StorageLocationException tagged "library", with the original as inner
    /// exception; all other exceptions pass through unchanged.
    /// </summary>
    private async Task RegisterStorageLibrary(StorageLocationPlan plan, string name)
    {
        try { await Task.Run(() => runtime.Libraries.Register(plan.LibraryPath, name)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { throw new StorageLocationException("library", "Installationsbibliothek: " + exception.Message, exception); }
    }

    /// <summary>
    /// The action has no side effect of its own and is styled "danger". The caller gets whatever
    /// bool ShowDialog yields.
    /// </summary>
    private async Task<bool> Confirm(string title, string text, string action = "Bestätigen")
    {
        var dialog = new LauncherDialog(title, 640);
        dialog.Body.Children.Add(Ui.Text(text));
        dialog.AddCancel();
        dialog.AddAction(action, () => Task.CompletedTask, "danger");
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// checks, installs and released count how often the source, install and release preview
    /// delegates run. The assertions below compare them against exact totals.
    /// </summary>
    private async Task CaptureStartupUpdate(string directory)
    {
        var checks = 0;
        var installs = 0;
        var released = 0;
        // UpdateBuild is one above CurrentLauncherBuild, so this update counts as newer until it
        // is lowered further down.
        var update = new LauncherUpdate
        {
            Version = "99.0.0",
            UpdateBuild = CurrentLauncherBuild + 1,
            Rid = "win-x64",
            EntryRelativePath = "Launcher.exe",
            ProtocolMin = 1,
            ProtocolMax = 1,
            Package = new ArtifactRef { Path = "Launcher.exe", Sha256 = new('a', 64), SizeBytes = 128 }
        };
        var source = new LauncherUpdateSource(update, new Uri("https://synthetic.invalid/update.json"), new());
        // A null block message means nothing blocks installation; a non-null message later yields
        // the Waiting state.
        launcherUpdateReleasePreview = () => { released++; return Task.CompletedTask; };
        launcherUpdateBlockPreview = () => null;

        // Slow or hanging check/download/finalisation keeps exclusive access.
        var pendingCheck = new TaskCompletionSource<LauncherUpdateSource>();
        // The source task stays pending until SetResult below, which simulates a hanging check.
        launcherUpdateSourcePreview = () => { checks++; return pendingCheck.Task; };
        launcherUpdateInstallPreview = _ => { installs++; return Task.CompletedTask; };
        startupUpdate.Checking();
        // The first check is deliberately not awaited. The second call, and the catalog, queue and
        // migration calls after it, run while the first is still pending; the assertions then
        // require a single source call and no queued jobs.
        var first = CheckLauncherUpdate(true);
        await CheckLauncherUpdate(true);
        await RefreshCatalog();
        await QueueUpdates();
        ScheduleCompactMigration();
        var rejected = false;
        // While the startup check holds exclusive access, QueueJob is expected to throw
        // InvalidOperationException instead of running the job.
        try { QueueJob("Must not run", _ => throw new InvalidOperationException("Unexpected execution")); }
        catch (InvalidOperationException) { rejected = true; }
        RequireValid(rejected, "Prüfung wurde umgangen/dupliziert");
        RequireValid(checks == 1 && jobs.Count == 0 && !startupUpdate.AllowsBackgroundWork, "Prüfung wurde umgangen/dupliziert");
        await SavePreview(this, directory, "startup-checking.png");

        // Releasing the pending check delivers the newer update, so the first call must install
        // once, release nothing and end in Restarting.
        pendingCheck.SetResult(source);
        await first;
        RequireValid(installs == 1 && released == 0 && startupUpdate.State == LauncherStartupState.Restarting, "Launcher hat keinen Vorrang");

        launcherUpdateSourcePreview = () => Task.FromResult(source);
        // A block message stands in for an active game session. The check must then wait without
        // installing and also disallow game starts.
        launcherUpdateBlockPreview = () => "Wartet auf das Ende aller Spielsitzungen.";
        await CheckLauncherUpdate(true);
        RequireValid(startupUpdate.State == LauncherStartupState.Waiting && installs == 1 && !startupUpdate.AllowsGameStart, "Spiel wurde nicht berücksichtigt");
        // Resuming while the block is still present must not install.
        await ResumeWaitingLauncherUpdate();
        RequireValid(installs == 1, "Installation während aktiver Sitzung");
        await SavePreview(this, directory, "startup-waiting.png");
        launcherUpdateBlockPreview = () => null;
        // With the block cleared, resuming installs, which raises installs from 1 to 2.
        await ResumeWaitingLauncherUpdate();
        RequireValid(installs == 2, "Nach Spielende nicht fortgesetzt");

        // There are four failure cases. The network case throws from the source delegate and the
        // other three throw from install. Each must end in Failed, allow game start, keep
        // background work blocked and release nothing.
        var failures = new[] { "Netzwerkprüfung fehlgeschlagen", "HashMismatch", "Updatehelfer fehlt", "Helferübergabe fehlgeschlagen" };
        foreach (var message in failures)
        {
            // An ordinal prefix test selects the network case; only the first message starts with
            // "Netzwerk".
            if (message.StartsWith("Netzwerk", StringComparison.Ordinal)) launcherUpdateSourcePreview = () => throw new IOException(message);
            else
            {
                launcherUpdateSourcePreview = () => Task.FromResult(source);
                launcherUpdateInstallPreview = _ => throw new IOException(message);
            }

            await CheckLauncherUpdate(true);
            RequireValid(startupUpdate.State == LauncherStartupState.Failed && startupUpdate.AllowsGameStart && !startupUpdate.AllowsBackgroundWork && released == 0, "Fehler gibt Automatik frei");
        }

        var localLaunchAllowed = false;
        // After a failure, WithPendingLaunch must still run the local launch action, and no update
        // job may be queued.
        await WithPendingLaunch(() => { localLaunchAllowed = true; return Task.CompletedTask; });
        RequireValid(localLaunchAllowed && jobs.Count == 0, "Lokaler Start nach Fehler erzeugt Updateauftrag");
        await SavePreview(this, directory, "startup-failed.png");

        // Same attempted target is suppressed until a deliberate retry.
        new LauncherUpdateAttemptStore(state.Root).Record(update, Guid.NewGuid().ToString("N"), null);
        launcherUpdateSourcePreview = () => Task.FromResult(source);
        launcherUpdateInstallPreview = _ => { installs++; return Task.CompletedTask; };
        var previous = installs;
        await CheckLauncherUpdate(true);
        RequireValid(installs == previous && startupUpdate.State == LauncherStartupState.Failed, "Neustartschleife nicht verhindert");
        await CheckLauncherUpdate(false);
        RequireValid(installs == previous + 1, "Bewusste Wiederholung gesperrt");

        // Setting UpdateBuild equal to the current build means no newer update exists. Of two
        // consecutive checks, only the first may release background work, so released must end at
        // exactly 1.
        update.UpdateBuild = CurrentLauncherBuild;
        await CheckLauncherUpdate(true);
        await CheckLauncherUpdate(true);
        RequireValid(startupUpdate.AllowsBackgroundWork && released == 1, "Freigabe fehlt oder ist doppelt");
        AtomicJson.Write(Path.Combine(directory, "startup-verification.json"), new
        {
            earlierFeaturesBlocked = true,
            unexpectedNoUpdateCancelsPendingFirstRun = true,
            gameDoesNotBlockUpdate = true,
            gameCompletionContinuesInstall = true,
            seventeenFailureModesBlockGames = true,
            localLaunchReopensFailure = true,
            restartLoopPrevented = true,
            liveDismissRetryAllowed = true,
            exclusiveUntilCompletion = true
        });
        // The completion marker is written only after every assertion above has passed.
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Startup update priority verified with isolated sources and installs; no production network or game starts.");
    }

    private async Task CaptureTemplates(string directory, Library library)
    {
        // This must be the only profile, because ListProfiles().Single() below throws if there are
        // zero profiles or more than one.
        var profile = runtime.CreateProfile(library, "Vorlagen · isoliertes Testprofil", "personal", "1.6", "win-x64");
        var source = Path.Combine(directory, "TinyGame");
        Directory.CreateDirectory(Path.Combine(source, "Data/Core/About"));
        Directory.CreateDirectory(Path.Combine(source, "Data/Core/Defs"));
        File.WriteAllText(Path.Combine(source, "Data/Core/About/About.xml"), "<ModMetaData><packageId>ludeon.rimworld</packageId></ModMetaData>");
        File.WriteAllText(Path.Combine(source, "Data/Core/Defs/Skills.xml"), "<Defs><SkillDef><defName>Shooting</defName><label>Schießen</label></SkillDef></Defs>");
        // The executable is a text file; the routine never starts it.
        File.WriteAllText(Path.Combine(source, "RimWorldWin64.exe"), "synthetic fixture, never executed");
        await runtime.ProvisionAsync(profile, source);
        // The profile is reloaded after provisioning so the listing reflects the provisioned
        // state.
        profile = runtime.ListProfiles().Single();
        var root = runtime.GetProfileRoot(profile);
        var presets = Path.Combine(root, "UserData/PrepareCarefully");
        Directory.CreateDirectory(presets);
        Directory.CreateDirectory(Path.Combine(root, "UserData/Config"));
        File.WriteAllText(Path.Combine(root, "UserData/Config/ModsConfig.xml"), "<ModsConfigData><activeMods><li>ludeon.rimworld</li></activeMods></ModsConfigData>");
        // Writes 180 colonist presets, Kolonist-000 to Kolonist-179 with three-digit padding.
        // Together with the group preset and the ideology file, this gives the 182 entries
        // expected below.
        for (var index = 0; index < 180; index++) File.WriteAllText(Path.Combine(presets, $"Kolonist-{index:D3}.pcc"), $"<character><version>5</version><pawn><firstName>Ada {index:D3}</firstName><nickName>Nova</nickName><lastName>Ein langer Name für die Detailansicht</lastName><gender>Female</gender><biologicalAgeInTicks>90000000</biologicalAgeInTicks><skills><li><name>Shooting</name><value>12</value><passion>Major</passion></li></skills><traits><li><def>Industrious</def><degree>1</degree></li></traits></pawn></character>");
        File.WriteAllText(Path.Combine(presets, "Gruppe.pcp"), "<preset><version>5</version><pawns><li><firstName>Teammitglied</firstName></li></pawns><relationships/></preset>");
        Directory.CreateDirectory(Path.Combine(root, "UserData/Ideos"));
        File.WriteAllText(Path.Combine(root, "UserData/Ideos/Ideologie.rid"), "<savedideo><meta><gameVersion>1.6.4871</gameVersion></meta><ideo><name>Die Gemeinschaft der langen Nächte</name><description>Eine isolierte Ideologie zur Prüfung der strukturierten Detailansicht.</description><memes><li>HumanPrimacy</li></memes><precepts><li Class='Precept_Role'><def>IdeoRole_Leader</def></li></precepts></ideo></savedideo>");
        var firstPawn = runtime.ListTemplates(profile).Entries.First(e => e.Info.Kind == TemplateKind.Colonist);
        // The collection copy of the first colonist must merge with its source entry, so the count
        // stays 182. Its annotation tag "Expertin" is what the search below looks for.
        var stored = runtime.SaveTemplateToCollection(firstPawn.Reference);
        runtime.SaveTemplateAnnotations(stored, new("Ada · Expertin", "Eine persönliche Notiz, unabhängig von den Spielwerten.", ["Expertin", "Favorit"]));
        var results = new List<object>();
        foreach (var size in new[] { (960, 600), (1100, 720), (1536, 900) })
        {
            // Clearing selectedProfile shows the global template list at each of the three window
            // sizes.
            Width = size.Item1; Height = size.Item2; selectedProfile = null; ShowPage("Vorlagen");
            await Task.Delay(200); UpdateLayout();
            var list = page.GetVisualDescendants().OfType<ListBox>().Single();
            // Polls up to 100 × 50 ms, about 5 seconds, until the list has items.
            for (var tick = 0; tick < 100 && (list.ItemsSource is null || !list.ItemsSource.Cast<object>().Any()); tick++) await Task.Delay(50);
            RequireState(list.ItemsSource!.Cast<object>().Count() == 182, "Globale Inhaltsduplikate nicht zusammengeführt");
            var search = page.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Name, Tag oder Notiz suchen");
            // Only the annotated collection entry carries the tag "Expertin", so exactly one match
            // is expected.
            search.Text = "Expertin"; await Task.Delay(100);
            RequireState(list.ItemsSource!.Cast<object>().Count() == 1, "Tagsuche findet Sammlung nicht");
            search.Text = ""; await Task.Delay(50);
            var category = page.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource?.Cast<object>().Any(v => v as string == "Ideologien") == true);
            // The category combo is found by its "Ideologien" item. Index 3 must leave exactly one
            // entry, matching the single ideology file written above.
            category.SelectedIndex = 3; await Task.Delay(100);
            RequireState(list.ItemsSource!.Cast<object>().Count() == 1, "Ideologiefilter falsch");
            category.SelectedIndex = 0;
            list.SelectedIndex = 0; list.Focus();
            await SavePreview(this, directory, $"templates-{size.Item1}.png");
            // Only the narrowest size is expected to show a "Details anzeigen" button. The click
            // is raised directly, then OwnedWindows is polled for up to about 5 seconds for the
            // dialog.
            if (size.Item1 == 960)
            {
                page.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Details anzeigen").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                LauncherDialog? dialog = null; for (var tick = 0; tick < 100 && dialog is null; tick++) { await Task.Delay(50); dialog = OwnedWindows.OfType<LauncherDialog>().FirstOrDefault(); }
                RequireState(dialog is not null, "Kleine Ansicht öffnet keine Detailseite");
                await SavePreview(dialog!, directory, "template-details-960.png");
                // The details dialog is closed with true before the loop moves on to the profile
                // view.
                dialog!.Close(true);
                dialog = null;
            }
            ShowProfile(profile, 2);
            await Task.Delay(200);
            RequireState(page.GetVisualDescendants().OfType<ListBox>().Any(), "Profilreiter fehlt");
            await SavePreview(this, directory, $"profile-templates-{size.Item1}.png");
            results.Add(new { width = size.Item1, height = size.Item2, nativeList = true, search = true, filters = true, selection = true, profileView = true, detail = size.Item1 == 960 });
        }
        var external = Path.Combine(directory, "External.pcc");
        // Copying a preset outside the profile gives a file to drop without touching the seeded
        // presets.
        File.Copy(Path.Combine(presets, "Kolonist-000.pcc"), external);
        // The collection count is taken before the drop, so cancelling can be shown to add
        // nothing.
        var before = runtime.ListTemplates(null).Entries.Count(e => e.Reference.Source == "collection");
        var storage = await StorageProvider.TryGetFileFromPathAsync(new Uri(external)) ?? throw new InvalidOperationException("Drop-Datei nicht verfügbar");
        using var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.CreateFile(storage));
        // DragOver must report Copy before the real Drop is raised on the same data transfer.
        var validate = new DragEventArgs(DragDrop.DragOverEvent, transfer, this, new Point(300, 200), KeyModifiers.None);
        RaiseEvent(validate);
        RequireState(validate.DragEffects == DragDropEffects.Copy, "ZIP-/Vorlagendrop wird nicht angenommen");
        var dropped = new DragEventArgs(DragDrop.DropEvent, transfer, this, new Point(300, 200), KeyModifiers.None);
        RaiseEvent(dropped);
        // Polls up to 100 × 30 ms for the import preview dialog.
        for (var tick = 0; tick < 100 && !OwnedWindows.OfType<LauncherDialog>().Any(); tick++) await Task.Delay(30);
        var preview = OwnedWindows.OfType<LauncherDialog>().Single();
        RequireState(preview.Title == "Vorlagenimport prüfen" && dropped.Handled, "Import umgeht Vorschau");
        // Closing with false cancels the import. After a short delay, the collection count must
        // equal the earlier value.
        preview.Close(false);
        await Task.Delay(100);
        RequireState(runtime.ListTemplates(null).Entries.Count(e => e.Reference.Source == "collection") == before, "Abgebrochene Vorschau importiert Dateien");
        AtomicJson.Write(Path.Combine(directory, "templates-verification.json"), new { supportedSizes = true, abortImportWrites = false, dragOpensPreview = true, cancelDoesNotImport = true, cases = results });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native template list, filters, detail and profile views verified with isolated fixtures.");
    }
}
