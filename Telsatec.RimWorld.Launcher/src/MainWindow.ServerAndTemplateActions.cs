/*
 * Backs the launcher's settings and template pages: new or existing servers go to the window's
 * server editor, a removal is confirmed and saved, and a template catalog is listed, filtered and
 * previewed. LoadCatalogAsync reads the catalog off the UI thread, stores it in catalogEntries,
 * rebuilds the source choices and then calls ApplyFilters, which turns the stored entries into the
 * rows shown in the list. ApplyFilters relies on catalogEntries already having been set. Detail
 * reads and catalog loads share one cancellation token, and detailGeneration makes a detail read
 * drop its result when a newer selection has started one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private sealed partial class IdentitySettingsContext
    {
        internal async Task EditNewServerAsync()
        {
            // Passing null instead of an existing server is the only difference from
            // ServerActions.EditServerAsync.
            await Window.EditServer(null);
        }
    }

    /// <summary>
    /// Both fields start as null! and must be assigned before any method runs.
    /// </summary>
    private sealed class ServerActions
    {
        public Server server = null!;
        public IdentitySettingsContext Editing = null!;

        internal async Task EditServerAsync()
        {
            await Editing.Window.EditServer(server);
        }

        internal async Task RemoveServerAsync()
        {
            if (!await Editing.Window.Confirm("Server entfernen", server.Name + " aus der lokalen Liste entfernen?"))
            {
                // A declined confirmation leaves the list and the saved preferences untouched.
                return;
            }
            Editing.Window.state.Preferences.Servers.Remove(server);
            // Removing the local copy does not touch a central entry with the same Id, so that Id
            // is also recorded in HiddenServerIds.
            if (Editing.Window.state.Preferences.CentralServers.Any(IsSameServer))
            {
                Editing.Window.state.Preferences.HiddenServerIds.Add(server.Id);
            }
            // Saves once, after both the removal and the hidden-Id change, and then rebuilds the
            // settings page.
            Editing.Window.state.Save();
            Editing.Window.ShowPage("Einstellungen");
        }

        /// <summary>
        /// Servers match by Id alone, so a renamed central server still counts as the same server.
        /// </summary>
        internal bool IsSameServer(Server x) => x.Id == server.Id;
    }

    private sealed partial class TemplateActions
    {
        public ListBox list = null!;
        public MainWindow Owner = null!;
        public Profile? profile;
        /// <summary>
        /// Incremented on each detail selection change and compared after the await, so only the
        /// newest read may write to details.
        /// </summary>
        public int detailGeneration;
        public ContentControl details = null!;
        public CancellationTokenSource cancellation = null!;
        public Grid split = null!;
        public TextBox query = null!;
        public ComboBox source = null!;
        public TemplateEntry[] catalogEntries = null!;
        public ComboBox kind = null!;
        public TemplateRow[] rows = null!;
        public TextBlock status = null!;

        internal async Task RefreshSelectionAsync()
        {
            await ShowSelectedDetailsAsync();
        }

        /// <summary>
        /// A null selection gives an empty array, non-row items are skipped, and each row gives the
        /// reference of its first occurrence.
        /// </summary>
        internal IReadOnlyList<TemplateReference> GetSelectedReferences() => list.SelectedItems?.OfType<TemplateRow>().Select(r => r.Entry.Reference).ToArray() ?? Array.Empty<TemplateReference>();

        internal async Task ReloadCatalogAsync()
        {
            await LoadCatalogAsync();
        }

        internal async Task PickImportAsync()
        {
            await Owner.PickTemplateImport(profile);
        }

        internal async Task SaveSelectedAsync()
        {
            var actions = new TemplateSaveActions { Actions = this, selection = GetSelectedReferences() };
            // The selection is checked before the job starts, so no job runs without one.
            RequireTemplateSelection(actions.selection);
            await Owner.RunTemplateJob("Vorlagen in Sammlung sichern", null, actions.SaveSelection);
            // Reloading makes the newly saved collection entries show up in the list.
            await LoadCatalogAsync();
        }

        internal void OnSearchTextChanged(object? sender, TextChangedEventArgs args)
        {
            ApplyFilters();
        }

        internal void OnSourceChanged(object? sender, SelectionChangedEventArgs args)
        {
            ApplyFilters();
        }

        internal void OnKindChanged(object? sender, SelectionChangedEventArgs args)
        {
            ApplyFilters();
        }

        internal async void OnDetailsSelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            // Bumping the counter first means any in-flight read started for an earlier selection
            // sees a different generation and drops its result, even when the new selection is
            // empty, not a template row, or made in the narrow layout.
            var generation = ++detailGeneration;
            // Below 1200 px OnLayoutChanged hides the details pane, so no read is started.
            if (Owner.Width < 1200)
            {
                return;
            }
            if (list.SelectedItem is not TemplateRow row)
            {
                return;
            }
            details.Content = Ui.Text("Spieldaten und Bezeichnungen werden gelesen …", 13);
            try
            {
                var template = await Owner.ReadTemplateForDisplay(row.Entry.Reference, profile, cancellation.Token);
                if (generation != detailGeneration || cancellation.IsCancellationRequested) return;
                // RefreshCatalogAsync is passed so the details view can trigger a catalog reload.
                details.Content = Ui.Scroll(Owner.BuildTemplateDetails(row.Entry, template, RefreshCatalogAsync));
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // An error from an outdated read is dropped so it cannot replace a newer
                // selection's details.
                if (generation == detailGeneration)
                {
                    details.Content = Ui.Text("Details konnten nicht gelesen werden: " + exception.Message, 13);
                }
            }
        }

        internal async Task RefreshCatalogAsync()
        {
            await LoadCatalogAsync();
        }

        internal async void OnTemplateTapped(object? sender, TappedEventArgs args)
        {
            await ShowSelectedDetailsAsync();
        }

        internal async void OnListKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled before the await keeps the list from also handling
                // Enter.
                e.Handled = true;
                await ShowSelectedDetailsAsync();
            }
        }

        internal void OnLayoutChanged(object? sender, SizeChangedEventArgs args)
        {
            // Less room is left when a profile is set, e.g. a height of 900 gives 460 with a
            // profile and 620 without, and a height of 500 with a profile gives 60, which is
            // raised to 180.
            list.Height = Math.Max(180, Owner.Height - (profile is null ? 280 : 440));
            details.Height = list.Height;
            details.IsVisible = Owner.Width >= 1200;
            // The wide layout keeps the list at 340 px and gives the rest of the width to details.
            split.ColumnDefinitions = new ColumnDefinitions(Owner.Width >= 1200 ? "340,*" : "*");
        }

        internal async Task ResetCatalogAsync()
        {
            await LoadCatalogAsync();
        }

        internal void ApplyFilters()
        {
            var search = query.Text?.Trim() ?? string.Empty;
            var selectedSource = source.SelectedItem as TemplateSourceChoice;
            // A null or All choice keeps every entry, Collection keeps the entries whose source is
            // "collection", and a profile choice needs both ProfileId and LibraryId to match.
            IEnumerable<TemplateEntry> entries = catalogEntries.Where(entry =>
                selectedSource is null || selectedSource.All ||
                (selectedSource.Collection && entry.Reference.Source == "collection") ||
                (selectedSource.ProfileId is not null && entry.Reference.ProfileId == selectedSource.ProfileId && entry.Reference.LibraryId == selectedSource.LibraryId));
            if (kind.SelectedIndex > 0)
            {
                // Index 0 means any kind; index n keeps Kind n−1, so index 2 keeps Kind 1.
                entries = entries.Where(entry => (int)entry.Info.Kind == kind.SelectedIndex - 1);
            }
            // Entries with the same Sha256 become one row, so the same content in several sources
            // is listed once. A row matches the search if any of its occurrences contains the term
            // in its name, title, notes or tags, ignoring case.
            rows = entries.GroupBy(entry => entry.Info.Sha256).Select(group => new TemplateRow(group.First(), group.ToArray()))
                .Where(row => search.Length == 0 || row.Occurrences.Any(entry => (entry.Info.Name + " " + entry.Annotations.Title + " " + entry.Annotations.Notes + " " + string.Join(" ", entry.Annotations.Tags ?? Array.Empty<string>())).Contains(search, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
            list.ItemsSource = rows;
            // The occurrence count sums the occurrences of the rows shown.
            status.Text = rows.Length == 0 ? "Keine passenden Vorlagen. ZIP, .pcc, .pcp oder .rid zum Import auf das Fenster ziehen." : $"{rows.Length} Vorlagen · {rows.Sum(row => row.Occurrences.Count)} Vorkommen · Mehrfachauswahl mit Strg / Umschalt";
        }

        internal async Task LoadCatalogAsync()
        {
            // Definitions are refreshed first so the listing reads current data.
            Owner.runtime.RefreshTemplateDefinitions();
            status.Text = "Vorlagen werden eingelesen …";
            try
            {
                // The listing runs on a worker thread so the window stays responsive.
                var catalog = await Task.Run(() => Owner.runtime.ListTemplates(null, cancellation.Token));
                if (cancellation.IsCancellationRequested) return;
                catalogEntries = catalog.Entries.ToArray();
                // The old choice is saved before ItemsSource is replaced, so it can be restored
                // afterwards.
                var selectedSource = source.SelectedItem as TemplateSourceChoice;
                var sources = new List<TemplateSourceChoice>
                {
                    new("Alle Quellen", null, null, false, true), new("Sammlung", null, null, true, false),
                };
                // Adds one choice per distinct profile and library pair, named after the first
                // entry found for it.
                sources.AddRange(catalog.Entries.Where(e => e.Reference.Source == "profile").DistinctBy(e => (e.Reference.ProfileId, e.Reference.LibraryId)).Select(e => new TemplateSourceChoice(e.SourceName, e.Reference.ProfileId, e.Reference.LibraryId, false, false)));
                // The choice to keep is the previous one, otherwise the current profile, otherwise
                // "Alle Quellen".
                var desired = selectedSource ?? (profile is null ? sources[0] : new(profile.Name, profile.Id, profile.LibraryId, false, false));
                // A choice not found among the rebuilt ones by all four fields is appended, so it
                // stays selectable even when it has no entries.
                if (!sources.Any(c => c.ProfileId == desired.ProfileId && c.LibraryId == desired.LibraryId && c.Collection == desired.Collection && c.Name == desired.Name)) sources.Add(desired);
                source.ItemsSource = sources; source.SelectedItem = sources.First(c => c == desired);
                ApplyFilters();
                // This is appended after ApplyFilters has written the status, and the tooltip
                // lists each unreadable source on its own line.
                if (catalog.Issues.Count > 0) status.Text += $" · {catalog.Issues.Count} Quellen nicht lesbar";
                ToolTip.SetTip(status, string.Join("\n", catalog.Issues));
                if (rows.Length > 0)
                {
                    // Selecting the first row gives the list a current item straight after a load.
                    list.SelectedIndex = 0;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                status.Text = "Vorlagen konnten nicht gelesen werden: " + exception.Message;
            }
        }
    }
}
