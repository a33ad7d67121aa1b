/*
 * Holds the small state objects behind MainWindow's callbacks. Each one captures the window, a
 * profile or a job in fields, and exposes a method that a button, an event or a queued job calls
 * later. The mod and backup views rebuild their controls from the runtime's current data, so
 * changes show up when ApplyFilter or RebuildRows is called again. Imports and profile updates go
 * to the window's job queue as delegates that take a cancellation token. Activation blocks are
 * written onto an existing LauncherJob so that it can wait for a retry signal. The creator must
 * assign the fields before any method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private sealed partial class IdentitySettingsContext
    {
        public MainWindow Window;
        public TextBox name;

        internal void SaveName()
        {
            // The validated name replaces the stored preference before Save writes the whole
            // state. A failure in ValidatePlayerName stops the method before anything is saved or
            // announced.
            Window.state.Preferences.PlayerName = ValidatePlayerName(name.Text);
            Window.state.Save();
            Window.SetNotice("Multiplayername gespeichert.");
        }

        /// <summary>
        /// Wraps the synchronous save so it fits an async callback. Because the task returned is
        /// already complete, an exception from SaveName is thrown straight to the caller instead of
        /// being stored in a task.
        /// </summary>
        internal Task SaveNameAsync()
        {
            SaveName();
            return Task.CompletedTask;
        }
    }

    private sealed partial class ProfileUpdate
    {
        internal Task UpdateProfileAsync(CancellationToken ct, IProgress<OperationProgress> progress)
        {
            // Reads the profile list again and picks the entry matching both Id and LibraryId. The
            // method delegate is cached in Matches on first use. Single throws if no entry or more
            // than one entry matches, so the update only runs against exactly one profile.
            Profile target = Batch.Context.Owner.runtime.ListProfiles().Single(Matches ??= MatchesProfile);
            return Batch.Context.Owner.runtime.UpdateAsync(target, Batch.Context.feed, Batch.Context.current, ct, progress);
        }

        internal bool MatchesProfile(Profile p)
        {
            // Both ids must match, so a profile with the same Id in another library is not chosen.
            return p.Id == profile.Id && p.LibraryId == profile.LibraryId;
        }
    }

    private sealed class JobRunState
    {
        public LauncherJob child;
        public MainWindow.AutomaticUpdateBatch Batch;

        internal void Cancel()
        {
            child.Cancellation.Cancel();
        }

        internal Task RunJobAsync()
        {
            return Batch.Context.Owner.RunJob(child);
        }
    }

    private sealed class CaptureContext
    {
        public MainWindow Window;
        public Profile profile;

        /// <summary>
        /// Polls every 50 ms for up to 600 rounds, which is at least 30 seconds plus the time the
        /// checks take. It returns once no session reports "running", the runtime says the profile
        /// is not running and no crash handler process is counted. After the last round it throws
        /// TimeoutException.
        /// </summary>
        internal async Task WaitForSessionEnd()
        {
            for (int waited = 0; waited < 600; waited++)
            {
                bool running = Window.runtime.ListSessions(profile).Any(s => s.Completeness == "running");
                if (!running && !Window.runtime.IsProfileRunning(profile) && Window.runtime.InspectProfileProcesses(profile).CrashHandlers == 0)
                    return;
                await Task.Delay(50);
            }
            throw new TimeoutException("Die isolierte Sitzung wurde nicht abgeschlossen.");
        }
    }

    private sealed class ModListView
    {
        public TextBox search;
        public ModRow[] rows;
        public ListBox list;
        public TextBlock count;
        public TextBlock empty;
        public MainWindow Window;
        public Profile profile;
        public bool personal;

        internal void ApplyFilter()
        {
            // A null or blank search gives an empty query, and Contains with an empty string
            // matches every row, so an empty box shows all mods.
            string query = search.Text?.Trim() ?? "";
            ModRow[] filtered = rows.Where(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || m.PackageId.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            list.ItemsSource = filtered;
            // For example, 3 matches out of 40 loaded rows shows "3 / 40 Mods". The empty notice
            // appears only when nothing matches.
            count.Text = $"{filtered.Length} / {rows.Length} Mods";
            empty.IsVisible = filtered.Length == 0;
        }

        internal void ToggleSearch()
        {
            // Hiding the search also clears its text and filters again, so a hidden box never
            // leaves the list filtered.
            search.IsVisible = !search.IsVisible;
            if (search.IsVisible)
                search.Focus();
            else
            {
                search.Text = "";
                ApplyFilter();
            }
        }

        internal async Task ImportFolderAsync()
        {
            // The picked path is stored on a separate import object, and that object's ImportAsync
            // is queued as a job. A null pick queues nothing.
            ModFolderImport import = new() { ModList = this };
            import.source = await Window.PickFolder("Modordner auswählen");
            if (import.source is not null)
                Window.QueueJob(profile.Name + " · Mod importieren", import.ImportAsync, profile);
        }

        internal async Task ImportFileAsync()
        {
            ModFileImport import = new() { ModList = this };
            import.source = await Window.PickFile("Mod-ZIP auswählen", "*.zip");
            if (import.source is not null)
                Window.QueueJob(profile.Name + " · Mod importieren", import.ImportAsync, profile);
        }

        internal Control BuildModRow(ModRow? mod, INameScope? scope)
        {
            // A null item gives an empty Border instead of failing. Personal lists get a remove
            // button on each row; other lists show the version text instead.
            if (mod is null)
                return new Border();
            TextBlock name = Ui.Text(mod.Name, 14);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.MaxLines = 1;
            // The tooltip shows the package id, and appends " · " and the version only when the
            // version is not empty. An empty version gives just the id.
            ToolTip.SetTip(name, mod.PackageId + (mod.Version.Length > 0 ? " · " + mod.Version : ""));
            Control detail = personal
                ? Ui.IconButton("trash", "Mod entfernen", new ModRowView { ListView = this, mod = mod }.RemoveModAsync)
                : Ui.Text(mod.Version, 12);
            Grid row = Ui.Split(name, detail);
            row.Margin = new(6, 2);
            return row;
        }

        internal void OnSearchTextChanged(object? s, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        internal void OnListSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // The list height is the window height minus 440, but never below 180. A 500 px window
            // gives max(180, 60) = 180, and a 900 px window gives 460.
            list.Height = Math.Max(180, Window.Height - 440);
        }

        internal async Task LoadModsAsync()
        {
            try
            {
                // The folder scan runs on a worker thread, and the rows and filter are set after
                // the await. If the Mods folder does not exist, the list is empty. Any exception
                // is shown in the count text, and the previous rows stay in place.
                string folder = Path.Combine(Window.runtime.GetProfileRoot(profile), "Game", "Mods");
                ModRow[] result = await Task.Run(() =>
                {
                    if (!Directory.Exists(folder))
                        return Array.Empty<ModRow>();
                    // Each subfolder becomes one row through ReadModRow, sorted by name without
                    // regard to case.
                    return Directory.EnumerateDirectories(folder).Select(ReadModRow).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                });
                rows = result;
                ApplyFilter();
            }
            catch (Exception ex)
            {
                count.Text = "Modbestand konnte nicht gelesen werden: " + ex.Message;
            }
        }
    }

    private sealed class ModFolderImport
    {
        public string? source;
        public MainWindow.ModListView ModList;

        internal Task ImportAsync(CancellationToken ct)
        {
            // The null-forgiving source relies on ImportFolderAsync queuing this only after a
            // non-null pick.
            return ModList.Window.runtime.ImportLocalModAsync(ModList.profile, source!, ct);
        }
    }

    private sealed class ModFileImport
    {
        public string? source;
        public MainWindow.ModListView ModList;

        internal Task ImportAsync(CancellationToken ct)
        {
            // Uses the same runtime call as the folder import, passing the picked zip path instead
            // of a folder.
            return ModList.Window.runtime.ImportLocalModAsync(ModList.profile, source!, ct);
        }
    }

    private sealed class ModRowView
    {
        public ModRow mod;
        public MainWindow.ModListView ListView;

        internal async Task RemoveModAsync()
        {
            await ListView.Window.RemovePersonalMod(ListView.profile, mod);
        }
    }

    private sealed class BackupListPanel
    {
        public StackPanel rows;
        public MainWindow Window;
        public Profile profile;
        public LauncherDialog dialog;

        internal void RebuildRows()
        {
            // Rebuilds every row from scratch using the runtime's backup list. The header and each
            // row use the same column layout, 156,*,86,190, so the columns line up. With no
            // backups, only the notice is added and the loop adds nothing.
            rows.Children.Clear();
            IReadOnlyList<BackupInfo> items = Window.runtime.ListBackups(profile);
            if (items.Count == 0)
                rows.Children.Add(Ui.Text("Noch keine Sicherungen vorhanden."));
            else
            {
                Grid head = new() { ColumnDefinitions = new("156,*,86,190"), ColumnSpacing = 12, Margin = new(12, 0) };
                string[] names = ["Datum", "Beschreibung", "Größe", "Aktionen"];
                for (int i = 0; i < names.Length; i++)
                {
                    TextBlock h = Ui.Text(names[i], 12);
                    Grid.SetColumn(h, i);
                    head.Children.Add(h);
                }
                rows.Children.Add(head);
            }
            foreach (BackupInfo item in items)
            {
                // Each row gets its own handler object, so restore and delete act on that row's
                // backup.
                BackupRowActions handlers = new() { Panel = this, item = item };
                Button restore = Ui.Button("Wiederherstellen", handlers.RestoreAsync, null, true);
                restore.Padding = new(9, 7);
                Button delete = Ui.Button(Ui.Icon("close"), handlers.DeleteAsync, "ghost", true);
                ToolTip.SetTip(delete, "Sicherung löschen");
                Grid row = new() { ColumnDefinitions = new("156,*,86,190"), ColumnSpacing = 12 };
                // The creation time is kept in UTC and shown in local time, for example
                // "05.03.2024 14:30".
                row.Children.Add(Ui.Text(item.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), 13));
                StackPanel meta = Ui.Stack(Ui.Text(item.Automatic ? "Automatische Sicherung" : "Manuelle Sicherung", 13), Ui.Text(item.ModpackReleaseId, 11));
                meta.Spacing = 3;
                Grid.SetColumn(meta, 1);
                row.Children.Add(meta);
                TextBlock size = Ui.Text(Ui.Bytes(item.SizeBytes), 12);
                Grid.SetColumn(size, 2);
                row.Children.Add(size);
                WrappingRow actions = Ui.Row(restore, delete);
                actions.Spacing = 4;
                Grid.SetColumn(actions, 3);
                row.Children.Add(actions);
                // Checking, diagnosing and exporting only read the backup; they sit on a second line
                // that scrolls sideways in a narrow dialog.
                Button preview = Ui.Button("Inhalt prüfen", () => Window.ShowRestorePreview(profile, item.Path), "blue", true);
                Button diagnostics = Ui.Button("Diagnose prüfen …", () => Window.ShowBackupDiagnostics(item.Path), "blue", true);
                Button export = Ui.Button("Lokal exportieren …", () => Window.ExportBackup(profile, item.Path), "blue", true);
                Border panel = Ui.Panel(Ui.Stack(8, row, Ui.ScrollArea(Ui.RightActions(preview, diagnostics, export))));
                panel.Padding = new(12, 10);
                rows.Children.Add(panel);
            }
        }

        internal async Task CreateBackupAsync()
        {
            // The list is rebuilt only after the backup finishes. If BackupAsync throws, the rows
            // stay as they were.
            await Window.runtime.BackupAsync(profile);
            RebuildRows();
        }
    }

    private sealed class BackupRowActions
    {
        public BackupInfo item;
        public MainWindow.BackupListPanel Panel;

        internal async Task RestoreAsync()
        {
            // Declining the confirmation leaves everything unchanged.
            if (!await Panel.Window.Confirm("UserData wiederherstellen", "Saves und Einstellungen durch diesen Sicherungsstand ersetzen? Der aktuelle Zustand wird vorher als Rettungskopie gesichert. Der aktuelle Spielbuild bleibt bestehen; historische Saves können inkompatibel sein.", "Wiederherstellen"))
                return;
            await Panel.Window.runtime.RestoreAsync(Panel.profile, item.Path, true);
            // The success message is shown in the dialog's error text block, which is made visible
            // for it.
            Panel.dialog.Error.Text = "Sicherung wiederhergestellt. Der vorherige UserData-Stand wurde gesichert.";
            Panel.dialog.Error.IsVisible = true;
            Panel.RebuildRows();
        }

        internal async Task DeleteAsync()
        {
            if (!await Panel.Window.Confirm("Sicherung löschen", "Diese Sicherung endgültig entfernen?", "Sicherung löschen"))
                return;
            // DeleteBackup is not awaited here, so the rows are rebuilt right after it returns.
            Panel.Window.runtime.DeleteBackup(Panel.profile, item.Id, true);
            Panel.RebuildRows();
        }
    }

    private sealed class PlannedPathUpdater
    {
        public MainWindow Window;
        public SelectableTextBlock path;
        public ComboBox library;
        public string id;
        public int confirmed;

        internal Task UpdatePath()
        {
            // Plans the path for the library currently selected and the stored id. A selected item
            // that is not a Library makes the cast throw, while a null selection is passed on as
            // null. confirmed counts how many times the path was updated.
            ConfirmPlannedPath(path, Window.runtime.PlanProfilePath((Library)library.SelectedItem!, id));
            confirmed++;
            return Task.CompletedTask;
        }
    }

    private sealed class ActivationBlockState
    {
        public CancellationToken token;
        public MainWindow Window;
        public ActivationBlockInfo block;
        public Func<Profile, bool>? ProfileFilter;

        internal bool MatchesBlockedProfile(Profile profile)
        {
            // Matches on the profile id alone, ignoring the library.
            return profile.Id == block.ProfileId;
        }
    }

    private sealed class ActivationRetryHandler
    {
        public LauncherJob job;
        public TaskCompletionSource retry;
        public MainWindow.ActivationBlockState BlockState;

        internal void ApplyBlock()
        {
            // Stops first if the token is cancelled, so a cancelled job does not get the retry
            // source. Otherwise it stores the retry source on the job so that a retry can complete
            // it. Status, progress and error text are passed through RedactOperationError, and the
            // error text joins the details, source, target and Windows error code on separate
            // lines.
            BlockState.token.ThrowIfCancellationRequested();
            job.ActivationRetry = retry;
            job.Status = "Aktivierung blockiert · Vorbereitung bleibt erhalten";
            job.LastProgressUtc = DateTimeOffset.UtcNow;
            job.ProgressText = BlockState.Window.RedactOperationError(BlockState.block.Details);
            job.ErrorDetails = BlockState.Window.RedactOperationError(BlockState.block.Details + "\nQuelle: " + BlockState.block.SourcePath + "\nZiel: " + BlockState.block.TargetPath + "\nWindows-Fehler: " + BlockState.block.WindowsErrorCode);
            // WaitForProfile is set only while it is null, using the first profile with the
            // blocked profile id, or null if none has it. The filter lambda is built once and kept
            // in ProfileFilter.
            job.WaitForProfile ??= BlockState.Window.runtime.ListProfiles().FirstOrDefault(BlockState.ProfileFilter ?? (BlockState.ProfileFilter = profile => profile.Id == BlockState.block.ProfileId));
            BlockState.Window.ShowPage("Downloads");
            BlockState.Window.SetNotice("Aktivierung blockiert. Die vorbereiteten Dateien bleiben bis Wiederholung oder Abbruch erhalten.");
        }

        internal void ClearBlock()
        {
            // Clears the retry only if the job still holds this handler's source, so a source set
            // by a later block is not removed.
            if (ReferenceEquals(job.ActivationRetry, retry))
                job.ActivationRetry = null;
            BlockState.Window.RefreshJobs();
        }
    }
}
