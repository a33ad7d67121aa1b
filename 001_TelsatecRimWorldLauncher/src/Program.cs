using System;
using Avalonia;
using Avalonia.Controls;
using Telsatec.RimWorld.Shared;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private async Task InstallBase(CatalogGame offer)
    {
        if (distribution == null) throw new InvalidOperationException("Keine verifizierte Downloadquelle verfügbar.");
        if (runtime.Libraries.List().Count == 0)
        {
            // With no library configured the setup dialog runs first; if the user leaves it
            // without adding one, the install is abandoned without an error.
            await ShowSetup();
            if (runtime.Libraries.List().Count == 0) return;
        }
        GameRelease manifest = await distribution.GetManifestAsync<GameRelease>(offer.Manifest, "gameRelease");
        var dialog = new LauncherDialog("RimWorld " + offer.Line + " installieren");
        var library = LibraryChoice();
        var budget = Ui.Text("", 13);
        dialog.Body.Children.Add(Ui.Text($"Build {manifest.Build}\nDownload: {Ui.Bytes(manifest.Components.Sum(x => x.Archive.SizeBytes))}\nEntpackt: {Ui.Bytes(manifest.UnpackedSizeBytes)}\nTemporärer Platz wird vor dem Installieren je Laufwerk geprüft."));
        dialog.Body.Children.Add(Ui.Text("Zielbibliothek"));
        dialog.Body.Children.Add(library);
        var basePath = PlannedPath(dialog, "Geplanter Spielbasis-Ordner");
        var vanillaPath = PlannedPath(dialog, "Vanilla-Profil in dieser Bibliothek");
        dialog.Body.Children.Add(budget);
        void UpdatePlanPreview()
        {
            if (library.SelectedItem is not Library selectedLibrary)
            {
                budget.Text = "Bitte eine Bibliothek wählen.";
                return;
            }
            try
            {
                BaseInstallationPlan plan = runtime.PlanBaseInstallation(selectedLibrary, manifest);
                basePath.Text = plan.BasePath;
                vanillaPath.Text = plan.VanillaPath;
                // The required space is the unpacked game plus the offer's extra volume plus one
                // vanilla copy, because installing the base also prepares the vanilla profile in
                // the same library.
                long required = manifest.UnpackedSizeBytes + offer.ExtraVolumeBytes + Telsatec.RimWorld.Runtime.RuntimeService.VanillaCopyBytes;
                // A shortfall throws here and the catch below shows the message in place of the
                // budget line, so the preview never blocks the dialog by itself.
                runtime.CheckFreeSpace(selectedLibrary.FullPath, required);
                budget.Text = $"Freier Platz ausreichend. Benötigt am Ziel: {Ui.Bytes(required)}.";
            }
            catch (Exception ex)
            {
                budget.Text = ex.Message;
            }
        }
        library.SelectionChanged += (_, _) => UpdatePlanPreview();
        UpdatePlanPreview();
        dialog.Body.Children.Add(Ui.Text("Komponenten: " + string.Join(", ", manifest.Components.Select(x => x.Id)), 13));
        dialog.AddCancel();
        dialog.AddAction("Installation starten", async () =>
        {
            if (library.SelectedItem is not Library selectedLibrary) throw new InvalidOperationException("Bitte eine Bibliothek auswählen.");
            // The plan is computed again at confirm time and checked against the path the user
            // saw, so a library or layout change after the preview cannot silently install
            // somewhere else. Both expected paths are handed to the job for the runtime to check
            // once more.
            string expectedBase = ConfirmPlannedPath(basePath, runtime.PlanBaseInstallation(selectedLibrary, manifest).BasePath);
            string expectedVanilla = ConfirmPlannedPath(vanillaPath, runtime.PlanBaseInstallation(selectedLibrary, manifest).VanillaPath);
            QueueJob("RimWorld " + offer.Line, async (ct, progress) =>
            {
                BaseInstallationResult result = await runtime.InstallBaseAsync(distribution, offer.Manifest, offer.Sha256, selectedLibrary, offer.Line, ct, progress);
                progress.Report(new OperationProgress(OperationStage.CreatingCopy, 0, 0, true, "Vanilla-Profil wird vorbereitet"));
                // Cancellation is checked between the base install and the vanilla copy, so a job
                // cancelled during the base install does not go on to start the copy.
                ct.ThrowIfCancellationRequested();
                // The vanilla profile is only created against the confirmed base and profile
                // paths; default settings are applied only when the profile is new, so an existing
                // vanilla profile keeps its settings.
                VanillaProvisionResult vanilla = await runtime.EnsureVanillaFromBaseAsync(result.Installation, ct, expectedBasePath: expectedBase, expectedProfilePath: expectedVanilla);
                if (vanilla.Created) await ApplyDefaultProfileSettings(vanilla.Profile);
            });
        }, primary: true);
        await dialog.ShowDialog<bool>(this);
    }

    private async Task OfferMissingVanilla(BaseInstallation installation)
    {
        Library library = runtime.Libraries.Require(installation.LibraryId);
        // The release manifest is read from the directory above the installation root, with a read
        // limit of 8388608 bytes. The result is dereferenced as non-null.
        GameRelease release = AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installation.Root)!, "game-release.json"), 8388608)!;
        BaseInstallationPlan plan = runtime.PlanBaseInstallation(library, release);
        // An existing vanilla profile is never replaced; the user only gets a notice.
        if (plan.VanillaExists)
        {
            SetNotice("Ein Vanilla-Profil für diese Bibliothek und Spielversion ist bereits vorhanden und bleibt erhalten.");
            return;
        }
        var dialog = new LauncherDialog("Vanilla-Profil ergänzen");
        dialog.Body.Children.Add(Ui.Text($"RimWorld {installation.GameLine} erhält eine unabhängige Spielkopie mit eigener UserData. Zusätzlicher Platz: {Ui.Bytes(plan.VanillaCopyBytes)}. Die vorhandene Basis bleibt erhalten."));
        var path = PlannedPath(dialog, "Geplanter Profilordner");
        path.Text = plan.VanillaPath;
        dialog.AddCancel();
        dialog.AddAction("Vanilla-Profil vorbereiten", () => { string expected = ConfirmPlannedPath(path, runtime.PlanBaseInstallation(library, release).VanillaPath); QueueJob("RimWorld " + installation.GameLine + " · Vanilla vorbereiten", async (ct, p) => { VanillaProvisionResult vanilla = await runtime.EnsureVanillaFromBaseAsync(installation, ct, p, expected); if (vanilla.Created) await ApplyDefaultProfileSettings(vanilla.Profile); }); return Task.CompletedTask; }, primary: true);
        await dialog.ShowDialog<bool>(this);
    }

    private async Task InstallPack(CatalogPack pack)
    {
        if (catalog == null || distribution == null) throw new InvalidOperationException("Keine verifizierte Downloadquelle verfügbar.");
        if (runtime.Libraries.List().Count == 0)
        {
            await ShowSetup();
            if (runtime.Libraries.List().Count == 0) return;
        }
        CatalogGame game = catalog.Games.FirstOrDefault(x => x.Platform == HostPlatform)
            ?? throw new InvalidOperationException("Keine passende Spielbasis für diese Plattform veröffentlicht.");
        var dialog = new LauncherDialog("Modpack installieren", 700);
        // Releases are sorted newest sequence first, so index 0, selected by default, is the
        // latest release.
        var releases = pack.Releases.OrderByDescending(x => x.Sequence).ToList();
        var releaseChoice = new ComboBox { ItemsSource = releases, DisplayMemberBinding = new Avalonia.Data.Binding("Label"), SelectedIndex = 0 };
        var pin = new CheckBox { Content = "Dieses Modpack-Release festhalten (zusätzliches historisches Profil)" };
        var name = new TextBox { Text = pack.Name };
        var library = LibraryChoice();
        var info = Ui.Text("Release auswählen, um den Installationsumfang zu prüfen.", 13);
        // The profile id is fixed once per dialog, so the previewed profile path and the path
        // confirmed and installed to belong to the same id.
        string plannedProfileId = Guid.NewGuid().ToString("N");
        Task RefreshReleaseInfo()
        {
            if (releaseChoice.SelectedItem is not CatalogPackRelease release) return Task.CompletedTask;
            // Non-pinnable releases cannot be toggled, and the checkbox state follows the
            // release's pinnable flag each time the selection changes.
            pin.IsHitTestVisible = release.Pinnable;
            pin.IsChecked = release.Pinnable;
            long installedModsBytes = runtime.GetInstallation(game.Id).Bytes;
            // An installed size of 0 means the base is not yet installed, so the figure then also
            // covers the base; the text below labels the two cases.
            long required = release.Manifest.UnpackedSizeBytes + installedModsBytes + pack.ExtraVolumeBytes + RuntimeService.VanillaCopyBytes;
            info.Text = $"RimWorld {game.Line} · Installiert: {Ui.Bytes(installedModsBytes)}\nDownload: {Ui.Bytes(release.Manifest.Components.Sum(x => x.Archive.SizeBytes))} · Entpackt: {Ui.Bytes(release.Manifest.UnpackedSizeBytes)}\nZiel frei erforderlich: {(installedModsBytes == 0 ? Ui.Bytes(required) + " (enthält Spielbasis)" : Ui.Bytes(required) + " (ohne Spielbasis)")}";
            // The free-space check throws when space is short. From the library handler that
            // exception becomes the info text; from the initial call before the dialog opens it
            // propagates out of InstallPack.
            if (library.SelectedItem is Library selectedLibrary) runtime.CheckFreeSpace(selectedLibrary.FullPath, required);
            return Task.CompletedTask;
        }
        releaseChoice.SelectionChanged += async (_, _) => await RefreshReleaseInfo();
        dialog.Body.Children.Add(Ui.Text(pack.Name, 22, true));
        dialog.Body.Children.Add(Ui.Text(pack.Description));
        dialog.Body.Children.Add(Ui.Text("Profilname"));
        dialog.Body.Children.Add(name);
        dialog.Body.Children.Add(Ui.Text("Release"));
        dialog.Body.Children.Add(releaseChoice);
        dialog.Body.Children.Add(pin);
        dialog.Body.Children.Add(Ui.Text("Bibliothek"));
        dialog.Body.Children.Add(library);
        dialog.Body.Children.Add(info);
        var profilePath = PlannedProfilePath(dialog, library, plannedProfileId);
        library.SelectionChanged += async (_, _) =>
        {
            try { await RefreshReleaseInfo(); }
            catch (Exception ex) { info.Text = ex.Message; }
        };
        dialog.AddCancel();
        dialog.AddAction("Spiel und Modpack installieren", async () =>
        {
            if (releaseChoice.SelectedItem is not CatalogPackRelease release || library.SelectedItem is not Library selectedLibrary)
                throw new InvalidOperationException("Bitte Release und Bibliothek auswählen.");
            string profileName = RequireName(name.Text);
            string expectedProfile = ConfirmPlannedPath(profilePath, runtime.PlanProfilePath(selectedLibrary, plannedProfileId));
            QueueJob(profileName, async (ct, progress) =>
            {
                BaseInstallationResult baseInstall = await runtime.InstallBaseAsync(distribution, game.Manifest, game.Sha256, selectedLibrary, game.Line, ct, progress);
                progress.Report(new OperationProgress(OperationStage.CreatingCopy, 0, 0, true, "Vanilla-Profil wird vorbereitet"));
                ct.ThrowIfCancellationRequested();
                // The vanilla profile is ensured before the pack is installed, bound only to the
                // base root of this install; unlike InstallBase, no vanilla path preview is
                // confirmed here.
                await runtime.EnsureVanillaFromBaseAsync(baseInstall.Installation, ct, expectedBasePath: baseInstall.Installation.Root);
                // Each run stages into its own fresh folder under .installations/.staging in the
                // target library.
                await runtime.InstallPackAsync(distribution, selectedLibrary, baseInstall.Installation, release.Manifest, release.ExtraVolumeBytes, release.Sequence, pin.IsChecked == true, profileName, ct, progress, plannedProfileId, expectedProfile, Path.Combine(selectedLibrary.FullPath, ".installations", ".staging", Guid.NewGuid().ToString("N")));
            });
        }, primary: true);
        await RefreshReleaseInfo();
        await dialog.ShowDialog<bool>(this);
    }

    private async Task CreateVanilla()
    {
        if (runtime.Libraries.List().Count == 0) { await ShowSetup(); if (runtime.Libraries.List().Count == 0) return; }
        var installations = runtime.ListInstallations();
        // Profiles can only be copied from an installed base, so with none the user is sent to the
        // installations page.
        if (installations.Count == 0) { ShowPage("Installationen"); SetNotice("Installiere zuerst eine RimWorld-Basisversion."); return; }
        var dialog = new LauncherDialog("Vanilla-Profil erstellen");
        var source = new ComboBox { ItemsSource = installations, DisplayMemberBinding = new Avalonia.Data.Binding("ReleaseId"), SelectedIndex = 0 };
        var name = new TextBox { Text = "Vanilla" };
        var library = LibraryChoice();
        string plannedProfileId = Guid.NewGuid().ToString("N");
        dialog.Body.Children.Add(Ui.Text("Name"));
        dialog.Body.Children.Add(name);
        dialog.Body.Children.Add(Ui.Text("Spielbasis"));
        dialog.Body.Children.Add(source);
        dialog.Body.Children.Add(Ui.Text("Zielbibliothek"));
        dialog.Body.Children.Add(library);
        dialog.Body.Children.Add(Ui.Text("Das Profil bekommt eine vollständige Spielkopie und eigene UserData. Die Basisinstallation wird niemals direkt gestartet.", 13));
        var profilePath = PlannedProfilePath(dialog, library, plannedProfileId);
        dialog.AddCancel();
        dialog.AddAction("Profil erstellen", () =>
        {
            BaseInstallation basis = source.SelectedItem as BaseInstallation ?? throw new InvalidOperationException("Bitte eine Spielbasis auswählen.");
            Library lib = library.SelectedItem as Library ?? throw new InvalidOperationException("Bitte eine Bibliothek auswählen.");
            string profileName = RequireName(name.Text);
            string expectedProfile = ConfirmPlannedPath(profilePath, runtime.PlanProfilePath(lib, plannedProfileId));
            QueueJob(profileName + " · Kopie erstellen", async ct => { var profile = await runtime.CreateVanillaFromBaseAsync(lib, profileName, basis, ct, plannedProfileId, expectedProfile); await ApplyDefaultProfileSettings(profile); });
            return Task.CompletedTask;
        }, primary: true);
        await dialog.ShowDialog<bool>(this);
    }

    private async Task AddExternal()
    {
        var dialog = new LauncherDialog("Externe Installation verknüpfen");
        var name = new TextBox { Watermark = "Name" };
        var target = new TextBox { Watermark = "Spiel-EXE oder steam://rungameid/294100" };
        dialog.Body.Children.Add(Ui.Text("Externe Installationen werden unverändert normal gestartet. Steam bitte über steam://rungameid/294100 verknüpfen."));
        dialog.Body.Children.Add(name);
        dialog.Body.Children.Add(Ui.Split(target, Ui.Button("Auswählen", async () => { string? file = await PickFile("Spiel auswählen", new[] { "*.exe", "*.app" }); if (file != null) target.Text = file; }, fill: true)));
        dialog.AddCancel();
        // The Steam run URL is accepted as is; any other target must exist as a file or directory,
        // since .app bundles on macOS are directories.
        dialog.AddAction("Verknüpfen", () => { string value = target.Text?.Trim() ?? ""; if (value != "steam://rungameid/294100" && !File.Exists(value) && !Directory.Exists(value)) throw new InvalidOperationException("Die ausgewählte Installation ist nicht vorhanden."); state.Preferences.ExternalInstallations.Add(new ExternalInstallation { Name = RequireName(name.Text), Target = value }); state.Save(); return Task.CompletedTask; }, primary: true);
        await dialog.ShowDialog<bool>(this);
        // The installations page is shown again after the dialog closes, whether or not a link was
        // added.
        ShowPage("Installationen");
    }

    /// <summary>
    /// Whitespace-only or null names are rejected; valid names are stored trimmed.
    /// </summary>
    private static string RequireName(string? value) => string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException("Bitte einen Namen eingeben.") : value.Trim();

    private void MergeServerDirectory(ServerDirectory directory)
    {
        state.MergeServerDirectory(directory);
    }

    internal async Task<LauncherDialog> BuildJoinDialog(Profile profile)
    {
        // Evaluating join capability runs off the UI thread, since it inspects the profile.
        MultiplayerCapability capability = await Task.Run(() => runtime.EvaluateMultiplayerJoin(profile));
        // The dialog is at least 460 high and otherwise leaves 40 pixels of the window free; the
        // server list below keeps at least 150.
        var dialog = new LauncherDialog("Multiplayer beitreten", 700) { MaxHeight = Math.Max(460, Height - 40) };
        var name = new TextBox { Text = state.Preferences.PlayerName, Watermark = "Dein Multiplayername" };
        dialog.Body.Children.Add(Ui.Text("Spielername"));
        dialog.Body.Children.Add(name);
        if (capability.AutoJoinSupported) dialog.Body.Children.Add(Ui.Text("Spielername: 3–15 Zeichen, nur A–Z, a–z, 0–9 und Unterstrich.", 12));
        dialog.Body.Children.Add(Ui.Text(capability.Reason, 13));
        dialog.Body.Children.Add(Ui.Text("Server auswählen", 18, true));
        Server[] servers = state.Preferences.Servers.ToArray();
        // The first server is preselected; with no servers nothing is selected and the join action
        // is not added.
        Server? selected = servers.FirstOrDefault();
        if (selected == null) dialog.Body.Children.Add(Ui.Text("Noch keine Server vorhanden. Ergänze die globale Serverliste unter Einstellungen → Multiplayer."));
        var list = Ui.Stack();
        foreach (var target in servers)
        {
            var choice = new RadioButton { Content = target.Name, GroupName = "JoinServer", IsChecked = target == selected };
            // Only the check event updates the selection, so the last radio button checked decides
            // the server joined.
            choice.IsCheckedChanged += (_, _) => { if (choice.IsChecked == true) selected = target; };
            string address = ServerAddress(target);
            var row = Ui.Row(Ui.Button("Adresse kopieren", async () => await TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(address), fill: true));
            // The password copy button exists only for servers that have a password.
            if (!string.IsNullOrEmpty(target.Password)) row.Children.Add(Ui.Button("Passwort kopieren", async () => await TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(target.Password), fill: true));
            list.Children.Add(Ui.Panel(Ui.Stack(choice, Ui.Text(address), Ui.Badge(target.Transport == "vpn" ? "VPN erforderlich" : "Direkt"), row)));
        }
        var scroll = Ui.Scroll(list); scroll.MaxHeight = Math.Max(150, Height - 390);
        dialog.Body.Children.Add(scroll);
        dialog.Body.Children.Add(Ui.Text("Ein Serverpasswort bei Bedarf bewusst kopieren und im Spiel eingeben.", 13));
        dialog.AddCancel();
        // The join action needs both a selected server and an active capability; when auto-join is
        // unsupported it only starts the game and the user connects manually.
        if (selected != null && capability.Active) dialog.AddAction(capability.AutoJoinSupported ? "Beitreten" : "Spiel starten – im Spiel verbinden", async () =>
        {
            if (selected == null) return;
            // The selection is captured before awaiting, so later radio changes cannot alter which
            // server the notice names.
            Server target = selected;
            LaunchResult launched = await runtime.JoinProfileAsync(profile, target, name.Text ?? "", capability);
            // The name returned by the launch is the one saved as the preferred player name.
            state.Preferences.PlayerName = launched.PlayerName;
            state.Save();
            SetNotice(launched.AutoJoinSupported ? "Multiplayer wird gestartet: " + target.Name : "Spiel gestartet. Verbinde dich im Spiel mit: " + launched.ServerAddress + (launched.Password is { Length: > 0 } ? " · Passwort: " + launched.Password : "") + ". In Spielkopien kann die Wiederholung über Optionen → Verbindung erneut aufrufen.");
        }, "primary", primary: true);
        return dialog;
    }

    private static string ServerAddress(Server server)
    {
        // A host containing ':' without a leading '[' is treated as a bare IPv6 literal and
        // bracketed, so "::1" with port 7777 becomes "[::1]:7777"; without brackets the port could
        // not be told apart from the address. Hosts already starting with '[' and plain names or
        // IPv4 addresses pass through unchanged.
        string host = server.Host.Contains(':') && !server.Host.StartsWith('[') ? "[" + server.Host + "]" : server.Host;
        return host + ":" + server.Port;
    }
}
