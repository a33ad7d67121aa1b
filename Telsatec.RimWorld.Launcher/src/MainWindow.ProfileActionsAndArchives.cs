/*
 * Holds the launcher window's profile actions: cloning, saving settings, uninstalling or deleting
 * a profile, and cleaning the download cache. It also builds a page that lists the vendor's
 * original archives, each of which can be saved to disk. Most actions gather input through a
 * dialog or confirmation and then hand the work to QueueJob as a lambda calling into the runtime
 * or download code. Profile actions pass the profile along with the job, and archive saves pass
 * null. The code reads and updates shared window fields such as state, catalog, distribution,
 * selectedProfile and originalPlatformTab. RedactOperationError strips configured server passwords
 * from error text shown in the UI.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Diagnostics.CodeAnalysis;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private async Task Clone(Profile profile)
    {
        var dialog = new LauncherDialog("Eigene Kopie erstellen", 640);
        TextBox name = new() { Text = profile.Name + " · Meine Kopie" };
        ComboBox lib = LibraryChoice();
        CheckBox saves = new() { Content = "Spielstände ausdrücklich mitkopieren", IsChecked = false };
        dialog.Body.Children.Add(Ui.Text("Eine vollständige unabhängige Kopie mit eingefrorenem Modbestand. Die Spielbasis wird weiter innerhalb ihrer Versionslinie aktualisiert.", 14));
        foreach (Control c in new Control[] { Ui.Text("Name", 14), name, Ui.Text("Bibliothek", 14), lib, saves }) dialog.Body.Children.Add(c);
        // Measuring is awaited before the dialog opens, so the space estimate is already in its
        // text. The estimate counts game and mod bytes only, and user data is excluded.
        ProfileSize size = await runtime.MeasureAsync(profile);
        dialog.Body.Children.Add(Ui.Text("Zusätzlicher Platz für Spiel und Mods: " + Ui.Bytes(size.GameBytes + size.ModsBytes) + " plus ausgewählte Benutzerdaten. Ein laufendes Profil muss zuerst beendet werden.", 13, false));
        dialog.AddCancel("Abbrechen");
        // Library and name are checked only when the button is pressed, and a missing library
        // throws. The clone itself runs as a queued job, so the callback returns a completed task
        // at once.
        dialog.AddAction("Kopie erstellen", () =>
        {
            Library library = lib.SelectedItem as Library ?? throw new InvalidOperationException("Bitte Bibliothek auswählen.");
            string cloneName = RequireName(name.Text);
            // IsChecked is a nullable bool, so a null or indeterminate box counts as "don't copy
            // saves".
            bool copySaves = saves.IsChecked == true;
            // Control values were read into locals above, so the queued job captures plain values
            // rather than reading controls later.
            QueueJob(cloneName + " · Klonen", t => runtime.CloneAsync(profile, library, cloneName, copySaves, t), profile);
            return Task.CompletedTask;
        }, "blue");
        await dialog.ShowDialog<bool>(this);
    }

    private Task SaveProfileSettings(Profile profile, string name, bool automatic, long retention)
    {
        // Manual backups are always kept until deleted, whatever the caller passes. The name goes
        // through RequireName before anything is saved.
        runtime.SaveProfileSettings(profile, RequireName(name), new BackupPolicy { AutomaticEnabled = automatic, AutomaticRetentionCount = retention, KeepManualUntilDeleted = true });
        SetNotice("Profileinstellungen gespeichert.");
        // Re-renders the profile view so the saved values appear.
        ShowProfile(profile);
        return Task.CompletedTask;
    }

    private async Task ApplyDefaultProfileSettings(Profile profile)
    {
        // Copies the global backup preferences onto the profile and keeps its current name
        // unchanged.
        runtime.SaveProfileSettings(profile, profile.Name, new BackupPolicy { AutomaticEnabled = state.Preferences.AutomaticBackups, AutomaticRetentionCount = state.Preferences.BackupRetention, KeepManualUntilDeleted = true });
        // Personal game settings are initialized only when no state exists yet. The current
        // snapshot is read and saved with a fresh GameSettingsValues, so existing personal
        // settings are left alone.
        if (!PersonalGameSettings.HasState(runtime.GetProfileRoot(profile)))
        {
            GameSettingsSnapshot current = await runtime.ReadPersonalSettingsAsync(profile);
            await runtime.SavePersonalSettingsAsync(profile, current, new GameSettingsValues());
        }
    }

    private async Task RemoveProfile(Profile profile, bool entire)
    {
        string message = entire ? "„" + profile.Name + "“ vollständig löschen? Spiel, Mods, Saves, Konfiguration, Sitzungslogs und sämtliche Backups werden entfernt." : "Spiel und Mods von „" + profile.Name + "“ entfernen? UserData mit Saves und Einstellungen sowie Backups bleiben erhalten. Persönliche Mods können nicht aus dem Katalog wiederhergestellt werden.";
        // This check runs before the confirmation, so the user is never asked to confirm an action
        // that cannot be queued.
        if (ProfileJobRunning(profile)) throw new InvalidOperationException("Dieses Profil wird gerade bearbeitet. Bitte den Vorgang zuerst beenden oder abbrechen.");
        if (!await Confirm(entire ? "Profil vollständig löschen" : "Profil deinstallieren", message, entire ? "Vollständig löschen" : "Deinstallieren")) return;
        QueueJob(profile.Name + (entire ? " · Löschen" : " · Deinstallation"), t => entire ? runtime.DeleteAsync(profile, true, t) : runtime.UninstallAsync(profile, true, t), profile);
        // The selection is cleared as soon as the job is queued, not when it finishes.
        selectedProfile = null;
    }

    /// <summary>Entfernt ausschließlich Serverpasswörter aus in der Benutzeroberfläche angezeigten Fehlermeldungen.</summary>
    private string RedactOperationError(string text)
    {
        // Passwords from both server lists are collected, and null or empty ones are skipped
        // because string.Replace throws on an empty search value. For example, with password
        // "abc", "login abc failed" becomes "login [REDACTED] failed". The ordinal comparison
        // leaves "ABC" untouched.
        foreach (string? secret in state.Preferences.Servers.Concat(state.Preferences.CentralServers).Select(server => server.Password).Where(value => !string.IsNullOrEmpty(value)))
        {
            text = text.Replace(secret!, "[REDACTED]", StringComparison.Ordinal);
        }
        return text;
    }

    private async Task CleanCache()
    {
        if (!await Confirm("Downloadcache bereinigen", "Ungenutzte geprüfte Archive entfernen? Bereits installierte Profile bleiben erhalten. Neue Installationen können danach erneut einen Download benötigen.", "Cache bereinigen")) return;
        // Without a configured distribution, a cache on the preferences path is created, so
        // cleanup still works offline.
        DownloadCache cache = distribution?.Cache ?? new DownloadCache(http, state.Preferences.CachePath);
        // Task.Run keeps the file work off the UI thread, and the result is the number of bytes
        // freed.
        long freed = await Task.Run(() => cache.Cleanup());
        cacheCleanup = cache.LastCleanup;
        // The label exists only once the page showing it has been built.
        if (cacheCleanupLabel is not null) cacheCleanupLabel.Text = CacheCleanupText();
        SetNotice(Ui.Bytes(freed) + " aus dem ungenutzten Cache entfernt." + (cacheCleanup.Error is null ? "" : " " + cacheCleanup.Error));
    }

    private Control OriginalArchives()
    {
        StackPanel page = Ui.Stack();
        page.Spacing = 18;
        page.Children.Add(Ui.Split(Ui.Header("Originalarchive", "Originale Hersteller-ZIPs für Windows, macOS und Linux."), Ui.Button("Katalog aktualisieren", async () => await RefreshCatalog(), "ghost")));
        page.Children.Add(Ui.Text("Wähle eine Plattform und für jedes Archiv einen Speicherort. Die Dateien werden unverändert heruntergeladen und geprüft; diese Aktion installiert oder startet kein Spiel.", 13, false));
        // Each tab gets a lazy builder plus its index. The builder writes that index back to
        // originalPlatformTab, so a rebuilt page reopens the last chosen tab.
        page.Children.Add(Ui.Tabs([("Alle Plattformen", () => OriginalArchiveRows(null, 0)), ("Windows", () => OriginalArchiveRows("windows", 1)), ("macOS", () => OriginalArchiveRows("macos", 2)), ("Linux", () => OriginalArchiveRows("linux", 3))], originalPlatformTab));
        return Ui.Scroll(page);
    }

    private Control OriginalArchiveRows(string? platform, int tab)
    {
        originalPlatformTab = tab;
        StackPanel list = Ui.Stack();
        list.Spacing = 12;
        if (catalog is null)
        {
            // With no catalog loaded, an empty state with a retry button is shown instead of rows.
            list.Children.Add(Ui.Empty("Archivkatalog momentan nicht verfügbar", "Ein bereits geladener Katalog und verifizierte Cachedateien bleiben offline nutzbar.", Ui.Button("Erneut prüfen", async () => await RefreshCatalog(), null)));
            return list;
        }
        // Newest game line comes first. Version.TryParse needs at least major.minor, so "1.5"
        // sorts before "1.4", while "1" or "beta" become 0.0 and sink to the bottom. Ties are
        // broken by build number descending, then Windows, macOS and the rest, then base before
        // DLC, then component name.
        List<OriginalDownload> offers = [.. catalog.OriginalDownloads.Where(x => platform is null || x.Platform == platform).OrderByDescending(x => Version.TryParse(x.GameLine, out Version? version) ? version : new Version(0, 0)).ThenByDescending(x => x.Build).ThenBy(x => x.Platform switch { "windows" => 0, "macos" => 1, _ => 2 }).ThenBy(x => x.Kind == "base" ? 0 : 1).ThenBy(x => x.Component)];
        if (offers.Count is 0) list.Children.Add(Ui.Empty("Keine passenden Originalarchive veröffentlicht", "Hier erscheinen ausschließlich die tatsächlich bereitgestellten Herstellerarchive der gewählten Plattform."));
        foreach (OriginalDownload offer in offers)
        {
            WrapPanel facts = new();
            // An architecture badge is added only when the value is not blank.
            foreach (string fact in new[] { PlatformName(offer.Platform), "RimWorld " + offer.GameLine, "Build " + offer.Build.ToString(), offer.Kind == "base" ? "Basisspiel" : "DLC" }.Concat(string.IsNullOrWhiteSpace(offer.Architecture) ? [] : [offer.Architecture!]))
            {
                Border badge = Ui.Badge(fact);
                badge.Margin = new Thickness(0, 0, 6, 0);
                facts.Children.Add(badge);
            }
            // Backslashes are turned into slashes so GetFileName finds the last segment on every
            // OS, since Unix builds do not split on backslash.
            TextBlock path = Ui.PathText(Path.GetFileName(offer.Artifact.Path.Replace('\\', '/')));
            path.MaxWidth = 570;
            path.HorizontalAlignment = HorizontalAlignment.Left;
            StackPanel left = Ui.Stack(Ui.Text(offer.Component, 18, true), facts, path);
            left.Spacing = 7;
            StackPanel right = Ui.Stack(
                Ui.Text(Ui.Bytes(offer.Artifact.SizeBytes), 13, false),
                Ui.Button(Ui.Row(Ui.Icon("download"), Ui.Text("Speichern unter …", 13, false)), async () => await SaveOriginalArchive(offer), "blue"));
            right.Spacing = 8;
            list.Children.Add(Ui.Panel(Ui.Split(left, right)));
        }
        return list;
    }

    [SuppressMessage("Usage", "VSTHRD103:Call async methods when in an async method", Justification = "StorageProvider.SaveFilePickerAsync is the official asynchronous Avalonia dialog API.")]
    private async Task SaveOriginalArchive(OriginalDownload offer)
    {
        // Runs before the picker opens and again after it, because the async dialog leaves time
        // for the queue state to change.
        EnsureCanQueue(null);
        CatalogClient feed = distribution ?? throw new InvalidOperationException("Die Downloadquelle ist noch nicht eingerichtet oder nicht verfügbar.");
        string archiveName = Path.GetFileName(offer.Artifact.Path.Replace('\\', '/'));
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Originalarchiv speichern",
            SuggestedFileName = archiveName,
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("ZIP-Archiv") { Patterns = ["*.zip"] }]
        });
        // Returns quietly when the picker is cancelled or the file has no local path.
        if (file?.TryGetLocalPath() is not string destination) return;
        // An existing file or directory at the target is refused, so nothing is overwritten.
        if (File.Exists(destination) || Directory.Exists(destination)) throw new InvalidOperationException("Die Zieldatei existiert bereits. Bitte einen anderen Dateinamen wählen; vorhandene Dateien werden nicht überschrieben.");
        EnsureCanQueue(null);
        QueueJob(offer.Component + " · Originalarchiv speichern", async (token, progress) =>
        {
            // The download draws on the distribution's cache and base URI, and the returned path
            // is reported as the final progress message.
            string saved = await OriginalDownloads.SaveAsync(offer, feed.Cache, feed.BaseUri, destination, progress, token);
            progress.Report(new OperationProgress("Archiv gespeichert", saved));
        }, null);
        SetNotice("Originalarchiv wird zum gewählten Ziel gespeichert. Fortschritt unter Aktivitäten.");
    }

    /// <summary>
    /// Unknown platform identifiers are shown unchanged.
    /// </summary>
    private static string PlatformName(string platform) => platform switch
    {
        "windows" => "Windows",
        "macos" => "macOS",
        "linux" => "Linux",
        _ => platform
    };
}
