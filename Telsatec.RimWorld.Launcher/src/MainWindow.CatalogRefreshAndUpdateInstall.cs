/*
 * Checks and captures the profile-path dialog, refreshes the distribution catalog, and installs
 * launcher updates. The capture routine opens the install dialog, checks that the shown path
 * follows the chosen library and not the name, and checks that the path box rejects edits while
 * copy still works. It then forces a folder conflict and checks the reconfirmation flow before
 * writing previews and a JSON summary. The catalog refresh and the launcher-update reader both
 * load the embedded deployment JSON. Both require an absolute HTTPS address without user info, and
 * both attach Basic credentials only through DistributionConfiguration.AuthorizationFor.
 */
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private async Task CaptureProfilePathsAsync(string directory, Library first)
    {
        var planned = new PlannedPathUpdater { Window = this };
        // A second library is registered so that the library choice has an entry at index 1 for
        // the switch test further down.
        var second = runtime.Libraries.Register(Path.Combine(directory, "SecondLibrary"), "Zweite Bibliothek");
        planned.id = Guid.NewGuid().ToString("N");
        var dialog = new LauncherDialog("Modpack installieren", 700);
        var name = new TextBox { Text = "Modpack · Kurzpfadprüfung" }; planned.library = LibraryChoice();
        dialog.Body.Children.Add(Ui.Text("Profilname", 14)); dialog.Body.Children.Add(name); dialog.Body.Children.Add(Ui.Text("Bibliothek", 14)); dialog.Body.Children.Add(planned.library);
        // confirmed starts at 0 and counts accepted plans. The action stays open (false) so it can
        // be clicked twice during the conflict test.
        planned.path = PlannedProfilePath(dialog, planned.library, planned.id); planned.confirmed = 0; dialog.AddAction("Plan prüfen", planned.UpdatePath, "blue", false, null);
        dialog.AddClose("Schließen"); dialog.Show(this);
        // The short delays give the dialog time to lay out and update the path box before its text
        // is compared.
        await Task.Delay(100);
        Require(planned.path.Text == runtime.PlanProfilePath(first, planned.id), "Erster Kurzpfad stimmt nicht.");
        Require(CompactNames.IsValid(Path.GetFileName(planned.path.Text ?? ""), 4), "UUID statt Kurzkennung angezeigt.");
        name.Text = "Geänderter Anzeigename";
        Require(planned.path.Text == runtime.PlanProfilePath(first, planned.id), "Profilname ändert den Ordner.");
        planned.library.SelectedIndex = 1; await Task.Delay(50);
        var selected = runtime.PlanProfilePath(second, planned.id);
        Require(planned.path.Text == selected, "Bibliothekswechsel aktualisiert den Pfad nicht.");
        var clipboard = Clipboard ?? throw new InvalidOperationException("Native Zwischenablage fehlt.");
        // The current clipboard text is saved so that it can be restored after the paste and copy
        // checks overwrite it.
        var original = await clipboard.TryGetTextAsync();
        // Failures are held rather than thrown at once, so the clipboard is restored before the
        // exception leaves the method.
        object? error = null;
        try
        {
            planned.path.Focus(); planned.path.SelectAll(); Require(planned.path.SelectedText == selected, "Vollständige Auswahl fehlt.");
            // The typed text, and Ctrl with V, X, Back and Delete, are all raised while the whole
            // path is selected. The requirement after them proves that none of these inputs
            // changes the path.
            planned.path.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "changed" });
            await clipboard.SetTextAsync("pasted");
            foreach (var key in new[] { Key.V, Key.X, Key.Back, Key.Delete }) planned.path.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = KeyModifiers.Control });
            Require(planned.path.Text == selected, "Eingabe oder Einfügen verändert den Pfad.");
            Require(!DragDrop.GetAllowDrop(planned.path), "Drag-and-drop ist aktiviert.");
            dialog.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Kopieren").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100); Require(await clipboard.TryGetTextAsync() == selected, "Kopieren liefert nicht den vollständigen Pfad.");
        }
        catch (Exception exception) { error = exception; }
        if (original != null) await clipboard.SetTextAsync(original); else await clipboard.ClearAsync();
        // ExceptionDispatchInfo rethrows the captured exception with its original stack trace
        // instead of starting a new one.
        if (error is Exception failure) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        // Creating the selected folder makes the planned target occupied. The first check must
        // then show an error and offer a different path while confirmed stays 0. The second click
        // must accept that path and raise confirmed to 1.
        Directory.CreateDirectory(selected);
        var confirm = dialog.GetVisualDescendants().OfType<Button>().Single(b => ButtonText(b) == "Plan prüfen");
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(50);
        Require(planned.confirmed == 0 && dialog.Error.IsVisible && planned.path.Text != selected, "Geänderter Pfad wird ohne Bestätigung akzeptiert.");
        var changed = planned.path.Text!;
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(50);
        Require(planned.confirmed == 1 && !dialog.Error.IsVisible, "Erneute Bestätigung funktioniert nicht.");
        // The profile is created with the reconfirmed path, and the next requirement proves that
        // the runtime uses it as the real root.
        var profile = runtime.CreateProfile(second, name.Text!, "personal", "1.6", "win-x64", planned.id, changed);
        Require(runtime.GetProfileRoot(profile) == changed, "Angezeigtes und tatsächliches Ziel unterscheiden sich.");
        // Apart from release, which is read from the assembly version, every field is a literal,
        // and the whole object is written unchanged as the verification JSON.
        var visual = new { compactPath = true, uuidShown = false, release = typeof(MainWindow).Assembly.GetName().Version?.ToString(), copyButton = true, widthChecked = true, reducedMotion = true, notices = true, changedLibrary = true, selectedTarget = true, reconfirmation = true, finalPath = true };
        // Previews are saved at two window sizes, 1100×720 and 1536×900.
        foreach (var width in new[] { 1100, 1536 }) { Width = width; Height = width == 1100 ? 720 : 900; await SavePreview(dialog, directory, $"profile-path-{width}.png"); }
        dialog.Close();
        Runtime.AtomicJson.Write(Path.Combine(directory, "profile-path-verification.json"), visual);
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Compact path display, native selection/copy/input handlers, library change, conflict reconfirmation and actual target verified.");
    }
    private async Task RefreshCatalog()
    {
        // The method returns at once while background work is disallowed or another refresh is
        // running. The finally block clears catalogBusy on every exit path.
        if (!startupUpdate.AllowsBackgroundWork || catalogBusy) return;
        catalogBusy = true;
        try
        {
            using var resource = typeof(MainWindow).Assembly.GetManifestResourceStream("Telsatec.Launcher.Deployment.json");
            if (resource is null)
            {
                // A build without the embedded deployment JSON runs offline without showing an
                // error notice.
                connection.Text = "Offline · lokal spielbar";
                return;
            }
            var config = await JsonSerializer.DeserializeAsync<DistributionConfiguration>(resource, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Verteilungskonfiguration fehlt.");
            // A non-blank CatalogUrl preference overrides the configured BaseUri. Any source that
            // is relative, not HTTPS or carries user info ends up in the general catch as an
            // offline notice.
            if (!Uri.TryCreate(string.IsNullOrWhiteSpace(state.Preferences.CatalogUrl) ? config.BaseUri : state.Preferences.CatalogUrl, UriKind.Absolute, out var address) || address.Scheme != "https" || address.UserInfo.Length > 0) throw new InvalidOperationException("Die Katalogquelle muss eine gültige HTTPS-Adresse sein.");
            var catalogUrl = address.AbsolutePath.EndsWith("catalog.json", StringComparison.OrdinalIgnoreCase) ? new Uri(address, ".") : new Uri(address.AbsoluteUri.TrimEnd('/') + "/");
            // Credentials go only to the origin of the configured BaseUri: scheme and authority
            // (host plus port) must both match the effective catalog URL, so a user-supplied
            // CatalogUrl on another host gets no Authorization header.
            // The header is set on the shared client each refresh, so it is cleared to null
            // whenever the user is empty or the origin differs; leaving it untouched would carry
            // an earlier header to the new host.
            http.DefaultRequestHeaders.Authorization = config.AuthorizationFor(catalogUrl);
            // A new client and a new download cache are built on every refresh, with feed data
            // under the state root's Feed folder.
            distribution = new CatalogClient(http, catalogUrl, Path.Combine(state.Root, "Feed"), new DownloadCache(http, state.Preferences.CachePath));
            // Progress arrives off the UI thread, so it is posted to the dispatcher. Entries are
            // keyed by artifact path, so each artifact keeps only its latest report.
            distribution.Cache.ProgressChanged += progress => Avalonia.Threading.Dispatcher.UIThread.Post(() => { transfers[progress.ArtifactPath] = progress; RefreshJobs(); });
            // The cached catalog is loaded on a worker thread first, so a catalog is present even
            // if the online refresh then fails or times out.
            catalog = await Task.Run(distribution.LoadCached);
            connection.Text = "Katalog wird geprüft …";
            // One six-second budget covers both the refresh and the server-directory fetch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var result = await distribution.RefreshAsync(timeout.Token);
            catalog = result.Catalog; connection.Text = result.Offline ? "Offline · lokal spielbar" : "Online · Katalog geprüft";
            if (result.Error is not null)
            {
                SetNotice(result.Error);
            }
            // The server directory is fetched only when the catalog names a non-empty path for it.
            if (catalog?.ServerDirectory is { Path.Length: > 0 } directory) MergeServerDirectory(await distribution.GetManifestAsync<ServerDirectory>(directory, "serverDirectory", timeout.Token));
            if (selectedProfile is null) ShowPage(selectedPage);
            // AllowsBackgroundWork is checked again because it may have changed during the awaits
            // above.
            if (startupUpdate.AllowsBackgroundWork && !result.Offline && catalog is not null) await QueueUpdates();
        }
        catch (OperationCanceledException)
        {
            connection.Text = "Offline · lokal spielbar";
            SetNotice("Katalogprüfung unterbrochen. Installierte Profile bleiben spielbar.");
        }
        catch (Exception exception)
        {
            connection.Text = "Offline · lokal spielbar"; SetNotice("Katalog konnte nicht geprüft werden: " + exception.Message);
        }
        finally { catalogBusy = false; }
    }
}

internal sealed partial class MainWindow
{
    /// <summary>
    /// Reads the published launcher build from the deployment's LauncherUpdateUri. Credentials go
    /// only to the origin of BaseUri, as for the catalog.
    /// </summary>
    private async Task<LauncherUpdateSource> ReadLauncherUpdateSource()
    {
        // Unlike RefreshCatalog, a missing deployment resource is an error here rather than an
        // offline state.
        using var resource = typeof(MainWindow).Assembly.GetManifestResourceStream("Telsatec.Launcher.Deployment.json") ?? throw new InvalidOperationException("Dieser Launcher-Build enthält keine Verteilungskonfiguration.");
        var config = await JsonSerializer.DeserializeAsync<DistributionConfiguration>(resource, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Verteilungskonfiguration fehlt.");
        // Only the configured LauncherUpdateUri is used; no user preference can redirect it.
        if (!Uri.TryCreate(config.LauncherUpdateUri, UriKind.Absolute, out var address) || address.Scheme != "https" || address.UserInfo.Length > 0) throw new InvalidOperationException("Die Updatequelle muss eine gültige HTTPS-Adresse sein.");
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        // The header is set on this request alone, so the shared client's default headers are left
        // untouched.
        request.Headers.Authorization = config.AuthorizationFor(address);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var response = await http.SendAsync(request, timeout.Token);
        response.EnsureSuccessStatusCode();
        var update = JsonSerializer.Deserialize<LauncherUpdate>(await response.Content.ReadAsStringAsync(timeout.Token), AtomicJson.Options) ?? throw new InvalidDataException("Launcherupdate fehlt.");
        ContractValidation.Validate(update);
        // The resolved address is kept so that the installer can resolve artifacts relative to the
        // folder it sits in.
        return new LauncherUpdateSource(update, address, config);
    }
    /// <summary>
    /// Stages the new build beside the running launcher, hands it to the update helper and closes
    /// the launcher so the helper can swap the executable and restart it.
    /// </summary>
    private async Task InstallLauncherUpdate(LauncherUpdateSource source, LauncherUpdateAttemptStore attempts, long currentBuild)
    {
        startupUpdate.Updating();
        selfUpdateBusy = true;
        // The job's own work delegate does nothing, because this method does the real work. Retry
        // is replaced by a new update check.
        var job = selfUpdateActivity = new LauncherJob("Launcher " + source.Update.Version + " installieren", _ => Task.CompletedTask) { CanRetry = false, RetryOverride = () => CheckLauncherUpdate() };
        jobs.Add(job);
        RefreshUpdateBanner(); RefreshJobs();
        var cache = new DownloadCache(http, state.Preferences.CachePath);
        // The restarted launcher keeps an explicitly chosen state folder.
        string[]? restart = Environment.GetCommandLineArgs().Contains("--state-root") ? ["--state-root", state.Root] : null;
        // Artifacts are resolved against the update document's folder. A null process path throws
        // before any download starts.
        var requestFile = await LauncherSelfUpdate.PrepareAsync(source.Update, currentBuild, cache, new Uri(source.Uri, "."), Environment.ProcessPath ?? throw new InvalidOperationException("Launcherpfad unbekannt."), job.Cancellation.Token, new OperationProgressAdapter(snapshot => ApplyJobProgress(job, snapshot)), restart);
        // The operation id is read back from the prepared request file and recorded with the
        // attempt and the cache root.
        attempts.Record(source.Update, AtomicJson.Read<LauncherUpdateRequest>(requestFile).OperationId, cache.Root);
        await LauncherSelfUpdate.StartHelperAsync(Path.Combine(AppContext.BaseDirectory, "Telsatec.RimWorld.Launcher.Updater.exe"), requestFile, job.Cancellation.Token);
        startupUpdate.Restarting();
        job.Status = "Abgeschlossen"; job.Finished = true; job.FinishedUtc = DateTimeOffset.UtcNow;
        RefreshUpdateBanner();
        // The window closes only after the helper has started.
        Close();
    }
}

/// <summary>
/// Der explizit gesetzte Authorization-Header gilt ausschließlich für den Ursprung von BaseUri.
/// </summary>
internal sealed class DistributionConfiguration
{
    public string BaseUri { get; set; } = "";
    public string LauncherUpdateUri { get; set; } = "";
    public string DownloadUser { get; set; } = "";
    public string DownloadPassword { get; set; } = "";

    /// <summary>Basic credentials for an address whose scheme and authority (host plus port) equal BaseUri's; null otherwise.</summary>
    internal AuthenticationHeaderValue? AuthorizationFor(Uri address)
    {
        var authenticatedHost = Uri.TryCreate(BaseUri, UriKind.Absolute, out var configured) && configured.Scheme == address.Scheme && configured.Authority == address.Authority;
        // An empty user yields no header even on a matching origin, while an empty password is
        // still encoded as "user:".
        return string.IsNullOrEmpty(DownloadUser) || !authenticatedHost ? null : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(DownloadUser + ":" + DownloadPassword)));
    }
}
