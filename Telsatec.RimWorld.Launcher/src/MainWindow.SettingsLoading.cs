/*
 * Builds the launcher window's settings pages. The global game-settings editor gets a language
 * list gathered from qualifying installations and profile game folders, and saves into the
 * preferences. Per-profile editors read and save through the runtime, but only after any pending
 * personal-settings observation has finished. Small static helpers serve as predicates, selectors
 * and view builders for lists, buttons and template drag-and-drop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private async Task LoadSettingsAsync()
    {
        var host = settingsHost!;
        try
        {
            // Runs off the UI thread. It merges installation roots with each qualifying profile's
            // "Game" folder, then dedupes and sorts the languages, so two roots both offering one
            // language give a single entry.
            var languages = await Task.Run(() => runtime.ListInstallations().Where(IsVersion16Installation).Select(GetInstallationRoot)
                .Concat(runtime.ListProfiles().Where(IsInstalledVersion16).Select(profile => Path.Combine(runtime.GetProfileRoot(profile), "Game")))
                .SelectMany(PersonalGameSettings.Languages)
                .Distinct()
                .Order()
                .ToArray());
            host.Children.Clear();
            host.Children.Add(GameSettingsEditor(state.Preferences.GameSettings, languages, false, save: SaveGlobalSettingsAsync));
            // The scroll offset is restored only while settingsCategory is 3 and the host is still
            // in this window's visual tree.
            if (settingsCategory == 3 && host.GetVisualRoot() == this) RestoreSettingsOffset();
        }
        catch (Exception exception)
        {
            // On failure the editor is replaced by the exception message, with the same
            // conditional scroll restore.
            host.Children.Clear();
            host.Children.Add(Ui.Text(exception.Message));
            if (settingsCategory == 3 && host.GetVisualRoot() == this) RestoreSettingsOffset();
        }
    }

    private async Task SaveGlobalSettingsAsync(GameSettingsValues values)
    {
        // Stores the result of PersonalGameSettings.Copy rather than the editor's own values
        // object.
        state.UpdatePreferences(p => p.GameSettings = PersonalGameSettings.Copy(values));
        SetNotice("Globale Spielvorgaben gespeichert. Erbende Profile übernehmen sie beim nächsten Start.");
        // Only satisfies the async signature; the method finishes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Starts completed, so a profile load before any observation does not wait.
    /// </summary>
    private Task personalSettingsObservation = Task.CompletedTask;

    private async Task LoadProfileSettingsAsync(Profile profile, StackPanel host)
    {
        try
        {
            // ObservePersonalSettings reports its own errors; it only has to be over, or this read
            // finds the profile lock taken.
            await personalSettingsObservation;
            GameSettingsSnapshot snapshot = await runtime.ReadPersonalSettingsAsync(profile, default, PersonalGameSettings.Copy(state.Preferences.GameSettings));
            host.Children.Clear();
            // The save callback writes against the current snapshot, then re-reads it. The
            // captured snapshot variable is replaced, so the next save and the state getter in the
            // last argument see the saved state.
            host.Children.Add(GameSettingsEditor(snapshot.State.Overrides, snapshot.Languages, true,
                async values =>
                {
                    await runtime.SavePersonalSettingsAsync(profile, snapshot, values);
                    snapshot = await runtime.ReadPersonalSettingsAsync(profile, default, PersonalGameSettings.Copy(state.Preferences.GameSettings));
                    SetNotice("Profilvorgaben gespeichert. Sie werden beim nächsten Spielstart angewendet.");
                }, () => snapshot.State));
        }
        catch (Exception exception)
        {
            host.Children.Clear();
            host.Children.Add(Ui.Text("Abgleich nicht möglich: " + exception.Message));
            // Retrying calls this method again with the same host, which clears and rebuilds it.
            host.Children.Add(Ui.Button("Erneut laden", () => LoadProfileSettingsAsync(profile, host)));
        }
    }

    private static GameSetting ResolveSetting(KeyValuePair<string, Func<GameSetting>> pair) => pair.Value();

    private static Task CompletedAsync() => Task.CompletedTask;

    /// <summary>
    /// Only the exact status "Abgeschlossen" counts as done; any other value, null included, is not
    /// done.
    /// </summary>
    private static bool IsNotDone(LauncherJob job) => job.Status != "Abgeschlossen";

    private static Selector ListBoxItemSelector(Selector selector) => selector.OfType<ListBoxItem>();

    private static bool IsCopyButton(Button button) => ButtonText(button) == "Kopieren";

    private static bool IsCheckPlanButton(Button button) => ButtonText(button) == "Plan prüfen";

    private static Selector ListBoxItemSelectorFallback(Selector selector) => selector.OfType<ListBoxItem>();

    private static Control BuildTemplateRowView(TemplateRow row, INameScope scope)
    {
        // A null row still yields a control, an empty Border.
        if (row is null) return new Border();
        var title = Ui.Text(row.Title, 14, true);
        title.MaxLines = 1;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var detail = Ui.Text(TemplateKindName(row.Entry.Info.Kind) + " · " + row.Sources, 12, false);
        detail.MaxLines = 1;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip carries the filename and the full sources text that ellipsis trimming may
        // cut off.
        ToolTip.SetTip(title, row.Entry.Info.OriginalFilename + "\n" + row.Sources);
        var stack = Ui.Stack(title, detail);
        stack.Spacing = 2;
        stack.Margin = new Thickness(4, 2);
        return stack;
    }

    private static void HandleTemplateDragOver(object? sender, DragEventArgs e)
    {
        IStorageItem[] files = e.DataTransfer.TryGetFiles()?.ToArray() ?? [];
        // Copy is offered only for exactly one file whose name passes IsTemplateImportPath; zero
        // or two files give None.
        e.DragEffects = files.Length == 1 && IsTemplateImportPath(files[0].Name) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
}
