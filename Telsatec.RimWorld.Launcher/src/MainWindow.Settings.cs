/*
 * Builds the window's settings page: a row of category tabs above a content area that holds only
 * the chosen category, all inside one ScrollViewer whose offset is remembered per category in
 * settingsOffsets. The settingsRestoring flag stops scroll events raised while a category is
 * swapped from overwriting a saved offset; RestoreSettingsOffset clears it once the new content
 * has been laid out. The Save buttons write through state.UpdatePreferences. Library setup runs in
 * a LauncherDialog that validates both paths off the UI thread and stays open after a failed
 * attempt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private StackPanel? settingsHost;

    /// <summary>
    /// Only the selected category is built, and the page reopens on the category and scroll
    /// position it was left at; the offsets are kept per category.
    /// </summary>
    private Control Settings()
    {
        string[] names = ["Allgemein", "Speicherorte", "Multiplayer", "Spielkonfiguration", "Sicherungen & Logs"];
        var categories = Ui.Row();
        categories.Spacing = 2;
        var content = new ContentControl();
        var scroll = Ui.Scroll(Ui.Stack(16, Ui.Header("Einstellungen", "Speicherorte, Multiplayer, globale Spielvorgaben und Sicherungen des Launchers."), categories, content));
        void Show(int index)
        {
            // Layout changes while the category is rebuilt must not overwrite the saved offsets.
            settingsRestoring = true;
            // settingsCategory is a window field, so the next call of Settings opens on this same
            // category.
            settingsCategory = index;
            // Only the matching tab gets the "selected" class, which App styles as tab.selected
            // with a coloured bottom border.
            for (int i = 0; i < categories.Children.Count; i++) categories.Children[i].Classes.Set("selected", i == index);
            // Any index other than 0 to 3 falls to the backup page. The content is rebuilt on each
            // click, so a revisited category shows the current preferences.
            content.Content = index switch { 0 => GeneralSettings(), 1 => StorageSettings(), 2 => MultiplayerSettings(), 3 => GlobalGameSettings(), _ => BackupSettings() };
            // The game settings load asynchronously; LoadSettingsAsync restores the offset once
            // they are shown.
            if (index != 3) RestoreSettingsOffset();
        }
        for (int i = 0; i < names.Length; i++)
        {
            // Copied on each iteration so each lambda shows its own category rather than the
            // loop's final value.
            int index = i;
            var button = Ui.Button(names[i], () => Show(index), "tab");
            AutomationProperties.SetName(button, names[i]);
            categories.Children.Add(button);
        }
        // Settings builds a new ScrollViewer on each call. The identity check keeps an older
        // page's viewer from writing offsets for the current category.
        scroll.ScrollChanged += (_, _) => { if (!settingsRestoring && scroll == settingsScroll) settingsOffsets[settingsCategory] = scroll.Offset; };
        settingsScroll = scroll;
        // Runs after settingsScroll is set, because RestoreSettingsOffset posts work that reads
        // it.
        Show(settingsCategory);
        return scroll;
    }

    private void RestoreSettingsOffset()
    {
        settingsRestoring = true;
        // Deferred to the dispatcher so the swap in Show finishes first. Until then
        // settingsRestoring stays true and scroll events are ignored.
        Dispatcher.UIThread.Post(() =>
        {
            // The layout runs first, so the offset is not clamped to the extent of the previous
            // content.
            if (settingsScroll is { } scroll)
            {
                scroll.UpdateLayout();
                // A category that was never scrolled has no entry and gets the default offset, the
                // top of the page.
                scroll.Offset = settingsOffsets.GetValueOrDefault(settingsCategory);
            }
            settingsRestoring = false;
        });
    }

    private Control GeneralSettings()
    {
        var minimize = new CheckBox { Content = "Launcher beim Spielstart minimieren", IsChecked = state.Preferences.MinimizeOnPlay };
        var catalogUrl = new TextBox { Text = state.Preferences.CatalogUrl, Watermark = "Standardquelle des Launchers" };
        return Ui.Stack(
            Ui.Panel(Ui.Stack(Ui.Text("Spielstart", 18, true), minimize)),
            Ui.Panel(Ui.Stack(Ui.Text("Katalogquelle", 18, true), catalogUrl, Ui.Text("Leer lassen für die Standardquelle. Nur HTTPS-Adressen ohne Zugangsdaten.", 12))),
            Ui.Button("Speichern", async () =>
            {
                // Whitespace is trimmed, and a box left empty stores an empty string, which the
                // help text describes as the default source.
                var url = catalogUrl.Text?.Trim() ?? "";
                // The same rule as the catalog refresh, so an address it would refuse is never
                // stored.
                if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != "https" || address.UserInfo.Length > 0)) throw new InvalidOperationException("Die Katalogquelle muss eine gültige HTTPS-Adresse sein.");
                // Reached only after validation: a rejected address throws to Ui.Button's handler,
                // which reports the message, so nothing is saved. The comparison is made before
                // the update, since afterwards both values would match.
                var changed = url != state.Preferences.CatalogUrl;
                // The checkbox counts as off unless it is checked, so an indeterminate null saves
                // false.
                state.UpdatePreferences(p => { p.MinimizeOnPlay = minimize.IsChecked == true; p.CatalogUrl = url; });
                SetNotice("Einstellungen gespeichert.");
                if (changed) await RefreshCatalog();
            }, "blue"));
    }

    private Control StorageSettings()
    {
        var libraries = runtime.Libraries.List();
        cacheCleanupLabel = Ui.Text(CacheCleanupText(), 12);
        var page = Ui.Stack(Ui.Split(Ui.Text("Bibliotheken", 18, true), Ui.Button("Bibliothek hinzufügen", ShowSetup, "blue")));
        if (libraries.Count == 0) page.Children.Add(Ui.Empty("Noch keine Bibliothek eingerichtet", "Eine Bibliothek nimmt Spielbasen, Profile, Mods und Sicherungen auf."));
        foreach (var library in libraries) page.Children.Add(LibraryCard(library));
        page.Children.Add(Ui.Panel(Ui.Stack(Ui.Text("Downloadcache", 18, true), Ui.PathText(state.Preferences.CachePath), cacheCleanupLabel, Ui.Button("Cache bereinigen", CleanCache, "ghost"))));
        return page;
    }

    private Control MultiplayerSettings()
    {
        var identity = new IdentitySettingsContext { Window = this, name = new TextBox { Text = state.Preferences.PlayerName, Watermark = "Spielername" } };
        var page = Ui.Stack(
            Ui.Panel(Ui.Stack(Ui.Text("Spielername", 18, true), Ui.Split(identity.name, Ui.Button("Speichern", identity.SaveNameAsync, "blue")), Ui.Text("Mit diesem Namen trittst du Multiplayer-Servern bei.", 12))),
            Ui.Split(Ui.Text("Server", 18, true), Ui.Button("Server hinzufügen", identity.EditNewServerAsync, "blue")));
        foreach (var server in state.Preferences.Servers)
        {
            var actions = new ServerActions { server = server, Editing = identity };
            page.Children.Add(Ui.Panel(Ui.Split(Ui.Stack(4, Ui.Text(server.Name, 15, true), Ui.Text(server.Host + ":" + server.Port, 12)),
                Ui.Row(Ui.IconButton("settings", "Server bearbeiten", actions.EditServerAsync), Ui.IconButton("trash", "Server entfernen", actions.RemoveServerAsync)))));
        }
        return page;
    }

    private Control BackupSettings()
    {
        var automatic = new CheckBox { Content = "Vor Aktualisierungen automatisch sichern", IsChecked = state.Preferences.AutomaticBackups };
        var keep = new NumericUpDown { Minimum = 1, Maximum = 30, Value = state.Preferences.BackupRetention, FormatString = "0", Width = 120 };
        // The stored count is clamped to the control's range of 1 to 5 before display, so a stored
        // 8, for example, shows as 5.
        var sessions = new NumericUpDown { Minimum = 1, Maximum = 5, Value = Math.Clamp(state.Preferences.SessionRetention, 1, 5), FormatString = "0", Width = 120 };
        return Ui.Stack(
            Ui.Panel(Ui.Stack(Ui.Text("Sicherungen", 18, true), automatic, Ui.Row(Ui.Text("Automatische Sicherungen behalten", 13), keep),
                Ui.Text("Vorgabe für neue Profile. Bestehende Profile verwalten ihre Sicherungen in den Profileinstellungen.", 12))),
            Ui.Panel(Ui.Stack(Ui.Text("Sitzungsprotokolle", 18, true), Ui.Row(Ui.Text("Letzte Sitzungen je Profil behalten", 13), sessions))),
            Ui.Button("Speichern", () =>
            {
                // NumericUpDown.Value is a nullable decimal. An empty box saves 3 backups or 5
                // sessions, and the cast drops any fraction.
                state.UpdatePreferences(p => { p.AutomaticBackups = automatic.IsChecked == true; p.BackupRetention = (int)(keep.Value ?? 3); p.SessionRetention = (int)(sessions.Value ?? 5); });
                // Read back from the preferences so the runtime uses the same session count that
                // was stored.
                runtime.SessionRetentionCount = state.Preferences.SessionRetention;
                SetNotice("Sicherungs- und Protokolleinstellungen gespeichert.");
            }, "blue"));
    }

    private static bool IsVersion16Installation(BaseInstallation installation) => installation.GameLine == "1.6";

    private static string GetInstallationRoot(BaseInstallation installation) => installation.Root;

    private static bool IsInstalledVersion16(Profile profile) => profile.GameLine == "1.6" && profile.InstallationState == "installed";

    private async Task ShowSetup()
    {
        // Captured before the dialog, because a successful setup overwrites CachePath and the
        // comparison below needs the old value.
        var cachePath = state.Preferences.CachePath;
        if (!await BuildSetupDialog().ShowDialog<bool>(this)) return;
        SetNotice("Bibliothek eingerichtet.");
        // Without a selected profile, the current page is rebuilt so it shows the new library.
        if (selectedProfile is null) ShowPage(selectedPage);
        // The download source keeps its cache until the catalog is refreshed, so a new cache path
        // is taken over right away.
        if (distribution is not null && cachePath != state.Preferences.CachePath) await RefreshCatalog();
    }

    private LauncherDialog BuildSetupDialog()
    {
        var dialog = new LauncherDialog("Speicherorte einrichten", 700);
        var library = new StoragePathField("Installationsbibliothek", "", () => PickFolder("Installationsbibliothek auswählen"));
        var cache = new StoragePathField("Downloadordner", state.Preferences.CachePath, () => PickFolder("Downloadordner auswählen"));
        dialog.Body.Children.Add(Ui.Text("Die Bibliothek nimmt Spielbasen, Profile, Mods und Sicherungen auf, der Downloadordner die geprüften Archive. Beide brauchen eigene, getrennte Ordner.", 14));
        dialog.Body.Children.Add(library);
        dialog.Body.Children.Add(cache);
        dialog.AddCancel();
        // Read by closeWhen after the action, so the dialog closes only when both registration and
        // the preference update have finished.
        var completed = false;
        dialog.AddAction("Bibliothek einrichten", async () =>
        {
            // Reset on each attempt, so only the attempt that just ran decides whether closeWhen
            // lets the dialog close.
            completed = false;
            // Guards against a second click while validation or registration is still awaited. The
            // finally block clears the flag on every outcome.
            if (storageChangeRunning) throw new InvalidOperationException("Es läuft bereits eine Änderung der Speicherorte.");
            storageChangeRunning = true;
            try
            {
                string libraryInput = library.Input.Text ?? "", cacheInput = cache.Input.Text ?? "";
                // Validation runs on the thread pool against the current library list. It throws
                // StorageLocationException carrying the field at fault.
                var plan = await Task.Run(() => StorageLocations.Validate(libraryInput, cacheInput, runtime.Libraries.List()));
                // The library's name is the last segment of the validated path, so a path ending
                // in Spiele gives Spiele.
                await RegisterStorageLibrary(plan, Path.GetFileName(plan.LibraryPath!));
                // The cache path is stored only after the library is registered, so a failed
                // registration leaves the old cache path in place.
                state.UpdatePreferences(p => p.CachePath = plan.CachePath);
                completed = true;
            }
            // A path error is shown at its field and keeps the dialogue open.
            catch (StorageLocationException error) { (error.Field == StorageLocations.CacheField ? cache : library).ShowError(error.Message); }
            finally { storageChangeRunning = false; }
        }, closeWhen: () => completed);
        return dialog;
    }
}
