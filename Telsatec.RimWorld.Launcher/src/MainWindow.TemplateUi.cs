/*
 * Builds the template browser and its helper dialogs: a filterable multi-select list of templates
 * beside a details pane, with toolbar actions for import, saving to the collection, copying into a
 * profile and ZIP export. TemplateBrowser creates the controls and hands them to one
 * TemplateActions object, whose handlers share its state (rows, catalogue, detail generation,
 * cancellation); the catalogue load starts only after all handlers are attached. Details are
 * resolved off the UI thread through ReadTemplateForDisplay and rendered by BuildTemplateDetails.
 * Work that writes data (annotations, export) goes through RunTemplateJob, which turns any job not
 * finished as "Abgeschlossen" into an exception for the caller.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

sealed partial class MainWindow
{
    /// <summary>
    /// Returns the browser control for the whole collection when profile is null, or scoped to one
    /// profile's templates otherwise; the returned tree is live only while attached, since
    /// detaching cancels pending detail loads.
    /// </summary>
    Control TemplateBrowser(Profile? profile = null)
    {
        var root = Ui.Stack();
        root.Spacing = 10;
        var query = new TextBox { Watermark = "Name, Tag oder Notiz suchen", MinWidth = 200 };
        var kind = new ComboBox { ItemsSource = new[] { "Alle Typen", "Kolonisten", "Gruppen", "Ideologien" }, SelectedIndex = 0, MinWidth = 145 };
        var source = new ComboBox { MinWidth = 180 };
        var status = Ui.Text(
            "Vorlagen werden gesucht …",
            12, false);
        // Initial height leaves room for the surrounding chrome, which is larger in the profile
        // view: an 800-pixel window gives 520 without a profile and 360 with one, and a 600-pixel
        // window with a profile is clamped to 200.
        var list = new ListBox
        {
            SelectionMode = SelectionMode.Multiple,
            Height = Math.Max(200, Height - (profile is null ? 280 : 440)),
            Background = LauncherTheme.Surface
        };
        // The style is added to this list's own Styles, so the padding and minimum height reach
        // only its items.
        var itemStyle = new Style(selector => selector.OfType<ListBoxItem>());
        itemStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(6, 3)));
        itemStyle.Setters.Add(new Setter(MinHeightProperty, 42.0));
        list.Styles.Add(itemStyle);
        var details = new ContentControl
        {
            Content = Ui.Text("Eine Vorlage auswählen, um Details anzuzeigen.", 13, false)
        };
        // The list keeps a fixed 340-pixel column and the details pane takes the remaining width.
        var split = new Grid { ColumnDefinitions = new("340,*"), ColumnSpacing = 14 };
        split.Children.Add(list);
        Grid.SetColumn(details, 1);
        split.Children.Add(details);

        // All toolbar buttons and event handlers act through this one object, so it must hold
        // every control they touch; rows and catalogEntries start empty until LoadCatalogAsync
        // fills them.
        var actions = new TemplateActions
        {
            Owner = this, profile = profile, list = list, details = details, split = split,
            query = query, kind = kind, source = source, status = status,
            rows = Array.Empty<TemplateRow>(), catalogEntries = Array.Empty<TemplateEntry>(),
            cancellation = new CancellationTokenSource()
        };

        var detailButton = Ui.Button("Details anzeigen", actions.ShowSelectedDetailsAsync);

        // Each row shows a one-line title and a one-line type and source summary, both cut with an
        // ellipsis; the title's tooltip gives the full original filename and sources that may be
        // cut off.
        list.ItemTemplate = new FuncDataTemplate<TemplateRow>((row, _) =>
        {
            // A null row yields an empty Border rather than throwing inside the template.
            if (row is null) return new Border();
            var title = Ui.Text(row.Title, 14, bold: true);
            title.MaxLines = 1;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            var secondary = Ui.Text(
                $"{TemplateKindName(row.Entry.Info.Kind)} · {row.Sources}", 12, false);
            secondary.MaxLines = 1;
            secondary.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(title, $"{row.Entry.Info.OriginalFilename}\n{row.Sources}");
            var item = Ui.Stack(title, secondary);
            item.Spacing = 2;
            item.Margin = new Thickness(4, 2);
            return item;
        });
        var scopeTitle = profile is null
            ? "Sammlung und alle Profile"
            : $"{profile.Name} · Vorlagen dieses Profils";
        root.Children.Add(Ui.Header("Vorlagen", scopeTitle));
        root.Children.Add(Ui.Row(query, kind, source,
            Ui.IconButton("refresh", "Vorlagen und Bezeichnungen neu einlesen", actions.ReloadCatalogAsync)));
        root.Children.Add(Ui.Row(
            Ui.Button("Importieren …", actions.PickImportAsync),
            Ui.Button("In Sammlung sichern", actions.SaveSelectedAsync),
            Ui.Button("In Profil übernehmen", actions.CopySelectionAsync, "blue"),
            Ui.Button("ZIP exportieren", actions.ExportSelectionAsync),
            detailButton));
        root.Children.Add(status);
        root.Children.Add(split);

        // The search text, type and source filters work on the loaded catalogue without reading
        // it again.
        query.TextChanged += actions.OnSearchTextChanged;
        kind.SelectionChanged += actions.OnKindChanged;
        source.SelectionChanged += actions.OnSourceChanged;
        list.SelectionChanged += (sender, eventArgs) =>
        {
            // With several rows selected, bumping detailGeneration lets any detail load still in
            // flight be ignored, so a late single-item result cannot replace the selection count
            // shown here.
            if (list.SelectedItems?.Count > 1)
            {
                ++actions.detailGeneration;
                details.Content = Ui.Text($"{list.SelectedItems.Count} Vorlagen ausgewählt.");
            }
            else actions.OnDetailsSelectionChanged(sender, eventArgs);
        };
        // Double-click and Enter open the details like "Details anzeigen".
        list.DoubleTapped += actions.OnTemplateTapped;
        list.KeyDown += actions.OnListKeyDown;
        SizeChanged += actions.OnLayoutChanged;
        // Runs the layout handler once now so the list fits the current window size before the
        // first SizeChanged event arrives.
        actions.OnLayoutChanged(null, null!);
        // Leaving the visual tree cancels pending detail loads so they do not update controls that
        // are no longer shown, and stops the list from following the window's size.
        root.DetachedFromVisualTree += (_, _) =>
        {
            actions.cancellation.Cancel();
            SizeChanged -= actions.OnLayoutChanged;
        };
        // The load is not awaited: the control is returned at once with the "searching" status
        // text, and the list fills in when the catalogue arrives.
        _ = actions.LoadCatalogAsync();
        return root;
    }

    /// <summary>
    /// Chooses the profile used as context for reading a template: the preferred profile if given,
    /// otherwise the profile whose Id and LibraryId match the reference, otherwise the first
    /// profile with InstallationState "installed"; context can still be null when none match. The
    /// read runs on the thread pool and observes the token both before starting and inside
    /// ResolveTemplateDetails.
    /// </summary>
    async Task<TemplateInfo> ReadTemplateForDisplay(
        TemplateReference reference,
        Profile? preferred,
        CancellationToken token)
    {
        var context = preferred ?? runtime.ListProfiles().FirstOrDefault(
            profile => profile.Id == reference.ProfileId && profile.LibraryId == reference.LibraryId)
            ?? runtime.ListProfiles().FirstOrDefault(
                profile => profile.InstallationState == "installed");
        return await Task.Run(() => runtime.ResolveTemplateDetails(reference, context, token), token);
    }

    /// <summary>
    /// Renders one template as a header card followed by one card per info section and an optional
    /// mod-context card; reload is passed to the detail actions so edits and removals can refresh
    /// the browser.
    /// </summary>
    Control BuildTemplateDetails(TemplateEntry entry, TemplateInfo info, Func<Task> reload)
    {
        var panel = Ui.Stack();
        panel.Spacing = 12;
        // A custom title wins only when non-empty; an empty annotation title falls back to the
        // template's own name.
        panel.Children.Add(Ui.Text(
            entry.Annotations.Title.Length > 0 ? entry.Annotations.Title : info.Name,
            size: 23,
            bold: true));
        panel.Children.Add(Ui.Row(
            Ui.Badge(TemplateKindName(info.Kind)),
            Ui.Badge(info.Kind == TemplateKind.Ideology ? "RimWorld-Ideologie" : "Prepare Carefully · Format " + info.FormatVersion)));
        panel.Children.Add(Ui.Text($"{entry.SourceName} · {info.OriginalFilename}", 12, false));
        panel.Children.Add(Ui.Text(
            info.GameVersion is null ? "Gespeicherte Spielversion: unbekannt" : $"Gespeicherte Spielversion: {info.GameVersion}",
            12, false));
        if (entry.Annotations.Notes.Length > 0)
            panel.Children.Add(Ui.Text(entry.Annotations.Notes, 13, false));
        if (entry.Annotations.Tags is { Length: > 0 })
            panel.Children.Add(Ui.Text(string.Join(" · ", entry.Annotations.Tags), 12, false));
        // Compatibility is checked in the copy preview, against the target profile chosen there.
        var actions = new TemplateDetailsContext { Window = this, entry = entry, reload = reload };
        panel.Children.Add(Ui.Row(
            Ui.Button("Titel, Notiz und Tags", actions.EditAnnotationsAsync),
            Ui.Button("Kompatibilität prüfen", actions.CopyEntryAsync),
            entry.Reference.Source == "collection"
                ? Ui.IconButton("trash", "Aus Sammlung entfernen", actions.RemoveFromCollectionAsync)
                : Ui.Text("Profilvorlage · Original bleibt erhalten", 12, false)));

        // The header controls are copied out and the panel cleared before wrapping them, because a
        // control can have only one parent in Avalonia and Ui.Stack would otherwise receive
        // children still attached to panel.
        var content = panel.Children.ToArray();
        panel.Children.Clear();
        panel.Children.Add(Ui.Panel(Ui.Stack(content)));

        foreach (var section in info.Sections)
        {
            var sectionPanel = Ui.Stack(Ui.Text(section.Title, 16, true));
            sectionPanel.Spacing = 5;
            foreach (var field in section.Fields)
            {
                var name = Ui.Text(field.Name, 13, true);
                var value = Ui.Text(field.Value, 13, false);
                // When a field carries a technical definition, both the label and the value show
                // it as a tooltip.
                if (field.Definition is not null)
                {
                    ToolTip.SetTip(name, $"Technische Kennung: {field.Definition}");
                    ToolTip.SetTip(value, field.Definition);
                }
                var grid = new Grid { ColumnDefinitions = new("155,*"), ColumnSpacing = 12 };
                grid.Children.Add(name);
                Grid.SetColumn(value, 1);
                grid.Children.Add(value);
                sectionPanel.Children.Add(grid);
            }
            panel.Children.Add(Ui.Panel(sectionPanel));
        }

        // The mod context card appears only for a non-null, non-empty string.
        if (info.ModContext is { Length: > 0 } context)
        {
            var contextPanel = Ui.Stack(
                Ui.Text("Historischer Modkontext", 16, true),
                Ui.Text(context, 12, false),
                Ui.Text("Dies ist keine vollständige Liste zwingend benötigter Mods.", 12, false));
            panel.Children.Add(Ui.Panel(contextPanel));
        }
        return panel;
    }

    /// <summary>
    /// Opens a dialog to edit title, notes and tags of one entry; saving runs as a template job
    /// with no profile to wait for.
    /// </summary>
    async Task EditTemplateAnnotations(TemplateEntry entry)
    {
        var dialog = new LauncherDialog("Vorlage organisieren", 640);
        var title = new TextBox
        {
            Text = entry.Annotations.Title,
            Watermark = entry.Info.Name,
            MaxLength = 200
        };
        var notes = new TextBox
        {
            Text = entry.Annotations.Notes,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            MaxLength = 4096
        };
        var tags = new TextBox
        {
            Text = string.Join(", ", entry.Annotations.Tags ?? Array.Empty<string>()),
            Watermark = "Tags mit Komma trennen"
        };
        dialog.Body.Children.Add(Ui.Stack(
            Ui.Text("Eigener Titel", 14, false), title,
            Ui.Text("Notiz", 14, false), notes,
            Ui.Text("Tags", 14, false), tags));
        dialog.AddCancel();
        dialog.AddAction("Speichern", async () =>
        {
            // Tags are split on commas, trimmed, and empty pieces dropped, so " a, ,b " becomes
            // ["a", "b"]; null text from any box is treated as empty.
            var annotations = new TemplateAnnotations(
                title.Text ?? "",
                notes.Text ?? "",
                (tags.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries));
            await RunTemplateJob("Vorlagenmetadaten speichern", null,
                _ =>
                {
                    runtime.SaveTemplateAnnotations(entry.Reference, annotations);
                    return Task.CompletedTask;
                });
        }, "blue");
        await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Queues a named job after EnsureCanQueue, waits for it, and rethrows any final status other
    /// than "Abgeschlossen" as an InvalidOperationException carrying that status, so callers only
    /// continue after success.
    /// </summary>
    async Task RunTemplateJob(string name, Profile? profile, Func<CancellationToken, Task> action)
    {
        EnsureCanQueue(profile);
        var job = new LauncherJob(name, action)
        { WaitForProfile = profile, RefreshViewOnFinish = false };
        jobs.Add(job);
        await RunJob(job);
        if (job.Status != "Abgeschlossen")
            throw new InvalidOperationException(job.Status);
    }

    /// <summary>
    /// Guards actions that need a selection; an empty list throws with the message shown to the
    /// user.
    /// </summary>
    static void RequireTemplateSelection(IReadOnlyList<TemplateReference> selected)
    {
        if (selected.Count == 0)
            throw new InvalidOperationException("Bitte mindestens eine Vorlage auswählen.");
    }
    /// <summary>
    /// Any kind other than Colonist or Group is named as an ideology.
    /// </summary>
    static string TemplateKindName(TemplateKind kind) =>
        kind switch { TemplateKind.Colonist => "Kolonist", TemplateKind.Group => "Gruppe", _ => "Ideologie" };

    /// <summary>
    /// Lets the user pick one package or template file; cancelling, or a file with no local path,
    /// ends without importing.
    /// </summary>
    async Task PickTemplateImport(Profile? target)
    {
        var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Vorlagen importieren",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Vorlagenpakete und Originalvorlagen")
            { Patterns = new[] { "*.zip", "*.pcc", "*.pcp", "*.rid" } } }
        })).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (path is not null) await ShowTemplateImport(path, target);
    }

    /// <summary>
    /// Builds the import preview on the thread pool, shows it for confirmation, and imports into
    /// the collection only when the dialog action runs.
    /// </summary>
    async Task ShowTemplateImport(string path, Profile? target = null)
    {
        var import = new TemplateImportActions { Window = this, path = path };
        var preview = import.preview = await Task.Run(import.PreviewImport);
        var dialog = new LauncherDialog("Vorlagenimport prüfen", 760);
        dialog.Body.Children.Add(Ui.Text(
            $"{preview.Entries.Count} geprüfte Vorlagen · Ziel: unabhängige Sammlung", 17, true));
        foreach (var info in preview.Entries.Take(20))
            dialog.Body.Children.Add(Ui.Text(
                $"{TemplateKindName(info.Kind)} · {info.Name} · {info.OriginalFilename}",
                13, false));
        // At most 20 entries are listed; with 27 the dialog shows 20 lines and then "… und 7
        // weitere Vorlagen".
        if (preview.Entries.Count > 20)
            dialog.Body.Children.Add(Ui.Text($"… und {preview.Entries.Count - 20} weitere Vorlagen", 12, false));
        dialog.Body.Children.Add(Ui.Text(
            "Originaldateien bleiben unverändert. Identische Sammlungseinträge behalten " +
            "ihre bisherigen Titel, Notizen und Tags.",
            12, false));
        var copy = new CheckBox
        {
            Content = target is null
                ? "Anschließend ein Zielprofil für die Übernahme wählen"
                : "Anschließend in dieses Profil übernehmen",
            IsChecked = false
        };
        dialog.Body.Children.Add(copy);
        dialog.AddCancel();
        import.copy = copy;
        dialog.AddAction("In Sammlung importieren", import.ImportAsync, "blue");
        // Follow-up steps run only when the dialog closed with true and the import produced
        // entries; afterwards the current profile or the templates page is rebuilt so the new
        // entries appear.
        if (await dialog.ShowDialog<bool>(this) && import.imported is not null)
        {
            if (import.copyAfter) await ShowTemplateCopy(import.imported, target);
            if (selectedProfile is { } selected) ShowProfile(selected);
            else ShowPage("Vorlagen");
        }
    }

    /// <summary>
    /// Asks for a ZIP target and exports the given references inside a job; a cancelled picker
    /// returns without queuing anything.
    /// </summary>
    async Task ExportTemplateSelection(IReadOnlyList<TemplateReference> references)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Vorlagenpaket exportieren",
            SuggestedFileName = "RimWorld-Vorlagen.zip",
            DefaultExtension = "zip",
            FileTypeChoices = new[] { new FilePickerFileType("ZIP-Vorlagenpaket") { Patterns = new[] { "*.zip" } } }
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        await RunTemplateJob("Vorlagenpaket exportieren", null, _ =>
        {
            runtime.ExportTemplates(references, path);
            return Task.CompletedTask;
        });
        // Reached only after the job completed, because RunTemplateJob throws on any other status.
        SetNotice("Vorlagenpaket gespeichert: " + path);
    }

}
