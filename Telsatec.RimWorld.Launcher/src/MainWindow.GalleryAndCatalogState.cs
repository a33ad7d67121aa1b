/*
 * Nested state holders keep the controls and data that a MainWindow callback needs, so event
 * handlers and async actions can reach them after the UI is built. Artwork is read from a feed
 * cache lease or a local cache file, checked against its hash and size, decoded with size limits,
 * and stored in the window's shared bitmap cache on the UI thread. The gallery states cycle
 * through artifact references. The backup menu states run menu clicks through the window's Guard.
 * The catalog states fill in revision labels and search results, and the startup state runs when
 * the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
private sealed partial class ArtifactPreviewState
{
internal async Task LoadArtworkAsync()
{
try
{
// With no feed, the cached file is found by its lowercased hash plus ".pkg" in the cache
// directory.
string cachedPath = Path.Combine(Owner.state.Preferences.CachePath, artifact.Sha256.ToLowerInvariant() + ".pkg");
// The lease is disposed when the method ends and stays null without a feed.
using var lease = feed == null ? null : await feed.Cache.AcquireAsync(feed.BaseUri, artifact);
string path = lease?.Path ?? cachedPath;
if (!File.Exists(path)) return;
// The file is checked against its expected hash and size before any byte is decoded.
SafeFiles.Verify(path, artifact.Sha256, artifact.SizeBytes);
using var stream = File.OpenRead(path);
var bitmap = Bitmap.DecodeToWidth(stream, 1200, BitmapInterpolationMode.HighQuality);
// The cast to long keeps the product from overflowing int. A 1200×4000 image (4,800,000 pixels)
// passes, while any image with a side over 4096 is disposed and dropped.
if (bitmap.PixelSize.Width > 4096 || bitmap.PixelSize.Height > 4096 || (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height > 8_000_000) { bitmap.Dispose(); return; }
// The shared cache and the Image control are touched only on the UI thread.
Dispatcher.UIThread.Post(() =>
{
// If another load has already cached this hash, the new bitmap is disposed and the cached one is
// shown.
if (Owner.artworkCache.TryGetValue(artifact.Sha256, out Bitmap? existing)) { bitmap.Dispose(); image.Source = existing; return; }
// The cache holds at most 20 bitmaps; once full, its first entry leaves it to make room, undisposed,
// since an image may still show it.
if (Owner.artworkCache.Count >= 20) Owner.artworkCache.Remove(Owner.artworkCache.Keys.First());
Owner.artworkCache[artifact.Sha256] = bitmap; image.Source = bitmap;
});
}
catch (Exception ex) when (ex is IOException or HttpRequestException or ArgumentException or NotSupportedException or InvalidOperationException) { }
}
}

/// <summary>
/// Tracks which artwork reference a gallery is showing.
/// </summary>
private sealed class GalleryState
{
public Profile profile;
public int selected;
public List<ArtifactRef> references;
public MainWindow Owner;
public Image image;
public TextBlock caption;

internal bool MatchesPack(CatalogPack x)
{
return x.PackId == profile.ModBinding.PackId;
}

internal void ShowAt(int index)
{
// The index wraps both ways. With 5 references, -1 gives (−1+5)%5 = 4 and 5 gives 0. References
// must be non-empty because Count is the modulus.
selected = (index + references.Count) % references.Count;
Owner.LoadArtwork(image, references[selected]);
// The caption is 1-based, so index 4 of 5 reads "5 / 5".
caption.Text = $"{selected + 1} / {references.Count} · Modpack-Galerie";
}

internal void ShowPrevious()
{
ShowAt(selected - 1);
}

internal void ShowNext()
{
ShowAt(selected + 1);
}
}

/// <summary>
/// Binds one fixed index so a control can jump straight to that gallery entry.
/// </summary>
private sealed class GalleryStepState
{
public int index;
public GalleryState Gallery;

internal void Show()
{
Gallery.ShowAt(index);
}
}

private sealed class BackupMenuState
{
public ContextMenu menu;
public Profile profile;
public BackupInfo backup;
public Button more;
public MainWindow Owner;

internal void AddMenuItem(string label, Func<Task> action)
{
// Each item gets its own handler so its click runs the action it was built with.
var handler = new BackupMenuActionHandler { Owner = this, action = action };
var item = new MenuItem { Header = label };
item.Click += handler.OnClick;
menu.Items.Add(item);
}

internal async Task ShowBackupsAsync()
{
await Owner.ShowBackups(profile);
}

internal async Task RestoreBackupAsync()
{
// Nothing is restored unless the user confirms.
bool confirmed = await Owner.Confirm("UserData wiederherstellen", $"Saves und Einstellungen von „{profile.Name}“ durch diese Sicherung ersetzen? Der aktuelle Zustand wird vorher gerettet. Der Spielbuild bleibt bestehen.", "Wiederherstellen");
if (!confirmed) return;
await Owner.runtime.RestoreAsync(profile, backup.Path, true);
Owner.SetNotice("Sicherung wiederhergestellt. Der vorherige Zustand wurde gesichert.");
// The page is re-shown so the backup list reflects the change.
Owner.ShowPage("Backups");
}

internal async Task DeleteBackupAsync()
{
bool confirmed = await Owner.Confirm("Sicherung löschen", "Diese Sicherung endgültig entfernen?", "Sicherung löschen");
if (!confirmed) return;
Owner.runtime.DeleteBackup(profile, backup.Id, true);
Owner.ShowPage("Backups");
}

internal void OpenMenu(object sender, RoutedEventArgs e)
{
menu.Open(more);
}
}

private sealed class BackupMenuActionHandler
{
public Func<Task> action;
public BackupMenuState Owner;

/// <summary>
/// This is async void because it is an event handler, and Guard wraps the awaited action.
/// </summary>
internal async void OnClick(object sender, RoutedEventArgs e)
{
await Owner.Owner.Guard(action);
}
}

private sealed class CatalogRevisionState
{
public TextBlock text;
public CatalogPackRelease release;
public MainWindow Owner;
public CatalogPack pack;

internal void ShowRevision(long revision)
{
// A revision of 0 or less is shown as "unbekannt".
text.Text = $"Release {release.Sequence} · Revision " + (revision > 0 ? revision.ToString() : "unbekannt");
}

internal async Task LoadRevisionAsync()
{
try
{
var manifest = await Owner.distribution.GetManifestAsync<ModpackRelease>(release.Manifest, "modpackRelease");
// A manifest whose pack id, release id or sequence differs from the catalog entry is ignored, and
// the label keeps its earlier text.
if (manifest.PackId != pack.PackId || manifest.ReleaseId != release.ReleaseId || manifest.Sequence != release.Sequence) return;
// The revision is cached under the manifest hash.
Owner.catalogRevisionCache[release.Manifest.Sha256] = manifest.ProjectRevision;
ShowRevision(manifest.ProjectRevision);
}
catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException)
{
// On failure the label stays as it is and the tooltip explains why.
ToolTip.SetTip(text, "Revisionsdaten momentan nicht verfügbar.");
}
}
}

private sealed class StartupState
{
public string captureDirectory;
public MainWindow Owner;

internal async void OnLoaded(object sender, EventArgs e)
{
// In capture mode the preview is rendered and the rest of startup is skipped.
if (captureDirectory != null)
{
await Owner.CapturePreview(captureDirectory);
return;
}
// The arguments are passed without the first element, the executable path.
LauncherSelfUpdate.ConfirmHealthy(Environment.GetCommandLineArgs().Skip(1).ToArray());
if (Owner.state.LoadWarning != null) Owner.SetNotice(Owner.state.LoadWarning);
try
{
var resumed = await Owner.runtime.ResumeSessionsAsync();
// Each resumed session is shown as "code: message", joined with " · ".
if (resumed.Count > 0) Owner.SetNotice("Sitzungswiederaufnahme: " + string.Join(" · ", resumed.Select(item => item.Code + ": " + item.Message)));
}
catch (Exception ex) { Owner.SetNotice("Sitzungen konnten nicht vollständig wieder aufgenommen werden: " + ex.Message); }
await Owner.CheckLauncherUpdate(true);
}
}

private sealed class CatalogSearchState
{
public MainWindow Owner;
public TextBox search;
public ComboBox filter;
public StackPanel results;

internal void Refresh()
{
// The query and filter are kept on the window so that MatchesProfile and MatchesPack read them.
Owner.query = search.Text ?? "";
Owner.profileFilter = filter.SelectedItem?.ToString() ?? "Alle";
// The whole list is rebuilt on every keystroke or filter change.
results.Children.Clear();
var profiles = Owner.runtime.ListProfiles().Where(MatchesProfile).ToList();
results.Children.Add(Ui.Text("Installiert", 20, true));
var installed = new WrapPanel();
foreach (var profile in profiles) installed.Children.Add(Owner.ProfileCard(profile));
results.Children.Add(installed);
// The empty installed panel stays in place, and the notice follows it.
if (profiles.Count == 0) results.Children.Add(Ui.Empty("Keine passenden Profile", "Erstelle Vanilla oder installiere ein Modpack aus dem Katalog.", null));
results.Children.Add(Ui.Text("Verfügbar im Katalog", 20, true));
// Without a catalog only the catalog section shows a notice, and local profiles remain listed.
if (Owner.catalog == null)
{
results.Children.Add(Ui.Empty("Katalog momentan nicht verfügbar", "Die geschützte Downloadquelle wird automatisch geprüft. Lokale Profile bleiben unabhängig davon nutzbar.", null));
return;
}
foreach (var pack in Owner.catalog.Modpacks.Where(MatchesPack))
{
// One host per pack ties the install button to that pack.
var host = new InstallPackHost { Owner = this, pack = pack };
var hero = Ui.Hero(pack.Name, $"RimWorld {pack.GameLine} · {pack.Releases.Count} verfügbare Releases", 150, "planet-fallback");
var revision = Owner.CatalogRevisionText(pack);
Owner.ApplyCatalogArtwork(hero, pack.Artwork);
results.Children.Add(Ui.Panel(Ui.Stack(new Control[] { hero, revision, Ui.Text(pack.Description, 14, false), Ui.Button("Release auswählen", host.InstallPackAsync, "blue", true) })));
}
}

internal bool MatchesProfile(Profile p)
{
// An empty query matches every name, and the filter "Alle" accepts any profile type.
return p.Name.Contains(Owner.query, StringComparison.OrdinalIgnoreCase) && (Owner.profileFilter == "Alle" || ProfileType(p).Contains(Owner.profileFilter, StringComparison.OrdinalIgnoreCase));
}

internal bool MatchesPack(CatalogPack p)
{
// Packs are matched by name only; the type filter does not apply to them.
return p.Name.Contains(Owner.query, StringComparison.OrdinalIgnoreCase);
}

internal void OnSearchChanged(object sender, TextChangedEventArgs e)
{
Refresh();
}

internal void OnFilterChanged(object sender, SelectionChangedEventArgs e)
{
Refresh();
}

internal async Task CreateVanillaAsync()
{
await Owner.CreateVanilla();
}
}

private sealed partial class InstallPackHost
{
public CatalogPack pack;
public CatalogSearchState Owner;
}
}
