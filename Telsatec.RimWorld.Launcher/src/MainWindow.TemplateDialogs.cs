/*
 * Nested helper classes of the main window hold the state and callbacks behind the template
 * dialogs: copying, exporting and viewing selected templates, saving to and removing from the
 * collection, importing from a path, and previewing a copy into a profile. Work is handed to the
 * owning window or its runtime, often through RunTemplateJob, and actions that change the catalog
 * call a reload callback afterwards. The helpers keep their inputs in public fields that must be
 * assigned before their methods run. The copy preview uses a generation counter so only the newest
 * asynchronous preview updates the controls.
 */
namespace Telsatec.RimWorld.Launcher;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

internal sealed partial class MainWindow : Window
{
    private sealed partial class TemplateActions
    {
        internal async Task CopySelectionAsync()
        {
            var selection = GetSelectedReferences();
            RequireTemplateSelection(selection);
            await Owner.ShowTemplateCopy(selection, profile);
            // Reloads the catalog after the copy dialog closes so the list reflects any templates
            // that were copied.
            await LoadCatalogAsync();
        }

        internal async Task ExportSelectionAsync()
        {
            var selection = GetSelectedReferences();
            RequireTemplateSelection(selection);
            await Owner.ExportTemplateSelection(selection);
        }

        internal async Task ShowSelectedDetailsAsync()
        {
            // Cancellation ends silently, while any other failure, including the missing-selection
            // exception, becomes a notice instead of propagating.
            try
            {
                var row = list.SelectedItem as TemplateRow ?? throw new InvalidOperationException("Bitte eine Vorlage auswählen.");
                var details = await Owner.ReadTemplateForDisplay(row.Entry.Reference, profile, cancellation.Token);
                // Dialog width is the window width minus 80, clamped to 600–900: a 1200-wide
                // window gives 900, and a 500-wide window gives 600.
                var dialog = new LauncherDialog(row.Title, Math.Min(900, Math.Max(600, Owner.Width - 80)));
                // ResetCatalogAsync is passed as the reload callback so buttons in the details
                // panel can refresh the list after edits or removals.
                dialog.Body.Children.Add(Owner.BuildTemplateDetails(row.Entry, details, ResetCatalogAsync));
                dialog.AddClose("Schließen");
                await dialog.ShowDialog<bool>(Owner);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                Owner.SetNotice("Vorlagendetails nicht verfügbar: " + error.Message);
            }
        }
    }

    private sealed class TemplateSaveActions
    {
        public IReadOnlyList<TemplateReference> selection = null!;
        public TemplateActions Actions = null!;

        /// <summary>
        /// Runs synchronously and returns a completed task so it fits a task-returning job
        /// callback.
        /// </summary>
        internal Task SaveSelection(CancellationToken cancellationToken)
        {
            Actions.Owner.runtime.SaveTemplatesToCollection(selection);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Backs the buttons of a details panel; reload refreshes the catalog after a change.
    /// </summary>
    private sealed class TemplateDetailsContext
    {
        public MainWindow Window = null!;
        public TemplateEntry entry = null!;
        public Func<Task> reload = null!;

        internal async Task EditAnnotationsAsync()
        {
            await Window.EditTemplateAnnotations(entry);
            await reload();
        }

        internal async Task CopyEntryAsync()
        {
            // Passes no profile, unlike the list action, which passes the current one.
            await Window.ShowTemplateCopy(new SingleItemList<TemplateReference>(entry.Reference), null);
        }

        internal async Task RemoveFromCollectionAsync()
        {
            // If the user declines, nothing is removed and no reload happens.
            if (!await Window.Confirm("Aus Sammlung entfernen", "Diese Sammlungskopie entfernen? Vorlagen in Profilen bleiben erhalten.", "Entfernen"))
            {
                return;
            }
            await Window.RunTemplateJob("Vorlage aus Sammlung entfernen", null, RemoveCollectionEntry);
            await reload();
        }

        internal Task RemoveCollectionEntry(CancellationToken cancellationToken)
        {
            Window.runtime.RemoveCollectionTemplate(entry.Reference.Id, true);
            return Task.CompletedTask;
        }
    }

    private sealed class TemplateImportActions
    {
        public MainWindow Window = null!;
        public string path = null!;
        public bool copyAfter;
        public CheckBox copy = null!;
        public IReadOnlyList<TemplateReference> imported = null!;
        public TemplateImportPreview preview = null!;

        internal TemplateImportPreview PreviewImport() => Window.runtime.PreviewTemplateImport(path);

        internal async Task ImportAsync()
        {
            // IsChecked is nullable, so an indeterminate or null state counts as unchecked; the
            // value is captured before the job starts.
            copyAfter = copy.IsChecked == true;
            await Window.RunTemplateJob("Vorlagen importieren", null, ApplyImport);
        }

        internal Task ApplyImport(CancellationToken cancellationToken)
        {
            // The result is kept in a field so the caller can read it after the job finishes.
            imported = Window.runtime.ImportTemplates(preview);
            return Task.CompletedTask;
        }
    }

    private sealed class TemplateCopyPreview
    {
        public Profile? preferred;
        public int generation;
        public TemplateCopyPlan? plan;
        public CheckBox acknowledged = null!;
        public ComboBox target = null!;
        public CheckBox overwrite = null!;
        public MainWindow Window = null!;
        public IReadOnlyList<TemplateReference> references = null!;
        public Profile? selectedTarget;
        public TextBlock destinations = null!;
        public TextBlock warnings = null!;

        /// <summary>
        /// Both Id and LibraryId must match; when no profile is preferred, the Id comparison is
        /// false for any non-null Id, so preferred.LibraryId is not reached.
        /// </summary>
        internal bool MatchesPreferred(TemplateTargetChoice c) => c.Profile.Id == preferred?.Id && c.Profile.LibraryId == preferred.LibraryId;

        internal async Task RefreshPreviewAsync()
        {
            // Each refresh takes a new generation number. If the target changes (generation 1) and
            // overwrite is then toggled (generation 2) before the first preview returns, the first
            // result sees 1 ≠ 2 and is discarded.
            var generationForPreview = ++generation;
            // The old plan and acknowledgment are cleared first, so confirming cannot use a plan
            // that no longer matches the controls.
            plan = null;
            acknowledged.IsChecked = false;
            if (target.SelectedItem is not TemplateTargetChoice choice)
            {
                return;
            }
            var replace = overwrite.IsChecked == true;
            try
            {
                // The preview runs on a background thread to keep the dialog responsive.
                var freshPlan = await Task.Run(() => Window.runtime.PreviewTemplateCopy(choice.Profile, references, replace));
                if (generationForPreview != generation)
                {
                    return;
                }
                plan = freshPlan;
                selectedTarget = choice.Profile;
                // Each destination is labelled as unchanged if skipped, overwritten with a backup
                // if a file with a hash already exists, or otherwise new.
                destinations.Text = string.Join("\n", freshPlan.Items.Select(i => i.TargetRelativePath + (i.Skip ? " · bereits vorhanden, unverändert" : i.ExistingSha256 is not null ? " · überschreiben mit Sicherung" : " · neu")));
                warnings.Text = freshPlan.Compatibility.CanCopy ? (freshPlan.Compatibility.Warnings.Count == 0 ? "Bekannte Voraussetzungen erfüllt. Vorlagen werden erst beim Laden im Spiel verwendet." : string.Join("\n", freshPlan.Compatibility.Warnings)) : string.Join("\n", freshPlan.Compatibility.Errors);
                // The acknowledgment box appears only when the copy is allowed but has warnings.
                acknowledged.IsVisible = freshPlan.Compatibility.Warnings.Count > 0 && freshPlan.Compatibility.CanCopy;
            }
            catch (Exception error)
            {
                if (generationForPreview == generation) warnings.Text = "Vorschau nicht verfügbar: " + error.Message;
            }
        }

        /// <summary>
        /// Event handlers must return void, and RefreshPreviewAsync catches the preview's own
        /// failures.
        /// </summary>
        internal async void OnTargetChanged(object? sender, SelectionChangedEventArgs args) => await RefreshPreviewAsync();

        internal async void OnOverwriteToggled(object? sender, RoutedEventArgs args) => await RefreshPreviewAsync();

        internal async Task ConfirmCopyAsync()
        {
            // Plan is null while a preview is pending or after one failed.
            var confirmed = plan ?? throw new InvalidOperationException("Bitte die fertige Übernahmevorschau abwarten.");
            // selectedTarget is set together with plan, so it is present whenever plan is.
            var profile = selectedTarget!;
            if (!confirmed.Compatibility.CanCopy) throw new InvalidOperationException(string.Join("\n", confirmed.Compatibility.Errors));
            var acknowledge = acknowledged.IsChecked == true;
            // Toggling overwrite triggers a refresh that clears plan, so this value agrees with
            // the one the confirmed plan was built with.
            var replace = overwrite.IsChecked == true;
            if (confirmed.Compatibility.Warnings.Count > 0 && !acknowledge)
                throw new InvalidOperationException("Bitte die Kompatibilitätswarnungen bewusst bestätigen.");
            await Window.RunTemplateJob(profile.Name + " · Vorlagen übernehmen", profile, ct => { Window.runtime.CopyTemplatesToProfile(profile, confirmed, acknowledge, replace, ct); return Task.CompletedTask; });
        }
    }

    private sealed partial class ArtifactPreviewState
    {
        public MainWindow Owner = null!;
        public ArtifactRef artifact = null!;
        public Image image = null!;
        public CatalogClient feed = null!;
    }
}
