/*
 * Builds and saves the game-settings editor page, either globally or for one profile, plus small
 * helper objects for installation rows. Rebuild clears the page and creates one row per key in
 * PersonalGameSettings.Keys from the builder's draft. Each row pairs a mode combo with an input
 * control and registers a reader with one shared SaveHandler. On save, the handler collects every
 * reader, validates, persists, then copies the result into saved and draft and calls Rebuild
 * again. Rows reach the builder's state (profile, draft, observed values, Window) through
 * Entry.Handler.Page, so the handler's Page must be set before any row refreshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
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
    private sealed partial class GameSettingsEditorBuilder
    {
        /// <summary>
        /// Recreates the whole page from draft, discarding all earlier controls. A fresh readers
        /// dictionary is built each time, so a later save reads only the controls that are
        /// currently shown.
        /// </summary>
        internal void Rebuild()
        {
            int width;
            int height;
            // One handler is shared by every row of this build.
            SaveHandler handler = new SaveHandler();
            handler.Page = this;
            body.Children.Clear();
            body.Children.Add(Ui.Text(profile ? "Spieleinstellungen für dieses Profil" : "Globale Spielkonfiguration", 20, true));
            body.Children.Add(Ui.Text("Windows · RimWorld 1.6. Änderungen gelten beim nächsten Start. Explizite Launcher-Vorgaben gelten bei jedem Start. Beobachtete Spielwerte ändern diese Auswahl nicht.", 13, false));
            handler.readers = new Dictionary<string, Func<GameSetting>>();
            foreach (string key in PersonalGameSettings.Keys)
            {
                SettingEntry entry = new SettingEntry();
                entry.Handler = handler;
                entry.key = key;
                SettingRow row = new SettingRow();
                row.Entry = entry;
                // A key missing from the draft starts as "inherit" in a profile and as "game"
                // globally.
                GameSetting setting = draft.Fields.GetValueOrDefault(row.Entry.key, new GameSetting(profile ? "inherit" : "game", null));
                string[] modes = profile ? new[] { "Global übernehmen", "Festlegen", "Vom Spiel verwalten" } : new[] { "Festlegen", "Vom Spiel verwalten" };
                ComboBox modeBox = new ComboBox();
                modeBox.ItemsSource = modes;
                // Maps the stored mode to a combo index. In a profile, inherit is 0, value is 1
                // and any other mode is 2. Globally, value is 0 and anything else is 1. For
                // example, a profile field with mode "game" selects "Vom Spiel verwalten".
                modeBox.SelectedIndex = profile ? setting.Mode == "inherit" ? 0 : setting.Mode == "value" ? 1 : 2 : setting.Mode == "value" ? 0 : 1;
                modeBox.MinWidth = 240;
                row.mode = modeBox;
                GameSetting effective = PersonalGameSettings.Effective(Window.state.Preferences.GameSettings, draft, row.Entry.key);
                // Falls back to the effective value, so an inherited or game-managed row still
                // pre-fills its input with what would currently apply.
                string value = setting.Value ?? effective.Value;
                // Placeholder so handlers subscribed below can call refresh before source and
                // lastObserved exist; it is replaced with UpdateView once the row is complete.
                row.refresh = () => { };
                if (row.Entry.key == "resolution")
                {
                    ResolutionRow resolution = new ResolutionRow();
                    resolution.Row = row;
                    CheckBox check = new CheckBox();
                    check.Content = "Automatisch / Monitorauflösung";
                    // A missing value and "auto" both mean automatic.
                    check.IsChecked = value == null || value == "auto";
                    resolution.automatic = check;
                    // The parse result is ignored. A width or height that is not positive falls
                    // back to 1920 or 1080 below.
                    PersonalGameSettings.TryResolution(value ?? "", out width, out height);
                    NumericUpDown widthBox = new NumericUpDown();
                    widthBox.Minimum = 1m;
                    widthBox.Maximum = 32768;
                    widthBox.Value = width > 0 ? width : 1920;
                    widthBox.Width = 120;
                    resolution.width = widthBox;
                    NumericUpDown heightBox = new NumericUpDown();
                    heightBox.Minimum = 1m;
                    heightBox.Maximum = 32768;
                    heightBox.Value = height > 0 ? height : 1080;
                    heightBox.Width = 120;
                    resolution.height = heightBox;
                    resolution.automatic.IsCheckedChanged += resolution.OnAutomaticToggled;
                    resolution.UpdateEnabledState();
                    resolution.width.ValueChanged += resolution.Row.OnWidthChanged;
                    resolution.height.ValueChanged += resolution.Row.OnHeightChanged;
                    row.input = Ui.Stack(resolution.automatic, Ui.Row(resolution.width, Ui.Text("×", 14, false), resolution.height));
                    row.read = resolution.ReadResolution;
                }
                else
                {
                    string id = row.Entry.key;
                    string[] values;
                    if (id == "language")
                    {
                        // Adds the stored language even when it is not in the available list, so
                        // it can still be shown and kept. Distinct avoids a duplicate entry when
                        // it is already listed.
                        values = languages.Concat(value == null ? Array.Empty<string>() : new[] { value }).Distinct().ToArray();
                    }
                    else
                    {
                        if (id == "fullscreen")
                        {
                            values = new[] { "false", "true" };
                        }
                        else
                        {
                            // Invariant formatting keeps the option strings in the same form as
                            // stored values, so IndexOf below can match them.
                            values = PersonalGameSettings.Scales.Select(s => s.ToString(CultureInfo.InvariantCulture)).ToArray();
                        }
                    }
                    string[] display = values.Select(row.Entry.FormatOption).ToArray();
                    ComboBox selectBox = new ComboBox();
                    selectBox.ItemsSource = display;
                    // A value not in the list gives -1, which is clamped to the first option.
                    selectBox.SelectedIndex = Math.Max(0, Array.IndexOf(values, value));
                    selectBox.MinWidth = 200;
                    selectBox.MaxWidth = 380;
                    ComboBox select = selectBox;
                    row.input = select;
                    // Returns the raw option value, not the display text. An out-of-range
                    // selection yields an empty string.
                    row.read = () => select.SelectedIndex >= 0 && select.SelectedIndex < values.Length ? values[select.SelectedIndex] : "";
                }
                row.source = Ui.Text("", 12, false);
                row.lastObserved = Ui.Text("", 12, false);
                // The last-observed line only makes sense per profile, so it is hidden globally.
                row.lastObserved.IsVisible = profile;
                row.refresh = row.UpdateView;
                row.mode.SelectionChanged += row.OnSelectionChanged;
                // Any property change on the input refreshes the preview. For the resolution
                // stack, changes to inner controls arrive through the ValueChanged and
                // IsCheckedChanged handlers instead.
                row.input.PropertyChanged += row.OnInputPropertyChanged;
                row.UpdateView();
                handler.readers[row.Entry.key] = row.BuildSetting;
                string title;
                if (row.Entry.key == "language")
                {
                    title = "Sprache";
                }
                else
                {
                    if (row.Entry.key == "resolution")
                    {
                        title = "Auflösung";
                    }
                    else
                    {
                        if (row.Entry.key == "fullscreen")
                        {
                            title = "Fenstermodus";
                        }
                        else
                        {
                            title = "UI-Skalierung";
                        }
                    }
                }
                string label = title;
                string section = row.Entry.key;
                // Only these keys open a heading. Fullscreen gets none, so it appears under
                // whichever heading came before it in key order.
                if (section == "language" || section == "resolution" || section == "scale")
                {
                    body.Children.Add(Ui.Text(row.Entry.key == "language" ? "Sprache" : row.Entry.key == "resolution" ? "Anzeige" : "UI-Skalierung", 18, true));
                }
                StackPanel card = Ui.Stack(Ui.Text(label, 14, true), Ui.Row(row.mode, row.input), row.source, row.lastObserved);
                card.Spacing = 6;
                if (profile)
                {
                    // Index 0 is "Global übernehmen" in a profile, so reset means inherit. The
                    // button is added only for profiles.
                    card.Children.Add(Ui.Button("Standard wiederherstellen", row.ResetToDefault));
                }
                body.Children.Add(Ui.Panel(card));
            }
            handler.message = Ui.Text(feedback, 13, false);
            body.Children.Add(handler.message);
            // "Verwerfen" restores a copy of the last saved values. Resetting every profile value
            // uses empty values, so each row falls back to inherit at the lookup above. The empty
            // Border fills the third slot when no reset button applies.
            body.Children.Add(Ui.Row(Ui.Button("Speichern", handler.SaveAsync, "blue"), Ui.Button("Verwerfen", () => { draft = PersonalGameSettings.Copy(saved); Rebuild(); }), profile ? Ui.Button("Alle Profilwerte auf global zurücksetzen", () => { draft = new GameSettingsValues(); Rebuild(); }) : (Control)new Border()));
        }
        internal void RevertDraft()
        {
            draft = PersonalGameSettings.Copy(saved);
            Rebuild();
        }
        internal void ResetDraft()
        {
            draft = new GameSettingsValues();
            Rebuild();
        }
    }

    /// <summary>
    /// Holds the row readers and the message line of one build, and performs the save for the page
    /// it points to.
    /// </summary>
    private sealed class SaveHandler
    {
        public Dictionary<string, Func<GameSetting>> readers;
        public TextBlock message;
        public GameSettingsEditorBuilder Page;
        /// <summary>
        /// Reads, validates and saves in that order. Any exception, including one thrown by save
        /// itself, is shown in the message line. Saved, draft and feedback change only after save
        /// completes, so a failure leaves the draft untouched.
        /// </summary>
        internal async Task SaveAsync()
        {
            try
            {
                var values = new GameSettingsValues
                {
                    Fields = readers.ToDictionary(p => p.Key, p => p.Value())
                };
                foreach (var item in values.Fields)
                {
                    string key = item.Key;
                    GameSetting setting = item.Value;
                    if (setting.Mode == "value")
                    {
                        // Only fixed values are validated; a null value is checked as an empty
                        // string.
                        PersonalGameSettings.ValidateValue(key, setting.Value ?? "", false);
                    }
                }
                // Uses the monitor showing the window, then the primary one, and otherwise stops
                // the save.
                Avalonia.Platform.Screen screen = Page.Window.Screens.ScreenFromWindow(Page.Window) ?? Page.Window.Screens.Primary ?? throw new InvalidOperationException("Monitor nicht verfügbar.");
                // In a profile, the global settings are the parent layer and the new values are
                // the profile layer. Globally, the new values are the parent with an empty layer
                // above them. Either way, the display check sees the values being saved.
                GameSettingsValues parent = Page.profile ? Page.Window.state.Preferences.GameSettings : values;
                GameSettingsValues existing = Page.profile ? values : new GameSettingsValues();
                Dictionary<string, string> snapshot;
                Dictionary<string, string> observed;
                PersonalGameSettingsState observedState = Page.observed?.Invoke();
                snapshot = observedState?.Observed;
                // Without observed state, validation gets an empty dictionary.
                observed = snapshot ?? new Dictionary<string, string>();
                PixelRect bounds = screen.Bounds;
                int monitorWidth = bounds.Width;
                bounds = screen.Bounds;
                PersonalGameSettings.ValidateDisplay(parent, existing, observed, monitorWidth, bounds.Height);
                await Page.save(values);
                Page.saved = PersonalGameSettings.Copy(values);
                // Draft gets its own copy so later edits do not change saved.
                Page.draft = PersonalGameSettings.Copy(Page.saved);
                Page.feedback = "Gespeichert · gilt beim nächsten Spielstart.";
                // Rebuild creates a new message line carrying the feedback text.
                Page.Rebuild();
            }
            catch (Exception exception)
            {
                message.Text = exception.Message;
            }
        }
    }

    private sealed class SettingEntry
    {
        public string key;
        public SaveHandler Handler;
        /// <summary>
        /// Turns a stored option into display text. For fullscreen, "true" becomes "Vollbild" and
        /// anything else "Fenster". A scale of "1.25" times 100 is 125.00, followed by " %", in the
        /// current culture's number format. Other values, such as languages, get " (nicht
        /// verfügbar)" when missing from the page's language list.
        /// </summary>
        internal string FormatOption(string v)
        {
            return key == "fullscreen"
                ? v == "true" ? "Vollbild" : "Fenster"
                : key == "scale"
                    ? decimal.Parse(v, CultureInfo.InvariantCulture) * 100 + " %"
                    : v + (Handler.Page.languages.Contains(v) ? "" : " (nicht verfügbar)");
        }
    }

    private sealed class SettingRow
    {
        public ComboBox mode;
        public Action refresh;
        public Control input;
        public Func<string> read;
        public TextBlock source;
        public TextBlock lastObserved;
        public SettingEntry Entry;
        /// <summary>
        /// Reverses the index mapping used when the combo was filled.
        /// </summary>
        internal string CurrentMode()
        {
            return !Entry.Handler.Page.profile
                ? mode.SelectedIndex == 0 ? "value" : "game"
                : mode.SelectedIndex == 0 ? "inherit" : mode.SelectedIndex == 1 ? "value" : "game";
        }
        internal void OnWidthChanged(object _, NumericUpDownValueChangedEventArgs __)
        {
            refresh();
        }
        internal void OnHeightChanged(object _, NumericUpDownValueChangedEventArgs __)
        {
            refresh();
        }
        /// <summary>
        /// Shows the input only for a fixed value. The preview shows the global field when
        /// inheriting, defaulting to game-managed if it is absent, and otherwise the row's own mode
        /// and input value.
        /// </summary>
        internal void UpdateView()
        {
            input.IsEnabled = CurrentMode() == "value";
            input.IsVisible = CurrentMode() == "value";
            GameSetting preview = CurrentMode() == "inherit"
                ? Entry.Handler.Page.Window.state.Preferences.GameSettings.Fields.GetValueOrDefault(Entry.key, new GameSetting("game", null))
                : new GameSetting(CurrentMode(), CurrentMode() == "value" ? read() : null);
            string level = CurrentMode() == "inherit" ? "Global" : CurrentMode() == "value"
                ? Entry.Handler.Page.profile ? "Profil" : "Global"
                : "Spiel";
            // "auto" is shown as the automatic monitor resolution instead of the raw word.
            source.Text = "Wirksam · " + level + ": " + (preview.Mode == "game"
                ? "Vom Spiel verwalten"
                : preview.Value == "auto"
                    ? "Monitorauflösung (automatisch)"
                    : preview.Value);
            string observedValue = Entry.Handler.Page.observed?.Invoke()?.Observed.GetValueOrDefault(Entry.key);
            // The mismatch note needs a fixed value other than auto and a known observed value
            // that differs. For example, value "1920x1080" with observed "2560x1440" appends
            // "weicht von der Vorgabe ab".
            lastObserved.Text = Entry.Handler.Page.profile ? "Zuletzt vom Spiel: " + (observedValue ?? "Noch nicht bekannt") + (preview.Mode == "value" && preview.Value != "auto" && observedValue != null && observedValue != preview.Value ? " · weicht von der Vorgabe ab" : "") : "";
        }
        internal void OnSelectionChanged(object _, SelectionChangedEventArgs __)
        {
            UpdateView();
        }
        internal void OnInputPropertyChanged(object _, AvaloniaPropertyChangedEventArgs __)
        {
            UpdateView();
        }
        internal GameSetting BuildSetting()
        {
            // Only value mode carries a value; the other modes store null.
            return new GameSetting(CurrentMode(), CurrentMode() == "value" ? read() : null);
        }
        internal void ResetToDefault()
        {
            // Changing the selection raises SelectionChanged, which updates the view.
            mode.SelectedIndex = 0;
        }
    }

    private sealed class ResolutionRow
    {
        public NumericUpDown width;
        public NumericUpDown height;
        public CheckBox automatic;
        public SettingRow Row;
        internal void UpdateEnabledState()
        {
            // An undetermined check state counts as unchecked, so the boxes stay editable.
            width.IsEnabled = height.IsEnabled = !(automatic.IsChecked ?? false);
        }
        internal void OnAutomaticToggled(object _, RoutedEventArgs __)
        {
            UpdateEnabledState();
            Row.refresh();
        }
        internal string ReadResolution()
        {
            // Produces "auto" or "WIDTHxHEIGHT". An empty box falls back to 1920 or 1080, and the
            // int cast drops any fraction.
            return automatic.IsChecked == true ? "auto" : ((int)(width.Value ?? 1920)) + "x" + ((int)(height.Value ?? 1080));
        }
    }

    private sealed class ChoiceRow
    {
        public ComboBox select;
        public string[] values;
        internal string ReadSelection()
        {
            // Returns the raw value at the selected index, or an empty string when nothing valid
            // is selected.
            return select.SelectedIndex >= 0 && select.SelectedIndex < values.Length ? values[select.SelectedIndex] : "";
        }
    }

    private sealed class InstallationActions
    {
        public BaseInstallation install;
        public MainWindow Window;
        public Func<CancellationToken, Task> RemoveJob;
        /// <summary>
        /// Size of the installation's root folder, computed by DirectorySize.
        /// </summary>
        internal long GetSize()
        {
            return DirectorySize(install.Root);
        }
        internal Task OpenInstallFolder()
        {
            Window.OpenFolder(install.Root);
            return Task.CompletedTask;
        }
        internal async Task RemoveAsync()
        {
            // Nothing is queued unless the user confirms.
            if (await Window.Confirm("Basisinstallation entfernen", "Die reine Basis RimWorld " + install.GameLine + " · Build " + install.Build + " entfernen? Bereits angelegte Profile besitzen vollständige unabhängige Kopien und bleiben erhalten.", "Basis entfernen"))
            {
                // The removal job is created on first use and then reused by later removals from
                // this object.
                Window.QueueJob("RimWorld " + install.GameLine + " · Basis entfernen", RemoveJob ?? (RemoveJob = ct => Window.runtime.RemoveInstallationAsync(install, true, ct)), null);
            }
        }
        internal Task RemoveInstallation(CancellationToken ct)
        {
            return Window.runtime.RemoveInstallationAsync(install, true, ct);
        }
        internal async Task OfferVanillaAsync()
        {
            await Window.OfferMissingVanilla(install);
        }
    }

    private sealed partial class InstallationRowMenu
    {
        public TextBlock size;
        public ContextMenu menu;
        public bool vanillaExists;
        public Button more;
        public InstallationActions Actions;
        internal void OnSizeComputed(Task<long> t)
        {
            // Marshals the text update onto the UI thread. A faulted or canceled size task shows
            // "Nicht verbunden" instead of a size.
            Dispatcher.UIThread.Post(() => size.Text = t.IsCompletedSuccessfully ? Ui.Bytes(t.Result) : "Nicht verbunden");
        }
    }
}
