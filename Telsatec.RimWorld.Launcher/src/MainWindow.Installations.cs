/*
 * Builds the launcher's installations page and the dialog helpers that show a planned profile
 * folder, and also contains a scripted routine that drives the game-settings screens and records
 * the results. Installations() shows a header and two tabs. The installed tab lists managed bases,
 * each with DLC badges, a size filled in later and a row menu, followed by linked external
 * installations. The available tab lists catalog offers for the current runtime identifier. Each
 * tab builder writes installationTab, and that value is passed to Ui.Tabs, so the next ShowPage
 * opens the same tab. PlannedProfilePath keeps a path preview in step with the library combo, and
 * ConfirmPlannedPath refuses to proceed if that path has changed since it was shown.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Creates a synthetic installed profile and, at two window sizes, clicks through the global
    /// and per-profile game settings with raised Click events. Each save and discard is checked
    /// against persisted state, and previews are captured. Any failed check throws, so the JSON
    /// results and the completion marker are written only when every step passed. No game process
    /// is launched.
    /// </summary>
    private async Task CaptureGameSettingsUi(string directory, Library library)
    {
        var profile = runtime.CreateProfile(library, "Spieleinstellungen · synthetisches Profil", "personal", "1.6", "win-x64");
        var root = runtime.GetProfileRoot(profile);
        // Gives the synthetic profile a minimal Core languages layout on disk; the .tar file is
        // written with zero bytes.
        Directory.CreateDirectory(System.IO.Path.Combine(root, "Game", "Data", "Core", "Languages", "English"));
        File.WriteAllBytes(System.IO.Path.Combine(root, "Game", "Data", "Core", "Languages", "German (Deutsch).tar"), []);
        profile.InstallationState = "installed";
        // profile.json is written again after InstallationState changes, so the stored profile
        // reads as installed.
        AtomicJson.Write(System.IO.Path.Combine(root, "profile.json"), profile);
        var results = new List<object>();
        foreach (var size in new[] { (1100, 720), (1536, 900) })
        {
            Width = size.Item1;
            Height = size.Item2;
            selectedProfile = null;
            ShowPage("Einstellungen");
            // The delays let the page build and lay out before its visual tree is searched; a
            // query made too early could miss the controls or fail Single().
            await Task.Delay(100);
            page.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Spielkonfiguration").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(300);
            var globalModes = page.GetVisualDescendants().OfType<ComboBox>().ToArray();
            // Taken with the check below, index 1 on the first combo is the one that stores the
            // language field with mode "game".
            globalModes[0].SelectedIndex = 1;
            var globalScroll = page.GetVisualDescendants().OfType<ScrollViewer>().First();
            globalScroll.ScrollToEnd();
            await Task.Delay(100);
            page.GetVisualDescendants().OfType<Button>().Single(b => b.Content is TextBlock { Text: "Speichern" }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            // Reads from a separate LauncherState built on the same root, so the check does not
            // depend on the window's own state object.
            if (new LauncherState(state.Root).Preferences.GameSettings.Fields["language"].Mode != "game")
                throw new InvalidOperationException("Globale Vorgaben nicht gespeichert.");
            globalModes[0].SelectedIndex = 0;
            page.GetVisualDescendants().OfType<Button>().Single(b => b.Content is TextBlock { Text: "Verwerfen" }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Discard should restore the saved index 1, not the unsaved 0. The first ComboBox is
            // looked up again rather than reusing globalModes.
            if (page.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex != 1)
                throw new InvalidOperationException("Globales Verwerfen fehlgeschlagen.");
            // Resets the global settings to defaults, so the profile checks and the next window
            // size start from the same baseline.
            state.UpdatePreferences(p => p.GameSettings = GameSettingsValues.Defaults());
            globalScroll.ScrollToHome();
            await SavePreview(this, directory, $"game-settings-global-{size.Item1}.png", 1);
            ShowProfile(profile, 5);
            await Task.Delay(300);
            var combos = page.GetVisualDescendants().OfType<ComboBox>().ToArray();
            // The profile settings page must show exactly seven combo boxes; any other count
            // aborts the run.
            if (combos.Length != 7) throw new InvalidOperationException("Spieleinstellungsfelder fehlen.");
            // According to the check after saving, index 1 on the first combo stores the language
            // override with mode "value".
            combos[0].SelectedIndex = 1;
            combos[1].SelectedIndex = 0;
            var scroll = page.GetVisualDescendants().OfType<ScrollViewer>().First();
            scroll.ScrollToEnd();
            await Task.Delay(100);
            var save = FindButtonByText("Speichern");
            save.Focus();
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(400);
            // Reads the overrides back through the runtime, so the check sees what was persisted
            // and not the controls' state.
            var overrides = (await runtime.ReadPersonalSettingsAsync(profile)).State.Overrides;
            if (overrides.Fields["language"].Mode != "value") throw new InvalidOperationException("Native Speicheraktion fehlgeschlagen.");
            combos[0].SelectedIndex = 2;
            FindButtonByText("Verwerfen").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            if (page.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex != 1)
                throw new InvalidOperationException("Verwerfen stellt den gespeicherten Entwurf nicht wieder her.");
            scroll.ScrollToEnd();
            await Task.Delay(100);
            await SavePreview(this, directory, $"game-settings-profile-bottom-{size.Item1}.png", 1);
            scroll.ScrollToHome();
            await SavePreview(this, directory, $"game-settings-profile-{size.Item1}.png", 1);
            // The flags are literal true because every earlier check throws on failure; reaching
            // this line means all of them passed.
            results.Add(new { size.Item1, size.Item2, global = true, globalSave = true, globalDiscard = true, profileSave = true, gameStarted = false });
        }
        AtomicJson.Write(System.IO.Path.Combine(directory, "game-settings-ui-verification.json"), results);
        File.WriteAllText(System.IO.Path.Combine(directory, "capture-complete.txt"), "Personal settings native controls verified; no game started.");
    }

    /// <summary>
    /// The add button sets installationTab to 1 and rebuilds the page, so it lands on the
    /// "Verfügbar" tab.
    /// </summary>
    private Control Installations()
    {
        var panel = Ui.Stack();
        panel.Spacing = 20;
        panel.Children.Add(Ui.Split(
            Ui.Header("Installationen", "Verwaltete RimWorld-Versionen und DLCs."),
            Ui.Button(Ui.Row(Ui.Icon("plus"), Ui.Text("Installation hinzufügen")), () =>
            {
                installationTab = 1;
                ShowPage("Installationen");
            }, "blue")));
        panel.Children.Add(Ui.Tabs(new List<(string, Func<Control>)>
        {
            ("Installiert", InstalledBases), ("Verfügbar", AvailableBases),
        }, installationTab));
        return Ui.Scroll(panel);
    }

    private Control InstalledBases()
    {
        installationTab = 0;
        var panel = Ui.Stack();
        panel.Spacing = 12;
        // GameLine is parsed as a Version and an unparsable value counts as 0.0, so it sorts last.
        // For example, "1.6" comes before "1.5", which comes before "beta". Equal lines are
        // ordered by Build, highest first.
        var installs = runtime.ListInstallations()
            .OrderByDescending(i => Version.TryParse(i.GameLine, out var v) ? v : new Version(0, 0))
            .ThenByDescending(i => i.Build).ToArray();
        foreach (var install in installs)
        {
            var badges = new WrapPanel();
            // game-release.json is looked for in the parent of install.Root, not inside it; if the
            // file is missing, the card has no badges.
            var releasePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(install.Root)!, "game-release.json");
            if (File.Exists(releasePath))
            {
                var release = JsonSerializer.Deserialize<GameRelease?>(File.ReadAllText(releasePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Only components whose Kind is "dlc" become badges; a null deserialization result
                // yields none.
                foreach (var component in release?.Components.Where(c => c.Kind == "dlc") ?? Array.Empty<GameComponent>())
                {
                    var badge = Ui.Badge(component.Id);
                    badge.Margin = new Thickness(0, 0, 6, 0);
                    badges.Children.Add(badge);
                }
            }
            var preview = Ui.Hero("", "", 82, "planet-fallback");
            preview.Width = 72;
            preview.CornerRadius = new CornerRadius(5);
            var size = Ui.Text("Wird ermittelt …", 12);
            size.HorizontalAlignment = HorizontalAlignment.Right;
            var status = Ui.Row(
                new Ellipse { Width = 8, Height = 8, Fill = Brush.Parse("#48B272") },
                Ui.Text("Installiert", 12));
            var menu = new ContextMenu();
            // This flag selects the first menu item's text and decides whether the "Vanilla
            // ergänzen" button is added.
            var vanillaExists = !runtime.NeedsVanillaPreparation(install);
            // The button's own action is empty; the menu opens through the Click handler attached
            // further down.
            var more = Ui.Button(Ui.Icon("more"), () => { }, "ghost");
            // InstallationRowMenu keeps this row's controls and actions together, so the menu and
            // size callbacks can reach them later.
            var row = new InstallationRowMenu { Actions = new InstallationActions { Window = this, install = install }, size = size, menu = menu, more = more, vanillaExists = vanillaExists };
            // Size is computed off the UI thread and posted back, so the card appears at once with
            // a placeholder; a failed or thrown computation shows "Nicht verbunden".
            Task.Run(row.Actions.GetSize).ContinueWith(row.OnSizeComputed);
            row.AddMenuItem(vanillaExists ? "Weiteres Vanilla-Profil erstellen" : "Vanilla-Profil vorbereiten …", row.EnsureVanillaAsync);
            row.AddMenuItem("Ordner öffnen", row.Actions.OpenInstallFolder);
            row.AddMenuItem("Basis entfernen …", row.Actions.RemoveAsync);
            more.ContextMenu = menu;
            more.Click += row.OpenMenu;
            ToolTip.SetTip(more, "Installation verwalten");
            var path = Ui.PathText(install.Root);
            path.MaxWidth = 540;
            path.HorizontalAlignment = HorizontalAlignment.Left;
            var details = Ui.Stack(
                Ui.Text($"RimWorld {install.GameLine}.{install.Build}", 18, true), path, badges);
            details.Spacing = 7;
            // Columns: 72 px preview, flexible details, 120 px status and size, 36 px menu button.
            var grid = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("72,*,120,36"),
                ColumnSpacing = 16,
            };
            grid.Children.Add(preview);
            Grid.SetColumn(details, 1); grid.Children.Add(details);
            var info = Ui.Stack(status, size);
            info.Spacing = 7;
            info.VerticalAlignment = VerticalAlignment.Center;
            if (!vanillaExists)
                info.Children.Add(Ui.Button("Vanilla ergänzen", row.Actions.OfferVanillaAsync, "ghost"));
            Grid.SetColumn(info, 2); grid.Children.Add(info);
            Grid.SetColumn(more, 3); grid.Children.Add(more);
            var card = Ui.Panel(grid);
            card.Padding = new Thickness(12);
            panel.Children.Add(card);
        }
        // The empty notice covers only managed bases; external links are still listed below it.
        if (installs.Length == 0)
            panel.Children.Add(Ui.Empty("Noch keine Basis installiert", "Eine Basis enthält das Spiel und die tatsächlich bereitgestellten DLCs. Jede Kolonie bekommt anschließend eine unabhängige Kopie."));
        foreach (var external in state.Preferences.ExternalInstallations)
            panel.Children.Add(Ui.Panel(Ui.Split(Ui.Stack(
                Ui.Text(external.Name, 17, true), Ui.Text("Extern · nicht verwaltet", 12), Ui.PathText(external.Target)),
                Ui.Row(Ui.Button("Starten", () =>
                {
                    // EnsureCanQueue runs before the launch. Shell execution lets the operating
                    // system open Target with its associated handler, not only as an executable.
                    EnsureCanQueue(null);
                    Process.Start(new ProcessStartInfo(external.Target) { UseShellExecute = true });
                }, "primary"), Ui.Button("Verknüpfung entfernen", () =>
                {
                    // The preference change is saved and the page rebuilt, so the card disappears
                    // straight away.
                    state.Preferences.ExternalInstallations.Remove(external);
                    state.Save();
                    ShowPage("Installationen");
                })))));
        panel.Children.Add(Ui.Row(Ui.Button("Vanilla-Profil erstellen", async () => await CreateVanilla()),
            Ui.Button("Externe Installation verknüpfen", async () => await AddExternal(), "ghost")));
        return panel;
    }

    /// <summary>
    /// With no catalog, only a notice and a retry button are shown. Otherwise only offers whose Rid
    /// equals GameRid are listed, so builds for other platforms stay hidden.
    /// </summary>
    private Control AvailableBases()
    {
        installationTab = 1;
        var panel = Ui.Stack();
        if (catalog is null)
        {
            panel.Children.Add(Ui.Empty("Katalog momentan nicht verfügbar", "Die geschützte HTTPS-Downloadquelle wird beim Start und stündlich geprüft. Bereits installierte Profile bleiben spielbar.",
                Ui.Button("Erneut prüfen", async () => await RefreshCatalog(), null, true)));
            return panel;
        }
        foreach (var offer in catalog.Games.Where(x => x.Rid == GameRid))
        {
            var logo = Ui.Hero("", "", 76, "planet-fallback");
            logo.Width = 72;
            panel.Children.Add(Ui.Panel(Ui.Split(Ui.Row(logo,
                Ui.Stack(Ui.Text($"RimWorld {offer.Line}", 18, true), Ui.Text(offer.CurrentReleaseId, 12), Ui.Badge(offer.Rid))),
                Ui.Button("Installieren …", async () => await InstallBase(offer), "blue"))));
        }
        return panel;
    }

    private static string GameRid
    {
        // Every non-macOS system maps to "win-x64". On macOS, the architecture chooses between
        // arm64 and x64.
        get
            => !OperatingSystem.IsMacOS() ? "win-x64"
                : RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
    }

    /// <summary>
    /// Preselects the first library, or -1 when the list is empty; the item template also handles a
    /// null item.
    /// </summary>
    private ComboBox LibraryChoice()
    {
        var libraries = runtime.Libraries.List();
        var combo = new ComboBox
        {
            ItemsSource = libraries,
            SelectedIndex = libraries.Count == 0 ? -1 : 0,
            MinWidth = 260,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<Library>((library, _) => library is null
                ? Ui.Text("Keine Bibliothek", 14) : Ui.Stack(Ui.Text(library.Name, 14, true),
                    new TextBlock { Text = SafeFiles.Canonical(library.RootPath), TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = LauncherTheme.Muted, MaxWidth = 560 })),
        };
        return combo;
    }

    /// <summary>
    /// Adds a label and a bordered, selectable but not droppable path field with a copy button to
    /// the dialog body. It returns the text block for the caller to fill. Copy does nothing if
    /// there is no clipboard or the text is blank.
    /// </summary>
    private SelectableTextBlock PlannedPath(LauncherDialog dialog, string label)
    {
        var display = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap, MinHeight = 24, Focusable = true,
        };
        DragDrop.SetAllowDrop(display, false);
        var frame = new Border
        {
            Child = display, Padding = new Thickness(12), MinHeight = 48,
            BorderThickness = new Thickness(1), BorderBrush = LauncherTheme.Line, CornerRadius = new CornerRadius(4),
        };
        dialog.Body.Children.Add(Ui.Text(label, 13));
        dialog.Body.Children.Add(Ui.Split(frame, Ui.Button("Kopieren", async () =>
        {
            if (Clipboard is not null && !string.IsNullOrWhiteSpace(display.Text)) await Clipboard.SetTextAsync(display.Text);
        }, "ghost")));
        return display;
    }

    /// <summary>
    /// The PathPreview object holds the dialog, combo and profile id. It recomputes the path
    /// whenever the library selection changes and is run once now, so the field is filled before
    /// the first change.
    /// </summary>
    private SelectableTextBlock PlannedProfilePath(LauncherDialog dialog, ComboBox library, string profileId)
    {
        var preview = new PathPreview { Window = this, dialog = dialog, library = library, profileId = profileId, path = PlannedPath(dialog, "Geplanter Profilordner") };
        library.SelectionChanged += preview.OnLibraryChanged;
        preview.UpdatePathPreview();
        return preview.path;
    }

    /// <summary>
    /// Compares with the platform's path comparison. If the shown text differs from the current
    /// path (for example, the library changed after the user read it), the display is updated and
    /// an exception forces a second confirmation.
    /// </summary>
    private static string ConfirmPlannedPath(SelectableTextBlock display, string current)
    {
        if (!string.Equals(display.Text, current, SafeFiles.PathComparison))
        {
            display.Text = current;
            throw new InvalidOperationException(
                "Der geplante Ordner hat sich geändert. Bitte den angezeigten Pfad prüfen und erneut bestätigen.");
        }

        return current;
    }
}
