/*
 * Drives the launcher's real window on Avalonia's headless platform, and each test passes its own
 * temporary folder as --state-root and deletes it again on Dispose. The assembly attribute makes
 * HeadlessLauncher the application that every Avalonia test starts from. Texts collects the text
 * of every TextBlock in a visual tree, reading null as empty, for the page-name check. One test
 * walks every navigation button. The other feeds 21 distinct cached images through the window's
 * private artwork loader and requires each image to end up with a source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Launcher;

[assembly: AvaloniaTestApplication(typeof(Telsatec.RimWorld.Tests.HeadlessLauncher))]
// Window tests share one headless dispatcher and the launcher's static error sink.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telsatec.RimWorld.Tests;

/// <summary>The launcher's own App and theme on Avalonia's headless platform.</summary>
public static class HeadlessLauncher
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The launcher window as the program starts it, with its state in a folder of the test.</summary>
public sealed class LauncherWindowTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("rw-window-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private static IEnumerable<string> Texts(Visual visual) => visual.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    [AvaloniaFact]
    public void OpensWithItsNavigationAndShowsEveryPage()
    {
        var window = new MainWindow(["--state-root", root]);
        window.Show();
        // Assert.Subset requires every one of the eight page names to be among the texts found;
        // other texts on the window do not matter.
        var pages = new[] { "Übersicht", "Installationen", "Originalarchive", "Modpacks", "Vorlagen", "Aktivitäten", "Backups", "Einstellungen" };
        Assert.Subset(Texts(window).ToHashSet(), pages.ToHashSet());
        // ToArray fixes the list of nav buttons before any click, so clicks that change the page's
        // controls do not alter the sequence being enumerated.
        foreach (var button in window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav")).ToArray())
        {
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.True(window.IsVisible);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Artwork_BeyondTwentyDistinctImagesIsStillShown()
    {
        var cache = Path.Combine(root, "cache");
        // The cache path is written into the preferences before the window is constructed, so the
        // window reads it from the same state root.
        new LauncherState(root).UpdatePreferences(p => p.CachePath = cache);
        var window = new MainWindow(["--state-root", root]);
        window.Show();
        var images = new List<Image>();
        for (var i = 0; i < 21; i++)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("artwork " + i);
            // Each cache file is named after the lowercase hex SHA-256 of its bytes plus .pkg. The
            // reference below passes that hash as both Path and Sha256, together with the real
            // byte count.
            var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            Directory.CreateDirectory(cache); File.WriteAllBytes(Path.Combine(cache, sha + ".pkg"), bytes);
            images.Add(new Image());
            // LoadArtwork is private, so it is invoked through reflection with the image to fill
            // and the artifact reference.
            typeof(MainWindow).GetMethod("LoadArtwork", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(window, [images[^1], new Telsatec.RimWorld.Shared.ArtifactRef { Path = sha, Sha256 = sha, SizeBytes = bytes.Length }]);
            // Polls up to 200 times at 10 ms, about two seconds per image, for the source to
            // arrive before the next image is started.
            for (var wait = 0; wait < 200 && images[^1].Source is null; wait++) await Task.Delay(10);
        }
        // With 21 images, every one of them, the last included, must have a source.
        Assert.All(images, image => Assert.NotNull(image.Source));
        window.Close();
    }
}
