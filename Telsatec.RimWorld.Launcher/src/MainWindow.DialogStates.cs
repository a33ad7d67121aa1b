/*
 * Holds the state behind the launcher's install, path-preview and join dialogs, plus the menu
 * helpers of an installation row. Each state object keeps references to its dialog controls and
 * the owning window. Selection-changed handlers re-plan through the window's runtime and show any
 * exception in the dialog's error text. The start methods check the current selections, plan
 * again, pass the shown paths through ConfirmPlannedPath, and hand the actual work to
 * Window.QueueJob. They then return a completed task at once, so the install runs later in the
 * queued job rather than inside the dialog call.
 */
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using Path = System.IO.Path;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private sealed partial class InstallationRowMenu
    {
        /// <summary>
        /// Every click runs the given action through Window.Guard instead of calling it directly.
        /// The lambda is async void because it is an event handler.
        /// </summary>
        internal void AddMenuItem(string label, Func<Task> action)
        {
            var item = new MenuItem { Header = label };
            item.Click += async (_, _) => await this.Actions.Window.Guard(action);
            menu.Items.Add(item);
        }
        /// <summary>
        /// Branches on the cached vanillaExists flag: when it is true the window creates a vanilla
        /// profile, and otherwise it is offered the row's install action to handle the missing
        /// vanilla.
        /// </summary>
        internal async Task EnsureVanillaAsync()
        {
            if (this.vanillaExists) await this.Actions.Window.CreateVanilla();
            else await this.Actions.Window.OfferMissingVanilla(this.Actions.install);
        }
        internal void OpenMenu(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { this.menu.Open(this.more); }
    }

    /// <summary>
    /// The fields are marked null! and are expected to be assigned by the dialog builder before any
    /// method runs. Offer stays nullable but is dereferenced with ! when an install starts.
    /// </summary>
    private sealed class BaseInstallDialogState
    {
        public ComboBox library = null!;
        public GameRelease manifest = null!;
        public SelectableTextBlock basePath = null!;
        public SelectableTextBlock vanillaPath = null!;
        public TextBlock budget = null!;
        public LauncherDialog dialog = null!;
        public MainWindow Window = null!;
        public CatalogGame? offer;
        /// <summary>
        /// Does nothing while no Library is selected. Otherwise it plans the base install for the
        /// chosen library and manifest and shows both planned paths and the byte budget. The budget
        /// names an extra vanilla copy size only when no vanilla profile exists yet. Any planning
        /// exception blanks both path blocks and shows the message.
        /// </summary>
        internal void UpdatePlanPreview()
        {
            try
            {
                if (library.SelectedItem is not Library selected)
                    return;
                var plan = Window.runtime.PlanBaseInstallation(selected, manifest);
                basePath.Text = plan.BasePath;
                vanillaPath.Text = plan.VanillaPath;
                budget.Text = (plan.VanillaExists
                    ? "Das vorhandene Vanilla-Profil bleibt erhalten."
                    : "Nach der Basisinstallation wird automatisch ein eigenes Vanilla-Profil kopiert: zusätzlich " + Ui.Bytes(plan.VanillaCopyBytes) + ".")
                    + "\nGeplanter Zusatzbedarf in dieser Bibliothek: " + Ui.Bytes(plan.LibraryAdditionalBytes) + "; fehlende Downloads werden je Volume zusätzlich berücksichtigt.";
                // A successful plan hides an error left over from an earlier selection.
                dialog.Error.IsVisible = false;
            }
            catch (Exception ex)
            {
                dialog.Error.Text = ex.Message; dialog.Error.IsVisible = true;
                basePath.Text = ""; vanillaPath.Text = "";
            }
        }
        internal void OnPlanLibraryChanged(object? sender, SelectionChangedEventArgs e) { UpdatePlanPreview(); }
        /// <summary>
        /// Plans again from the current selection rather than reusing the preview, and throws when
        /// no library is chosen. The vanilla path returned by ConfirmPlannedPath is passed to the
        /// install as the expected vanilla location.
        /// </summary>
        internal Task StartBaseInstall()
        {
            var selected = library.SelectedItem as Library ?? throw new InvalidOperationException("Bitte eine Bibliothek auswählen.");
            var plan = Window.runtime.PlanBaseInstallation(selected, manifest);
            ConfirmPlannedPath(basePath, plan.BasePath);
            var expectedVanilla = ConfirmPlannedPath(vanillaPath, plan.VanillaPath);
            Window.QueueJob("RimWorld " + offer!.Line + " · Basis und Vanilla", async (ct, progress) =>
            {
                // Default profile settings are applied only when a vanilla profile was actually
                // created and returned. A vanilla error is raised after the base install call has
                // returned, so the job reports failure even though the base install step finished.
                var result = await Window.runtime.InstallBaseWithVanillaAsync(selected, Window.distribution, offer!, ct, progress, expectedVanilla);
                if (result.VanillaCreated && result.VanillaProfile is not null)
                    await Window.ApplyDefaultProfileSettings(result.VanillaProfile);
                if (result.VanillaError is not null)
                    throw new RuntimeException("VanillaProvisionIncomplete", result.VanillaError);
            }, null);
            return Task.CompletedTask;
        }
    }
    private sealed class InstallPanel
    {
        public CatalogPack pack = null!;
        public ComboBox library = null!;
        public ComboBox releaseChoice = null!;
        public CheckBox pin = null!;
        public TextBlock info = null!;
        public LauncherDialog dialog = null!;
        public MainWindow Window = null!;
        public TextBox name = null!;
        public SelectableTextBlock profilePath = null!;
        public string plannedProfileId = null!;
        public CatalogGame? game;
        /// <summary>
        /// A game matches when both its line equals the pack's game line and its Rid equals
        /// GameRid.
        /// </summary>
        internal bool MatchesGame(CatalogGame x) => x.Line == pack.GameLine && x.Rid == GameRid;
        internal async Task RefreshReleaseInfo()
        {
            if (releaseChoice.SelectedItem is not CatalogPackRelease release)
                return;
            // Pins whenever the chosen release is not the latest. For example, sequence 3 with
            // LatestSequence 5 checks the box, while choosing 5 clears it.
            pin.IsChecked = release.Sequence != pack.LatestSequence;
            var manifest = await Window.distribution.GetManifestAsync<ModpackRelease>(release.Manifest, "modpackRelease");
            var target = library.SelectedItem as Library;
            // This is false when no library is selected. Otherwise it is true if any installation
            // in that library has the pack's game line and GameRid.
            var vanilla = target is not null && Window.runtime.ListInstallations().Any(x => x.LibraryId == target.Id && x.GameLine == pack.GameLine && x.Rid == GameRid);
            info.Text = $"{manifest.Mods.Count} Mods · Download {Ui.Bytes(manifest.Package.SizeBytes)}\n"
                + (vanilla ? "Die passende Basisversion ist vorhanden. Eine vollständige unabhängige Spielkopie wird angelegt." : "Die passende Basisversion fehlt. Mit deiner Bestätigung werden Spielbasis und Modpack gemeinsam installiert.")
                + "\nHistorische Modpacks erhalten weiterhin aktuelle Spielbuilds ihrer Linie. Alte Spielstände können inkompatibel sein.";
        }
        internal async void OnReleaseChoiceChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Shows the message but leaves the error block's visibility unchanged. The try keeps
            // the exception from escaping an async void handler.
            try { await this.RefreshReleaseInfo(); }
            catch (Exception ex) { this.dialog.Error.Text = ex.Message; }
        }
        internal async void OnReleaseChoiceChangedSafe(object? sender, SelectionChangedEventArgs e)
        {
            // Same as OnReleaseChoiceChanged, but it also makes the error block visible.
            try { await this.RefreshReleaseInfo(); }
            catch (Exception ex) { this.dialog.Error.Text = ex.Message; this.dialog.Error.IsVisible = true; }
        }
        /// <summary>
        /// Reads and validates every control value before queueing, so the job works on these
        /// captured values. The Profile passed with the job carries only the planned id and the
        /// library id.
        /// </summary>
        internal Task StartInstall()
        {
            var lib = library.SelectedItem as Library ?? throw new InvalidOperationException("Bitte eine Bibliothek auswählen.");
            var chosen = releaseChoice.SelectedItem as CatalogPackRelease ?? throw new InvalidOperationException("Kein Release ausgewählt.");
            var profileName = RequireName(name.Text);
            var pinned = pin.IsChecked == true;
            var expectedPath = ConfirmPlannedPath(profilePath, Window.runtime.PlanProfilePath(lib, plannedProfileId));
            Window.QueueJob(pack.Name + " · Installation", async (ct, progress) =>
            {
                var profile = await Window.runtime.InstallAsync(lib, profileName, Window.distribution, game!, chosen, pinned, ct, plannedProfileId, progress, expectedPath);
                await Window.ApplyDefaultProfileSettings(profile);
            }, new Profile { Id = plannedProfileId, LibraryId = lib.Id });
            return Task.CompletedTask;
        }
    }
    private sealed class PathPreview
    { public string profileId = null!; public SelectableTextBlock path = null!; public ComboBox library = null!; public MainWindow Window = null!; public LauncherDialog dialog = null!;
        /// <summary>
        /// Shows an empty path while no library is selected. A planning exception clears the path
        /// and shows its message, and a successful plan hides the error.
        /// </summary>
        internal void UpdatePathPreview() { try { this.path.Text = library.SelectedItem is Library selectedLibrary ? this.Window.runtime.PlanProfilePath(selectedLibrary, this.profileId) : ""; this.dialog.Error.IsVisible = false; } catch (Exception exception) { this.path.Text = ""; this.dialog.Error.Text = exception.Message; this.dialog.Error.IsVisible = true; } }
        internal void OnLibraryChanged(object? sender, SelectionChangedEventArgs e) { this.UpdatePathPreview(); }
    }
    private sealed partial class JoinDialogState
    {
        public MainWindow Window = null!;
        public Profile profile = null!;
        public Server? selected;
        public TextBox name = null!;
        public MultiplayerCapability? capability;
        public LauncherDialog dialog = null!;
        public Func<MultiplayerCapability>? CapabilityProbe;
        public Func<Task>? PendingLaunchAction;
        /// <summary>
        /// Performs the same runtime inspection of the profile as ProbeMultiplayer.
        /// </summary>
        internal MultiplayerCapability CheckMultiplayer() => Window.runtime.InspectMultiplayer(profile);
        internal async Task LaunchAsync()
        {
            // On the first launch, PendingLaunchAction falls back to JoinSelectedAsync and stores
            // it there, so later launches reuse that same delegate.
            await Window.WithPendingLaunch(PendingLaunchAction ??= JoinSelectedAsync, profile);
        }
        internal MultiplayerCapability ProbeMultiplayer() => Window.runtime.InspectMultiplayer(profile);
    }
}
