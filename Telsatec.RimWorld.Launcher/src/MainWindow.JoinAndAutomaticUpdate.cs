/*
 * Joins a chosen multiplayer server and holds the small context objects that UI callbacks bind to:
 * server rows, a launch probe, library cards and an automatic update batch. Joining saves the
 * player name, updates the profile, checks auto-join support again and then starts the game, with
 * or without a server target. The update batch runs its child jobs one after another on the UI
 * thread and polls each until it finishes. The contexts reach the window's runtime, clipboard and
 * job list through their owner reference.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

sealed partial class MainWindow : Window
{
    sealed partial class JoinDialogState
    {
        internal async Task JoinSelectedAsync()
        {
            // The name is validated before the server selection is checked, so a bad name is
            // reported first even when no server is chosen.
            var playerName = ValidatePlayerName(name.Text);
            var chosen = selected ?? throw new InvalidOperationException("Bitte einen Server auswählen.");
            // Only the Id, Name, Host, Port and Transport are copied into the launch target.
            var target = new Server { Id = chosen.Id, Name = chosen.Name, Host = chosen.Host, Port = chosen.Port, Transport = chosen.Transport };
            if (capability.AutoJoinSupported)
                MultiplayerJoin.PrepareArguments(capability, target, playerName);
            // The name is saved before the playability check and the update, so it persists even
            // if a later step throws.
            Window.state.Preferences.PlayerName = playerName;
            Window.state.Save();
            if (!Window.IsPlayable(profile)) throw new InvalidOperationException("Das Profil ist unvollständig oder wird gerade bearbeitet.");
            // The update runs before the inspection, so auto-join support is judged on the updated
            // profile.
            await Window.UpdateBeforePlay(profile);
            var join = await Task.Run(() => Window.runtime.InspectMultiplayer(profile));
            // Automatic joining needs both the capability known when the dialog opened and the
            // fresh inspection result.
            var automatic = capability.AutoJoinSupported && join.AutoJoinSupported;
            // This runs only when auto-join was offered but is now refused; cancelling the prompt
            // throws OperationCanceledException and nothing is started.
            if (capability.AutoJoinSupported && !automatic)
            {
                var switched = new LauncherDialog("Direkter Beitritt nicht mehr verfügbar", 640);
                switched.Body.Children.Add(Ui.Text(join.Reason + " Der Profilstand wurde erneut geprüft. Du kannst das Spiel normal starten und dich dort verbinden.", 14, false));
                switched.AddCancel();
                switched.AddAction("Spiel starten – im Spiel verbinden", () => Task.CompletedTask);
                if (!await switched.ShowDialog<bool>(dialog)) throw new OperationCanceledException();
            }
            // The launcher-update guard is checked after the update and the prompt, just before
            // the start.
            if (!Window.startupUpdate.AllowsGameStart || Window.selfUpdateBusy) throw new InvalidOperationException("Das Launcherupdate hat Vorrang. Bitte den Neustart abwarten.");
            // When joining is not automatic, Server is null and the game starts without a target.
            await Window.runtime.StartAsync(profile, Window.ExecutableFor(profile), new LaunchOptions { JoinRequested = true, Username = playerName, Server = automatic ? target : null, PersonalSettings = Window.CaptureGameSettings() });
            if (Window.state.Preferences.MinimizeOnPlay)
                Window.WindowState = WindowState.Minimized;
            Window.SetNotice(automatic ? profile.Name + " wurde mit dem gewählten Serverziel gestartet." : "RimWorld gestartet. Im Multiplayer-Menü mit " + ServerAddress(target) + " verbinden.");
        }
    }

    sealed class ServerChoice
    {
        public RadioButton choice;
        public Server target;
        public string address;
        public JoinDialogState Owner;
        public ServerChoice()
        {
        }
        /// <summary>
        /// Unchecked and indeterminate states leave the selection unchanged, so only the newly
        /// checked row sets it.
        /// </summary>
        internal void OnChoiceChecked(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (choice.IsChecked == true)
                Owner.selected = target;
        }
        internal async Task CopyAddressAsync()
        {
            // Without a clipboard the copy is skipped silently.
            if (Owner.Window.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(address);
        }
        internal async Task CopyPasswordAsync()
        {
            if (Owner.Window.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(target.Password);
        }
    }

    sealed class LaunchProbe
    {
        public MainWindow Owner;
        public Profile profile;
        public string root;
        public LaunchProbe()
        {
        }
        internal async Task ProbeLaunchAsync(string mode)
        {
            // Picks the first session whose launch.json contains the mode as a quoted string;
            // First throws if no session matches.
            var session = Owner.runtime.ListSessions(profile).First(s => File.ReadAllText(Path.Combine(root, "Sessions", s.Id, "launch.json")).Contains("\"" + mode + "\"", StringComparison.Ordinal));
            var observed = Path.Combine(root, "UserData", "probe-" + session.Id + ".json");
            // Polls up to 200 times with 50 ms delays, so about 10 seconds, for the probe file.
            for (var i = 0;
            i < 200 && !File.Exists(observed); i++)
                await Task.Delay(50);
            if (!File.Exists(observed))
                throw new InvalidOperationException("Startprüfprozess wurde nicht erreicht: " + mode);
            // A launch record that still mentions compatibilityPreflight is rejected.
            if (File.ReadAllText(Path.Combine(root, "Sessions", session.Id, "launch.json")).Contains("compatibilityPreflight", StringComparison.Ordinal))
                throw new InvalidOperationException("Veraltete Modulprüfung im Startnachweis.");
        }
    }

    sealed class LibraryCardContext
    {
        public MainWindow Owner;
        public Library library;
        public TextBlock measure;
        public TextBlock status;
        public LibraryCardContext()
        {
        }
        internal void OpenLibraryFolder()
        {
            Owner.OpenFolder(library.RootPath);
        }
        internal async Task CopyPathAsync()
        {
            if (Owner.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(library.RootPath);
        }
        internal async Task RemoveLibraryAsync()
        {
            await Owner.RemoveLibrary(library, false);
        }
        internal async Task PurgeLibraryAsync()
        {
            await Owner.RemoveLibrary(library, true);
        }
        /// <summary>
        /// The removal inspection is called with true here; a null Bytes value is shown as
        /// unreachable or interrupted rather than as zero.
        /// </summary>
        internal async Task RefreshSizeAsync()
        {
            var item = await Task.Run(() => Owner.runtime.InspectLibraryRemoval(library.Id, true));
            measure.Text = item.Bytes is { } bytes ? Ui.Bytes(bytes) + " belegt · " + DateTime.Now.ToString("g") : "Bibliothek nicht erreichbar oder Löschung unterbrochen.";
        }
        /// <summary>
        /// Any exception, including one from the drive query, is turned into the status text
        /// instead of escaping the handler.
        /// </summary>
        internal async Task RefreshStatusAsync()
        {
            try
            {
                var item = await Task.Run(() => Owner.runtime.InspectLibraryRemoval(library.Id, false));
                var connected = Owner.runtime.Libraries.IsAvailable(library);
                // The drive is queried even when the library is not connected, so a missing drive
                // ends in the catch.
                var drive = new DriveInfo(Path.GetPathRoot(library.RootPath)!);
                status.Text = connected ? $"Verbunden · {item.Profiles} Profile · {item.Bases} Spielbasen · {Ui.Bytes(drive.AvailableFreeSpace)} frei von {Ui.Bytes(drive.TotalSize)}" : "Nicht verbunden · Dateien bleiben erhalten";
            }
            catch (Exception exception)
            {
                status.Text = "Nicht verfügbar: " + exception.Message;
            }
        }
    }

    sealed class AutomaticUpdateContext
    {
        public Catalog current;
        public CatalogClient feed;
        public IDisposable queuedCacheBatch;
        public MainWindow Owner;
        public AutomaticUpdateContext()
        {
        }
        /// <summary>
        /// "Newer" means only that the catalog's current release id differs from the installed one
        /// for the same game line and Rid.
        /// </summary>
        internal bool HasNewerGame(BaseInstallation i)
        {
            return current.Games.Any(g => g.Line == i.GameLine && g.Rid == i.Rid && g.CurrentReleaseId != i.ReleaseId);
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||: an update is needed if the game release differs, or if
        /// a pack exists and either its release differs or the profile is incomplete. Example: same
        /// game release, same pack release, incomplete profile gives true.
        /// </summary>
        internal bool NeedsUpdate(Profile p)
        {
            var game = UpdatePolicy.GameFor(p, current);
            var pack = UpdatePolicy.PackFor(p, current);
            return game is not null && game.CurrentReleaseId != p.InstalledGameReleaseId || pack is not null && (pack.ReleaseId != p.ModBinding.ReleaseId || !Owner.runtime.IsProfileComplete(p));
        }
        internal Task RunUpdateAsync(CancellationToken ct, IProgress<OperationProgress> progress)
        {
            return Owner.runtime.UpdateInstallationsAsync(feed, current, ct, progress);
        }
    }

    sealed class AutomaticUpdateBatch
    {
        public LauncherJob group;
        public AutomaticUpdateContext Context;
        public AutomaticUpdateBatch()
        {
        }
        /// <summary>
        /// The queued cache batch is disposed when this method exits, whether it finishes normally,
        /// fails or is cancelled.
        /// </summary>
        internal async Task RunAsync(CancellationToken ct, IProgress<OperationProgress> progress)
        {
            using var batchLock = Context.queuedCacheBatch;
            foreach (var child in group.Children)
            {
                var run = new JobRunState { Batch = this, child = child };
                ct.ThrowIfCancellationRequested();
                using CancellationTokenRegistration completionCancellation = ct.Register(run.Cancel);
                // The child is started on the UI thread and not awaited; completion is detected
                // only by polling Finished every 200 ms.
                await Dispatcher.UIThread.InvokeAsync(() => { _ = run.RunJobAsync(); });
                while (!child.Finished)
                {
                    ct.ThrowIfCancellationRequested();
                    // Passing the token makes the delay throw on cancellation instead of waiting
                    // out the interval.
                    await Task.Delay(200, ct);
                }
            }
            // Success is judged by each child's status string after all children have run, so one
            // failure does not stop the later children.
            if (group.Children.Any(c => c.Status != "Abgeschlossen"))
                throw new RuntimeException("UpdatePartiallyFailed", "Mindestens ein Unterauftrag ist fehlgeschlagen. Details stehen beim betroffenen Profil.");
        }
        internal void AddJob(string name, Profile? profile, Func<CancellationToken, IProgress<OperationProgress>, Task> action)
        {
            // The child's own delegate does nothing; the real work is in ProgressAction.
            var child = new LauncherJob(name, _ => Task.CompletedTask) { Parent = group, WaitForProfile = profile, ProgressAction = action, Status = "Geplant" };
            // For a profile job the planned update steps are seeded at once, so the list shows
            // them before the job runs.
            if (profile is not null) child.Work.Apply(new OperationProgress("Geplant", null, null, null, null, null, null, null, null, null, null, null, false, Context.Owner.runtime.PlanUpdateSteps(profile, Context.current)));
            group.Children.Add(child);
            // The child is added to the group and also to the window's job list.
            Context.Owner.jobs.Add(child);
        }
    }

    sealed partial class ProfileUpdate
    {
        /// <summary>
        /// Pairs a profile with the batch that updates it and a predicate over profiles.
        /// </summary>
        public Profile profile;
        public AutomaticUpdateBatch Batch;
        public Func<Profile, bool> Matches;
    }
}
