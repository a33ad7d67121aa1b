/*
 * Provides the helper objects behind MainWindow's profile detail view, plus a scripted check of
 * download-cache cleanup. ProfileDetailState holds the window, profile, context menu and "more"
 * button, forwards page builders and actions to MainWindow methods for that profile, and adds menu
 * items whose clicks are run by a ProfileMenuActionHandler through window.Guard.
 * DiagnosticOutputPicker answers output-path requests in a fixed order and clicks a button, then
 * polls until the button is enabled again. CaptureCacheRetentionAsync seeds the cache with
 * synthetic files and runs maintenance twice, once while a package is held open and once after it
 * is released, saving screenshots and a JSON summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

sealed partial class MainWindow : Window
{
    private sealed partial class InstallPackHost
    {
        internal async Task InstallPackAsync()
        {
            // Goes through Owner twice to reach MainWindow.InstallPack with this host's pack.
            await Owner.Owner.InstallPack(pack);
        }
    }

    private sealed class ProfileDetailState
    {
        public MainWindow window;
        public ContextMenu menu;
        public Profile profile;
        public Button more;

        /// <summary>
        /// Each item gets its own handler instance, so every menu entry keeps the action passed in
        /// here and not one shared across items.
        /// </summary>
        internal void AddMenuItem(string text, Func<Task> action)
        {
            ProfileMenuActionHandler handler = new ProfileMenuActionHandler();
            handler.Owner = this;
            handler.action = action;
            MenuItem item = new MenuItem { Header = text };
            item.Click += handler.OnClick;
            menu.Items.Add(item);
        }

        /// <summary>
        /// The work is synchronous, so the method returns an already completed task to fit the
        /// Func&lt;Task&gt; shape that AddMenuItem expects.
        /// </summary>
        internal Task OpenProfileFolder()
        { window.OpenFolder(window.runtime.GetProfileRoot(profile)); return Task.CompletedTask; }

        internal async Task ShowBackupsAsync() { await window.ShowBackups(profile); }

        internal async Task ShowDiagnosticsAsync() { await window.ShowDiagnostics(profile, null); }

        internal async Task ShowPathCheckAsync() { await window.ShowPathCheck(profile); }

        internal async Task RemoveProfileAsync() { await window.RemoveProfile(profile, false); }

        internal async Task RemoveProfileWithFilesAsync() { await window.RemoveProfile(profile, true); }

        /// <summary>
        /// Fits the Click handler signature and anchors the menu to the "more" button.
        /// </summary>
        internal void OpenMenu(object sender, RoutedEventArgs e) { menu.Open(more); }

        internal void ShowModpacksPage()
        {
            window.selectedProfile = null;
            window.ShowPage("Modpacks");
        }

        internal async Task CloneProfileAsync() { await window.Clone(profile); }

        internal Control CreateProfileOverviewPage() => window.ProfileOverview(profile);

        internal Control CreateProfileModsPage() => window.ProfileMods(profile);

        internal Control CreateTemplateBrowserPage() => window.TemplateBrowser(profile);

        internal Control CreateProfileSavesPage() => window.ProfileSaves(profile);

        internal Control CreateProfileSessionsPage() => window.ProfileSessions(profile);

        internal Control CreateProfileSettingsPage() => window.ProfileSettings(profile);

        internal Control CreateProfileGameSettingsPage() => window.ProfileGameSettings(profile);
    }

    private sealed class ProfileMenuActionHandler
    {
        public Func<Task> action;
        public ProfileDetailState Owner;

        /// <summary>
        /// Uses async void because it is an event handler, so the click event never awaits the
        /// action's completion.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await Owner.window.Guard(action);
        }
    }

    private sealed class DiagnosticOutputPicker
    {
        public int pick;
        public string existing;
        public string output;
        public string uncOutput;
        public Button action;
        public Task<bool> shown;

        /// <summary>
        /// Each call advances pick before the switch. The first call returns null, the second
        /// returns existing, and the third and every later call return output.
        /// </summary>
        internal Task<string> NextOutputPath()
        {
            pick++;
            string result;
            switch (pick)
            {
                case 1: result = null; break;
                case 2: result = existing; break;
                default: result = output; break;
            }
            return Task.FromResult(result);
        }

        internal Task<string> GetUncOutputPath() => Task.FromResult(uncOutput);

        internal async Task ClickAndWaitForEnable()
        {
            action.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Polls at most 1000 times, 20 ms apart, which is about 20 seconds, for the button to
            // become effectively enabled again.
            for (int i = 0; i < 1000 && !action.IsEffectivelyEnabled; i++) await Task.Delay(20);
            // Fails only when the button is still disabled and the shown task has not completed
            // either.
            if (!shown.IsCompleted && !action.IsEffectivelyEnabled) throw new TimeoutException("Diagnoseaktion wurde nicht abgeschlossen.");
        }
    }

    private async Task CaptureCacheRetentionAsync(string directory)
    {
        DownloadCache cache = new DownloadCache(http, state.Preferences.CachePath);
        byte[] payload = new byte[131072];
        // The fixed seed 23 produces the same 131072 bytes on every run. The file is then named by
        // the payload's lowercase SHA-256 hex.
        new Random(23).NextBytes(payload);
        string hash = Convert.ToHexStringLower(SHA256.HashData(payload));
        string packagePath = Path.Combine(cache.Root, string.Concat(hash, ".pkg"));
        File.WriteAllBytes(packagePath, payload);
        // The partial download, its .etag sidecar and the user archive are checked after cleanup
        // and must all still exist.
        string partialPath = Path.Combine(cache.Root, string.Concat(new string('c', 64), ".pkg.partial"));
        File.WriteAllText(partialPath, "resumable");
        File.WriteAllText(string.Concat(partialPath, ".etag"), "preserve validator");
        string userArchivePath = Path.Combine(cache.Root, "chosen-user-archive.zip");
        File.WriteAllText(userArchivePath, "preserve user file");
        await cache.InitializeLegacyCleanupAsync(default);
        // Holding the package open with FileShare.Read blocks its deletion. The first Maintain
        // must therefore report LegacyComplete false and exactly one pending file.
        using (FileStream stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            cacheCleanup = await Task.Run<CacheCleanupResult>(cache.Maintain);
            if (cacheCleanup.LegacyComplete || cacheCleanup.PendingFiles != 1) throw new InvalidOperationException("Gesperrter Altbestand wurde nicht vorgemerkt.");
            settingsCategory = 1;
            (int, int)[] viewportSizes = new (int, int)[] { (960, 600), (1100, 720), (1536, 900) };
            foreach ((int, int) currentSize in viewportSizes)
            {
                Width = currentSize.Item1;
                Height = currentSize.Item2;
                ShowPage("Einstellungen");
                // The 100 ms pause gives the page time to lay out before its TextBlocks are
                // searched for the pending-count text.
                await Task.Delay(100);
                if (!page.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Bereinigung ausstehend: 1", StringComparison.Ordinal) ?? false))
                    throw new InvalidOperationException("Cachefeedback fehlt in den Speichereinstellungen.");
                await SavePreview(this, directory, $"cache-pending-{currentSize.Item1}.png", 1);
            }
        }
        // The stream is disposed by now, so this pass must finish cleanup, remove exactly
        // payload.Length bytes (131072) and delete the package.
        cacheCleanup = await Task.Run<CacheCleanupResult>(cache.Maintain);
        ShowPage("Einstellungen");
        if (!cacheCleanup.LegacyComplete || cacheCleanup.TotalRemovedBytes != payload.Length || File.Exists(packagePath))
            throw new InvalidOperationException("Cachebereinigung wurde nicht fortgesetzt.");
        if (!File.Exists(partialPath) || !File.Exists(string.Concat(partialPath, ".etag")) || !File.Exists(userArchivePath))
            throw new InvalidOperationException("Bereinigung veränderte unvollständige oder fremde Dateien.");
        await SavePreview(this, directory, "cache-complete.png", 1);
        // Writes a summary of the checks that passed, with the removed byte count and the three
        // tested viewport sizes.
        AtomicJson.Write(Path.Combine(directory, "cache-retention-ui.json"), new { LockedPackagePending = true, LegacyCompleteWhileLocked = false, FeedbackVisible = true, CleanupResumed = true, ForeignFilesKept = true, cacheCleanup.TotalRemovedBytes, Viewports = new string[] { "960x600", "1100x720", "1536x900" } });
        File.WriteAllText(Path.Combine(directory, "capture-complete.txt"), "Native cache settings, pending cleanup and retry verified using owned synthetic cache files.");
    }
}
