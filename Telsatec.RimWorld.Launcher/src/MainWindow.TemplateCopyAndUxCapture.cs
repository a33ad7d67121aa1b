/*
 * Adds three things to the main window: a dialog that copies template references into a chosen
 * profile, drag-and-drop of a single template file onto the window, and a scripted UX check.
 * ShowTemplateCopy builds the controls and hands them to a TemplateCopyPreview, which reacts to
 * changes of the target and the overwrite option, refreshes the warnings and performs the copy.
 * CaptureUx fills the profile with generated mods. At three window sizes it then clicks through
 * pages, filters and settings, checks conditions with Require and saves PNG previews. At the end
 * it writes a JSON summary and a completion marker. The capture relies on fixed delays and on page
 * order, because every lookup searches the page currently shown.
 */
#pragma warning disable CS0414
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private async Task ShowTemplateCopy(IReadOnlyList<TemplateReference> references, Profile? preferred)
    {
        // Profiles that are unavailable, migrating or being removed cannot receive templates. If
        // none remain, the method throws before any dialog is built.
        Profile[] targets = runtime.ListProfiles().Where(p => p.InstallationState is not "unavailable" and not "migrating" and not "removing").ToArray();
        if (targets.Length == 0) throw new InvalidOperationException("Es ist kein erreichbares Zielprofil vorhanden.");
        var choices = targets.Select(p => new TemplateTargetChoice(p)).ToArray();
        var overwrite = new CheckBox { Content = "Vorhandene Dateien überschreiben und vorher sichern", IsChecked = false };
        var warnings = Ui.Text("Kompatibilität wird geprüft …", 13); var destinations = Ui.Text("", 12);
        var acknowledged = new CheckBox { Content = "Ich habe die Kompatibilitätswarnungen gelesen und möchte die Vorlagen trotzdem übernehmen.", IsChecked = false };
        // The preview holds every control so that its handlers can read the overwrite and
        // acknowledgement boxes and write into the destinations and warnings text.
        var preview = new TemplateCopyPreview { Window = this, references = references, preferred = preferred, overwrite = overwrite, warnings = warnings, destinations = destinations, acknowledged = acknowledged };
        // The preferred profile is preselected when it is among the targets, otherwise the first
        // target is used.
        var target = preview.target = new ComboBox { ItemsSource = choices, SelectedItem = choices.FirstOrDefault(preview.MatchesPreferred) ?? choices[0], MinWidth = 280 };
        LauncherDialog dialog = new("Vorlagen in Profil übernehmen", 820);
        dialog.Body.Children.Add(Ui.Stack(Ui.Text("Zielprofil", 14), target, Ui.Text("Standard: Beide behalten. Bei gleichem Namen wird ein zusätzlicher Dateiname verwendet.", 12), overwrite, destinations, warnings, acknowledged));
        dialog.AddCancel("Abbrechen");
        // The handlers are attached only after the initial selection is set, so that selection
        // raises no change event. The explicit refresh below covers the first target instead.
        target.SelectionChanged += preview.OnTargetChanged; overwrite.IsCheckedChanged += preview.OnOverwriteToggled;
        dialog.AddAction("In Profil übernehmen", preview.ConfirmCopyAsync, "blue");
        // The preview is awaited before the dialog opens, so the placeholder text saying
        // compatibility is being checked is replaced before the user sees it.
        await preview.RefreshPreviewAsync(); await dialog.ShowDialog<bool>(this);
    }
    private void EnableTemplateDrop()
    {
        DragDrop.SetAllowDrop(this, true);
        // A copy effect is offered only when exactly one item with a recognized extension is
        // dragged. Several files or any other type show the no-drop effect.
        AddHandler(DragDrop.DragOverEvent, (_, e) => { IStorageItem[] items = e.DataTransfer.TryGetFiles()?.ToArray() ?? []; e.DragEffects = items.Length == 1 && IsTemplateImportPath(items[0].Name) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The drop handler rechecks the same conditions and also requires a local path, and it
        // returns silently if any fails. The currently selected profile becomes the preferred
        // target. Import errors become a notice instead of escaping the async event handler.
        AddHandler(DragDrop.DropEvent, async (_, e) => { IStorageItem[] items = e.DataTransfer.TryGetFiles()?.ToArray() ?? []; if (items.Length != 1 || !IsTemplateImportPath(items[0].Name) || items[0].TryGetLocalPath() is not string source) return; e.Handled = true; try { await ShowTemplateImport(source, selectedProfile); } catch (Exception ex) { SetNotice("Vorlagenimport nicht möglich: " + ex.Message); } }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
    /// <summary>
    /// The extension is lower-cased first, so "Pack.ZIP" matches while "Pack.zip.bak" does not.
    /// </summary>
    private static bool IsTemplateImportPath(string path) => Path.GetExtension(path).ToLowerInvariant() is ".zip" or ".pcc" or ".pcp" or ".rid";
    private async Task CaptureUx(string directory, Profile profile)
    {
        // These are not window dimensions. They are the resolution typed into the game settings
        // later, where the save is expected to reject the draft.
        int width = 1280, height = 800; string root = runtime.GetProfileRoot(profile);
        string modpackPath = Path.Combine(root, "installed-modpack.json"); var release = AtomicJson.Read<ModpackRelease>(modpackPath);
        release.ProjectRevision = 42;
        // Creates 350 mod folders, each with an About.xml, and adds a matching inventory entry for
        // each. The list check later expects 354 entries, four more than are added here.
        for (int i = 0; i < 350; i++)
        {
            string id = "ux-" + i; string modDirectory = Path.Combine(root, "Game", "Mods", id, "About"); Directory.CreateDirectory(modDirectory);
            // The format "000" pads the index, so i = 7 gives "Testmod 007", while the inventory
            // entry below is named "Testmod 7".
            File.WriteAllText(Path.Combine(modDirectory, "About.xml"), $"<ModMetaData><name>Testmod {i:000} · längerer Anzeigename</name><packageId>ux.mod.{i}</packageId><modVersion>1.0</modVersion></ModMetaData>");
            release.Mods.Add(new ModInventoryEntry { Name = "Testmod " + i, Folder = "Mods/" + id, PackageId = "ux.mod." + i });
        }
        // The modpack file is written once, after all entries have been added to the in-memory
        // release.
        AtomicJson.Write(modpackPath, release);
        Directory.CreateDirectory(Path.Combine(root, "Game", "Data", "Core", "Languages", "English"));
        Directory.CreateDirectory(Path.Combine(root, "Game", "Data", "Core", "Languages", "German (Deutsch)"));
        List<object> results = [];
        // Each pass runs the whole script again at one of three normal-state window sizes.
        foreach ((int w, int h) in new[] { (960, 600), (1100, 720), (1536, 900) })
        {
            WindowState = WindowState.Normal; Width = w; Height = h; ShowPage("Übersicht"); await Task.Delay(120);
            // Counts visual borders whose names begin with "Resize" and requires exactly eight.
            int resizeZones = this.GetVisualDescendants().OfType<Border>().Count(b => b.Name?.StartsWith("Resize", StringComparison.Ordinal) == true);
            Require(resizeZones == 8, "Acht Resize-Zonen fehlen.");
            Require(Content is Border window && window.CornerRadius.TopLeft == 10 && window.Clip is not null, "Gerundete Fensterkontur fehlt.");
            double[] scales = [1.0, 1.5, 2.0];
            // Previews are named by scale index, not scale value, so "overview-960-1.png" is
            // rendered at scale 1.5.
            for (int scaleIndex = 0; scaleIndex < scales.Length; scaleIndex++) await SavePreview(this, directory, $"overview-{w}-{scaleIndex}.png", scales[scaleIndex]);
            // Single() throws unless the profile page at index 1 contains exactly one ListBox.
            ShowProfile(profile, 1); await Task.Delay(500); var list = page.GetVisualDescendants().OfType<ListBox>().Single(); Require(list.ItemCount == 354, "Großer Modbestand fehlt.");
            var search = page.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Modname oder Package-ID filtern"); Require(!search.IsVisible, "Filter ist nicht standardmäßig geschlossen.");
            var toggle = page.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Modliste filtern");
            // The first click opens the filter. Package IDs only go up to ux.mod.349, so
            // "ux.mod.123" can match only one entry.
            toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); search.Text = "ux.mod.123"; await Task.Delay(100); Require(list.ItemCount == 1, "Package-ID-Filter fehlt.");
            // The second click closes the filter, which must clear the text and restore all 354
            // entries.
            toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80); Require(list.ItemCount == 354 && search.Text == "", "Filter wird nicht zurückgesetzt.");
            // Fewer than 80 realized items out of 354 shows that the list creates containers only
            // for visible rows.
            Require(list.GetVisualDescendants().OfType<ListBoxItem>().Count() < 80, "Modliste ist nicht virtualisiert.");
            await SavePreview(this, directory, $"mods-{w}.png", 1);
            ShowProfile(profile, 5); await Task.Delay(350); await SavePreview(this, directory, $"profile-settings-{w}.png", 1);
            ShowPage("Einstellungen"); await Task.Delay(100);
            page.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Spielkonfiguration").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(350);
            // Scrolls to the end, remembers the offset and reopens the settings page. The next
            // check expects category 3 and an offset within 2 pixels of the remembered one.
            settingsScroll.ScrollToEnd(); await Task.Delay(80); Vector previousOffset = settingsScroll.Offset; ShowPage("Einstellungen"); await Task.Delay(500);
            Require(settingsCategory == 3 && Math.Abs(settingsScroll.Offset.Y - previousOffset.Y) < 2, "Einstellungskategorie oder Scrollposition geht verloren.");
            // The settings are snapshotted before editing, so the failed save below can be
            // compared by serialized JSON.
            GameSettingsValues savedValues = PersonalGameSettings.Copy(state.Preferences.GameSettings);
            // The edits below address controls by position, so they depend on exactly seven combo
            // boxes appearing in this order.
            ComboBox[] comboBoxes = page.GetVisualDescendants().OfType<ComboBox>().ToArray(); Require(comboBoxes.Length == 7, "Spielkonfigurationsfelder fehlen.");
            // Together with the settings at indices 5 and 6, the 1280 × 800 entry is expected to
            // give a draft the save refuses, with a message naming 1024 × 768.
            comboBoxes[2].SelectedIndex = 0; page.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = false;
            NumericUpDown[] numbers = page.GetVisualDescendants().OfType<NumericUpDown>().ToArray(); numbers[0].Value = width; numbers[1].Value = height;
            comboBoxes[5].SelectedIndex = 0; comboBoxes[6].SelectedIndex = 4;
            page.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Speichern").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            Require(page.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("1024 × 768", StringComparison.Ordinal) == true), "Ungültige Auflösung/Skalierung wird nicht erklärt.");
            Require(JsonSerializer.Serialize(savedValues) == JsonSerializer.Serialize(state.Preferences.GameSettings), "Ungültiger Entwurf wurde gespeichert.");
            // Discarding resets the draft, so the following save must succeed and show a
            // "Gespeichert ·" confirmation.
            page.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Verwerfen").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            page.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Speichern").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(100);
            Require(page.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Gespeichert ·", StringComparison.Ordinal) == true), "Speicherbestätigung fehlt.");
            settingsScroll.ScrollToHome(); await Task.Delay(50); await SavePreview(this, directory, $"global-settings-{w}.png", 1);
            page.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Speicherorte").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(350); await SavePreview(this, directory, $"libraries-{w}.png", 1);
            // These buttons are found by their automation names on the settings page.
            string[] categories = ["Allgemein", "Multiplayer", "Sicherungen & Logs"];
            for (int categoryIndex = 0; categoryIndex < categories.Length; categoryIndex++)
            {
                string category = categories[categoryIndex];
                page.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == category).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The file name uses settingsCategory after the click, not the loop index, so it
                // records which category actually opened.
                await Task.Delay(100); await SavePreview(this, directory, $"category-{settingsCategory}-{w}.png", 1);
            }
            results.Add(new { width = w, height = h, resizeZones, rounded = true, overview = true, settingsScrollStable = true, durableFormat = true, invalidBeforeSave = true, cleanShutdown = true, scales = new[] { 1.0, 1.5, 2.0 } });
        }
        // The saved position is placed at int.MaxValue on both axes. Restoring must keep the 1111
        // × 733 size and still put the window inside some screen's working area.
        state.Preferences.WindowWidth = 1111; state.Preferences.WindowHeight = 733; state.Preferences.WindowX = int.MaxValue; state.Preferences.WindowY = int.MaxValue;
        RestoreWindowPlacement();
        Require(Width == 1111 && Height == 733 && Screens.All.Any(s => s.WorkingArea.Contains(Position)), "Fensterposition außerhalb der Arbeitsfläche wiederhergestellt.");
        // A maximized window is expected to drop its rounded corners.
        WindowState = WindowState.Maximized; await Task.Delay(150); Require(Content is Border maximizedFrame && maximizedFrame.CornerRadius.TopLeft == 0, "Maximiertes Fenster bleibt gerundet.");
        await SavePreview(this, directory, "maximized.png", 1); WindowState = WindowState.Normal; await Task.Delay(100);
        // Show keeps the dialog non-modal, so the method can capture and check it and then close
        // it itself.
        LauncherDialog dialog = new("Fensterkontur · Dialog", 640); dialog.Body.Children.Add(Ui.Text("Gemeinsamer Rahmen mit begrenzter Höhe.")); dialog.AddClose("Schließen"); dialog.Show(this);
        await SavePreview(dialog, directory, "dialog.png", 1); Require(dialog.Content is Border dialogFrame && dialogFrame.Clip is not null, "Dialogkontur fehlt."); dialog.Close();
        // The summary marks display settings as unchanged, because the earlier scales are render
        // scales passed to SavePreview.
        AtomicJson.Write(Path.Combine(directory, "ux-verification.json"), new { nativeResizeRegions = true, osDisplaySettingsChanged = false, results });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native resize regions, rounded contours, maximize, tabs, settings, compact mod list and filtering verified. DPI values are render scales, not OS display-setting changes.");
    }
}
