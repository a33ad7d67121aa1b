/*
 * Builds the launcher's modal dialogs for installing a game base or modpack, adding vanilla
 * profiles, linking external installations and joining a multiplayer server. Most dialogs first
 * make sure a library exists, then fill a LauncherDialog body through the Ui helpers and attach a
 * primary action. In the copy and install flows, that action checks the input, confirms the
 * displayed target path against a freshly computed plan, and hands the long work to QueueJob
 * before returning a completed task. Per-dialog state lives in helper objects
 * (BaseInstallDialogState, InstallPanel, JoinDialogState, ServerChoice), whose handlers are wired
 * to control events here. The join dialog is returned unshown, so its caller decides when to open
 * it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Telsatec.RimWorld.Shared;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds and shows the base-install dialog for a catalog offer; the install itself only starts
    /// from the plan object's StartBaseInstall action.
    /// </summary>
    private async Task InstallBase(CatalogGame offer)
    {
        if (distribution == null) throw new InvalidOperationException("Keine verifizierte Downloadquelle verfügbar.");
        // Without a library there is nowhere to install, so setup runs first and the method
        // returns quietly if the user still created none.
        if (runtime.Libraries.List().Count == 0)
        {
            await ShowSetup();
            if (runtime.Libraries.List().Count == 0) return;
        }
        // The manifest is fetched before the dialog opens, so its sizes and component ids can be
        // shown; a failed fetch propagates out of this method.
        GameRelease manifest = await distribution.GetManifestAsync<GameRelease>(offer.Manifest, "gameRelease");
        var dialog = new LauncherDialog("RimWorld " + offer.Line + " installieren");
        var plan = new BaseInstallDialogState { Window = this, offer = offer, manifest = manifest, dialog = dialog, library = LibraryChoice(), budget = Ui.Text("", 13) };
        // The download figure sums every component's archive size, e.g. archives of 300 and 200
        // bytes are passed to Ui.Bytes as 500.
        dialog.Body.Children.Add(Ui.Text($"Build {manifest.Build}\nDownload: {Ui.Bytes(manifest.Components.Sum(x => x.Archive.SizeBytes))}\nEntpackt: {Ui.Bytes(manifest.UnpackedSizeBytes)}\nTemporärer Platz wird vor dem Installieren je Laufwerk geprüft."));
        dialog.Body.Children.Add(Ui.Text("Zielbibliothek"));
        dialog.Body.Children.Add(plan.library);
        plan.basePath = PlannedPath(dialog, "Geplanter Spielbasis-Ordner");
        plan.vanillaPath = PlannedPath(dialog, "Vanilla-Profil in dieser Bibliothek");
        dialog.Body.Children.Add(plan.budget);
        // The handler keeps the planned paths and budget text in step with the chosen library; the
        // direct call below fills them for the initial selection, since no change event has fired
        // yet.
        plan.library.SelectionChanged += plan.OnPlanLibraryChanged;
        plan.UpdatePlanPreview();
        dialog.Body.Children.Add(Ui.Text("Komponenten: " + string.Join(", ", manifest.Components.Select(x => x.Id)), 13));
        dialog.AddCancel();
        dialog.AddAction("Installation starten", plan.StartBaseInstall, "primary");
        await dialog.ShowDialog<bool>(this);
    }

    private async Task OfferMissingVanilla(BaseInstallation installation)
    {
        Library library = runtime.Libraries.Require(installation.LibraryId);
        // The release description is read from the folder above the installation root, next to
        // which the base keeps game-release.json.
        GameRelease release = AtomicJson.Read<GameRelease>(Path.Combine(Path.GetDirectoryName(installation.Root)!, "game-release.json"), 8388608)!;
        BaseInstallationPlan plan = runtime.PlanBaseInstallation(library, release);
        // An existing vanilla profile is kept as is, so the dialog is skipped and only a notice is
        // shown.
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
        // On click the plan is recomputed, so the confirmed path reflects the library's current
        // state rather than its state when the dialog opened. The queued job gets that expected
        // path and applies default settings only when it actually created a profile.
        dialog.AddAction("Vanilla-Profil vorbereiten", () => { string expected = ConfirmPlannedPath(path, runtime.PlanBaseInstallation(library, release).VanillaPath); QueueJob("RimWorld " + installation.GameLine + " · Vanilla vorbereiten", async (ct, p) => { VanillaProvisionResult vanilla = await runtime.EnsureVanillaFromBaseAsync(installation, ct, p, expected); if (vanilla.Created) await ApplyDefaultProfileSettings(vanilla.Profile); }); return Task.CompletedTask; }, "primary");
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
        var dialog = new LauncherDialog("Modpack installieren", 700);
        // Releases are sorted by Sequence, highest first, so SelectedIndex 0 preselects the newest
        // one.
        var releases = pack.Releases.OrderByDescending(x => x.Sequence).ToList();
        // The profile id is generated once per dialog, so every path preview from
        // PlannedProfilePath refers to the same id.
        var install = new InstallPanel
        {
            Window = this, pack = pack, dialog = dialog,
            releaseChoice = new ComboBox { ItemsSource = releases, DisplayMemberBinding = new Binding("Label"), SelectedIndex = 0 },
            pin = new CheckBox { Content = "Dieses Modpack-Release festhalten (zusätzliches historisches Profil)" },
            name = new TextBox { Text = pack.Name },
            library = LibraryChoice(),
            info = Ui.Text("Release auswählen, um den Installationsumfang zu prüfen.", 13),
            plannedProfileId = Guid.NewGuid().ToString("N"),
        };
        // Without a matching base game nothing can be installed, so this throws before the dialog
        // is shown.
        install.game = catalog.Games.FirstOrDefault(install.MatchesGame)
            ?? throw new InvalidOperationException("Keine passende Spielbasis für diese Plattform veröffentlicht.");
        // Release and library changes both go through the same handler, so the info text is
        // recomputed whichever one changes.
        install.releaseChoice.SelectionChanged += install.OnReleaseChoiceChangedSafe;
        dialog.Body.Children.Add(Ui.Text(pack.Name, 22, true));
        dialog.Body.Children.Add(Ui.Text(pack.Description));
        dialog.Body.Children.Add(Ui.Text("Profilname"));
        dialog.Body.Children.Add(install.name);
        dialog.Body.Children.Add(Ui.Text("Release"));
        dialog.Body.Children.Add(install.releaseChoice);
        dialog.Body.Children.Add(install.pin);
        dialog.Body.Children.Add(Ui.Text("Bibliothek"));
        dialog.Body.Children.Add(install.library);
        dialog.Body.Children.Add(install.info);
        install.profilePath = PlannedProfilePath(dialog, install.library, install.plannedProfileId);
        install.library.SelectionChanged += install.OnReleaseChoiceChangedSafe;
        dialog.AddCancel();
        dialog.AddAction("Spiel und Modpack installieren", install.StartInstall, "primary");
        // A failure of this first refresh, before the dialog opens, propagates out of InstallPack.
        await install.RefreshReleaseInfo();
        await dialog.ShowDialog<bool>(this);
    }

    private async Task CreateVanilla()
    {
        // Same guard as in the install flows: no library means setup first, and a silent return if
        // the user still created none.
        if (runtime.Libraries.List().Count == 0) { await ShowSetup(); if (runtime.Libraries.List().Count == 0) return; }
        var installations = runtime.ListInstallations();
        // Vanilla profiles are copied from an installed base, so with none the user is sent to the
        // Installationen page instead.
        if (installations.Count == 0) { ShowPage("Installationen"); SetNotice("Installiere zuerst eine RimWorld-Basisversion."); return; }
        var dialog = new LauncherDialog("Vanilla-Profil erstellen");
        var source = new ComboBox { ItemsSource = installations, DisplayMemberBinding = new Binding("ReleaseId"), SelectedIndex = 0 };
        var name = new TextBox { Text = "Vanilla" };
        var library = LibraryChoice();
        // A single id for the dialog's lifetime means repeated clicks confirm and create the same
        // planned path.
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
            // Each check throws before any job is queued, so invalid input leaves nothing started.
            BaseInstallation basis = source.SelectedItem as BaseInstallation ?? throw new InvalidOperationException("Bitte eine Spielbasis auswählen.");
            Library lib = library.SelectedItem as Library ?? throw new InvalidOperationException("Bitte eine Bibliothek auswählen.");
            string profileName = RequireName(name.Text);
            // The shown path is checked against a fresh PlanProfilePath for the same library and
            // id, and the result goes to the create call as its expected path.
            string expectedProfile = ConfirmPlannedPath(profilePath, runtime.PlanProfilePath(lib, plannedProfileId));
            QueueJob(profileName + " · Kopie erstellen", async ct => { var profile = await runtime.CreateVanillaFromBaseAsync(lib, profileName, basis, ct, plannedProfileId, expectedProfile); await ApplyDefaultProfileSettings(profile); });
            return Task.CompletedTask;
        }, "primary");
        await dialog.ShowDialog<bool>(this);
    }

    private async Task AddExternal()
    {
        var dialog = new LauncherDialog("Externe Installation verknüpfen");
        var name = new TextBox { Watermark = "Name" };
        var target = new TextBox { Watermark = "Spiel-EXE oder steam://rungameid/294100" };
        dialog.Body.Children.Add(Ui.Text("Externe Installationen werden unverändert normal gestartet. Steam bitte über steam://rungameid/294100 verknüpfen."));
        dialog.Body.Children.Add(name);
        // The picker only overwrites the target when a file was chosen; cancelling leaves the
        // typed text.
        dialog.Body.Children.Add(Ui.Split(target, Ui.Button("Auswählen", async () => { string? file = await PickFile("Spiel auswählen", new[] { "*.exe", "*.app" }); if (file != null) target.Text = file; }, fill: true)));
        dialog.AddCancel();
        // Only the exact Steam URI or an existing file or directory is accepted; the directory
        // check is what lets .app bundles pass. Null text becomes "", which matches neither check,
        // and the preference is saved at once.
        dialog.AddAction("Verknüpfen", () => { string value = target.Text?.Trim() ?? ""; if (value != "steam://rungameid/294100" && !File.Exists(value) && !Directory.Exists(value)) throw new InvalidOperationException("Die ausgewählte Installation ist nicht vorhanden."); state.Preferences.ExternalInstallations.Add(new ExternalInstallation { Name = RequireName(name.Text), Target = value }); state.Save(); return Task.CompletedTask; }, "primary");
        await dialog.ShowDialog<bool>(this);
        // Runs after the dialog closes, whether or not a link was added.
        ShowPage("Installationen");
    }

    /// <summary>
    /// Whitespace-only input throws; otherwise the value is trimmed, e.g. "  Colony " becomes
    /// "Colony".
    /// </summary>
    private static string RequireName(string? value) => string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException("Bitte einen Namen eingeben.") : value.Trim();

    private void MergeServerDirectory(ServerDirectory directory)
    {
        state.MergeServerDirectory(directory);
    }

    /// <summary>
    /// Returns the dialog without showing it; the launch action is added only when joining is
    /// possible.
    /// </summary>
    internal async Task<LauncherDialog> BuildJoinDialog(Profile profile)
    {
        var join = new JoinDialogState { Window = this, profile = profile };
        // The capability check runs on the thread pool so the UI thread stays responsive; its
        // result decides the hint, the reason text and the action label.
        MultiplayerCapability capability = join.capability = await Task.Run(join.CheckMultiplayer);
        // The dialog grows with the window but never below 460, e.g. a height of 800 gives 760,
        // and a height of 400 still gives 460.
        var dialog = join.dialog = new LauncherDialog("Multiplayer beitreten", 700) { MaxHeight = Math.Max(460, Height - 40) };
        join.name = new TextBox { Text = state.Preferences.PlayerName, Watermark = "Dein Multiplayername" };
        dialog.Body.Children.Add(Ui.Text("Spielername"));
        dialog.Body.Children.Add(join.name);
        if (capability.AutoJoinSupported) dialog.Body.Children.Add(Ui.Text("Spielername: 3–15 Zeichen, nur A–Z, a–z, 0–9 und Unterstrich.", 12));
        dialog.Body.Children.Add(Ui.Text(capability.Reason, 13));
        dialog.Body.Children.Add(Ui.Text("Server auswählen", 18, true));
        // The server list is copied into an array; the first server is preselected, and selected
        // stays null when the list is empty.
        Server[] servers = state.Preferences.Servers.ToArray();
        join.selected = servers.FirstOrDefault();
        if (join.selected == null) dialog.Body.Children.Add(Ui.Text("Noch keine Server vorhanden. Ergänze die globale Serverliste unter Einstellungen → Multiplayer."));
        var list = Ui.Stack();
        foreach (var target in servers)
        {
            // The shared GroupName keeps the radio buttons mutually exclusive, and only the
            // preselected server starts checked.
            var server = new ServerChoice { Owner = join, target = target, address = ServerAddress(target), choice = new RadioButton { Content = target.Name, GroupName = "JoinServer", IsChecked = target == join.selected } };
            server.choice.IsCheckedChanged += server.OnChoiceChecked;
            var row = Ui.Row(Ui.Button("Adresse kopieren", server.CopyAddressAsync, fill: true));
            if (!string.IsNullOrEmpty(target.Password)) row.Children.Add(Ui.Button("Passwort kopieren", server.CopyPasswordAsync, fill: true));
            // Only a Transport value of exactly "vpn" shows the VPN badge; any other value shows
            // "Direkt".
            list.Children.Add(Ui.Panel(Ui.Stack(server.choice, Ui.Text(server.address), Ui.Badge(target.Transport == "vpn" ? "VPN erforderlich" : "Direkt"), row)));
        }
        // The list's height leaves room for the rest of the dialog, e.g. a height of 800 gives
        // 410, with a floor of 150.
        var scroll = Ui.Scroll(list); scroll.MaxHeight = Math.Max(150, Height - 390);
        dialog.Body.Children.Add(scroll);
        dialog.Body.Children.Add(Ui.Text("Ein Serverpasswort bei Bedarf bewusst kopieren und im Spiel eingeben.", 13));
        dialog.AddCancel();
        // Without a server or an active capability only Cancel is offered.
        if (join.selected != null && capability.Active) dialog.AddAction(capability.AutoJoinSupported ? "Beitreten" : "Spiel starten – im Spiel verbinden", join.LaunchAsync, "primary");
        return dialog;
    }

    private static string ServerAddress(Server server)
    {
        string host = server.Host.Contains(':') && !server.Host.StartsWith('[') ? "[" + server.Host + "]" : server.Host;
        return host + ":" + server.Port;
    }
}
