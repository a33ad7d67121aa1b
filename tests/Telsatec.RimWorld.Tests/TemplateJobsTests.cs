/*
 * Each test gets a fresh temporary root holding one library, the profile Kolonie and its game
 * files, mod config and two templates; Dispose deletes the root again. The runtime tests call
 * RuntimeService directly: listing, import preview and import, saving to the collection, copy
 * plans, export, annotations, compatibility, details and removal. The Avalonia tests open
 * MainWindow on the same state folder, so the window sees whatever the runtime wrote before it was
 * shown. Templates are looked up by name and source through ListTemplates, and the collection is
 * checked on disk under state/Templates.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Launcher;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

/// <summary>
/// Jobs 44–52, the Vorlagen page: each through the runtime calls its window handler makes, on a profile
/// whose game data (Core, Ideology, Prepare Carefully with LoadFolders.xml, German DefInjected) the test writes.
/// </summary>
public sealed class TemplateJobsTests : IDisposable
{
    const string Ann = "<character><version>5</version><meta><gameVersion>1.6.4500</gameVersion></meta><pawn><firstName>Ann</firstName>"
        + "<childhood>Urchin</childhood><skills><li><name>Shooting</name><value>5</value><passion>Major</passion></li></skills></pawn></character>";
    const string Sonne = "<savedideo><ideo><name>Sonne</name><memes><li>Meme_Sun</li></memes></ideo></savedideo>";
    /// <summary>
    /// A group preset that is not written into the profile at construction; tests write it later or
    /// import it from outside.
    /// </summary>
    const string Pair = "<preset><version>4</version><pawns><li><id>p1</id><firstName>Bo</firstName></li></pawns></preset>";

    /// <summary>
    /// A new folder per test instance, so no state is shared between tests.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("rw-templates-").FullName;
    readonly RuntimeService runtime;
    readonly Profile profile;

    public TemplateJobsTests()
    {
        // The state folder is also the --state-root that the window is started with.
        runtime = new(Path.Combine(root, "state"));
        var library = runtime.Libraries.Register(Path.Combine(root, "library"), "Bibliothek");
        profile = runtime.CreateProfile(library, "Kolonie", "personal", "1.6", "win-x64");
        Write(profile, "Game/Data/Core/About/About.xml", "<ModMetaData><packageId>Ludeon.RimWorld</packageId></ModMetaData>");
        // One file defines both the skill Shooting and the backstory Urchin, so Ann has no
        // unresolved definitions in the compatibility check.
        Write(profile, "Game/Data/Core/Defs/Skills.xml", "<Defs><SkillDef><defName>Shooting</defName><label>shooting</label></SkillDef><BackstoryDef><defName>Urchin</defName><label>urchin</label></BackstoryDef></Defs>");
        // German DefInjected data gives Shooting the label Schießen, which the details dialog is
        // expected to show.
        Write(profile, "Game/Data/Core/Languages/German (Deutsch)/DefInjected/SkillDef/Skills.xml", "<LanguageData><Shooting.label>Schießen</Shooting.label><Shooting.stages.0.label>Stufe</Shooting.stages.0.label></LanguageData>");
        Write(profile, "Game/Data/Ideology/About/About.xml", "<ModMetaData><packageId>Ludeon.RimWorld.Ideology</packageId></ModMetaData>");
        Write(profile, "Game/Data/Ideology/Defs/Memes.xml", "<Defs><MemeDef><defName>Meme_Sun</defName><label>sun</label></MemeDef></Defs>");
        Write(profile, "Game/Mods/PrepareCarefully/About/About.xml", "<ModMetaData><packageId>EdB.PrepareCarefully</packageId></ModMetaData>");
        // For 1.6 the mod loads its root and the 1.6 folder; Compat only loads when someone.else
        // is active, which ModsConfig below does not list, so CompatTrait stays unresolved.
        Write(profile, "Game/Mods/PrepareCarefully/LoadFolders.xml", "<loadFolders><v1.6><li>/</li><li>1.6</li><li IfModActive=\"someone.else\">Compat</li></v1.6></loadFolders>");
        Write(profile, "Game/Mods/PrepareCarefully/1.6/Defs/Traits.xml", "<Defs><TraitDef><defName>PcTrait</defName><label>sorgfältig</label></TraitDef></Defs>");
        Write(profile, "Game/Mods/PrepareCarefully/Compat/Defs/Traits.xml", "<Defs><TraitDef><defName>CompatTrait</defName><label>fremd</label></TraitDef></Defs>");
        // The active ids are lowercase while the About files use mixed case; Job51 expects no
        // errors with these, so the two are matched across case.
        Write(profile, "UserData/Config/ModsConfig.xml", "<ModsConfigData><activeMods><li>ludeon.rimworld</li><li>ludeon.rimworld.ideology</li><li>edb.preparecarefully</li></activeMods></ModsConfigData>");
        Write(profile, "UserData/PrepareCarefully/Ann.pcc", Ann);
        Write(profile, "UserData/Ideos/Sonne.rid", Sonne);
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Resolves the path against the profile root of owner, so the same relative paths work for
    /// other profiles too.
    /// </summary>
    string Write(Profile owner, string relative, string text) => Write(Path.Combine(runtime.GetProfileRoot(owner), relative), text);

    /// <summary>
    /// Creates missing parent folders and returns the full path, so callers can read the file back
    /// or pass it to import.
    /// </summary>
    static string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); return path; }

    /// <summary>
    /// ListTemplates(null) lists every source; Single fails unless exactly one entry has this name
    /// and source, which is either profile or collection.
    /// </summary>
    TemplateEntry Entry(string name, string source = "profile") => runtime.ListTemplates(null).Entries.Single(e => e.Info.Name == name && e.Reference.Source == source);

    /// <summary>Imports a file written outside every profile into the collection, as the import dialog does.</summary>
    TemplateReference Collect(string file, string xml) => runtime.ImportTemplates(runtime.PreviewTemplateImport(Write(Path.Combine(root, "in", file), xml))).Single();

    /// <summary>
    /// Same lookup as in the format tests: a missing or duplicate section or field fails the test.
    /// </summary>
    static string Value(TemplateInfo info, string section, string name) => info.Sections.Single(s => s.Title == section).Fields.Single(f => f.Name == name).Value;

    // --- The window: page "Vorlagen" on the headless platform ---------------------------------------------

    static async Task Until(Func<bool> condition)
    {
        // Polls at most 400 times with 25 ms in between, about 10 seconds, then asserts, so a
        // timeout fails as an assertion.
        for (var i = 0; i < 400 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>
    /// Raises the click as a routed event directly, without pointer input.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A TextBlock without text counts as an empty string, so Contains and First never see null.
    /// </summary>
    static IEnumerable<string> Texts(Avalonia.Visual visual) => visual.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>Opens the launcher window on its page "Vorlagen" and closes it again whatever the body does.</summary>
    async Task OnTemplatePage(Func<MainWindow, ListBox, Task> body)
    {
        // The window is started on the same state folder as the runtime of the test.
        var window = new MainWindow(["--state-root", Path.Combine(root, "state")]);
        window.Show();
        try
        {
            // Single also asserts that exactly one navigation button carries the text Vorlagen.
            Click(window.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("nav") && Texts(b).Contains("Vorlagen")));
            // The page loads asynchronously; while no ListBox exists, the null comparison is false
            // and polling goes on.
            await Until(() => window.GetVisualDescendants().OfType<ListBox>().SingleOrDefault()?.ItemCount > 0);
            // The list is looked up again after loading and handed to the body.
            await body(window, window.GetVisualDescendants().OfType<ListBox>().Single());
        }
        finally { window.Close(); }
    }

    /// <summary>The bold first line of each row the list shows.</summary>
    static string[] Rows(ListBox list)
    {
        // The layout pass makes sure each item has a realized container before ContainerFromIndex
        // is asked for it.
        list.UpdateLayout();
        return [.. Enumerable.Range(0, list.ItemCount).Select(i => Texts(list.ContainerFromIndex(i)!).First())];
    }

    [AvaloniaFact]
    public Task Job44_ListSearchTypeAndSourceFilterAndRefresh()
    {
        // Ann is saved before the window opens, so the page starts with both the collection copy
        // and the profile file of Ann.
        runtime.SaveTemplatesToCollection([Entry("Ann").Reference]);
        return OnTemplatePage(async (window, list) =>
        {
            // The collection copy and the profile file of Ann are one row.
            Assert.Equal(["Ann", "Sonne"], Rows(list));
            // Judged by the assertions, the first combo box filters by kind, where index 3 leaves
            // only the ideology, and the second filters by source.
            var boxes = window.GetVisualDescendants().OfType<ComboBox>().ToArray();
            var search = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Name, Tag oder Notiz suchen");
            // Combo box changes filter the list at once, so the rows are read without waiting.
            boxes[0].SelectedIndex = 3;
            Assert.Equal(["Sonne"], Rows(list));
            boxes[0].SelectedIndex = 0;
            boxes[1].SelectedItem = boxes[1].Items.Single(i => i!.ToString() == "Sammlung");
            Assert.Equal(["Ann"], Rows(list));
            // Each filter is set back to index 0 before the next one, so each is checked on its
            // own.
            boxes[1].SelectedIndex = 0;
            // The text box reports its change after the assignment returns.
            search.Text = "sonn";
            await Until(() => list.ItemCount == 1);
            Assert.Equal(["Sonne"], Rows(list));
            search.Text = "";
            await Until(() => list.ItemCount == 2);
            // Pair is written after the page has loaded and only shows up once the refresh button
            // has been clicked.
            Write(profile, "UserData/PrepareCarefully/Pair.pcp", Pair);
            // The refresh button has no visible text and is found by its automation name.
            Click(window.GetVisualDescendants().OfType<Button>().Single(b => Avalonia.Automation.AutomationProperties.GetName(b) == "Vorlagen und Bezeichnungen neu einlesen"));
            await Until(() => list.ItemCount == 3);
            // After the refresh the rows are Ann, Pair and Sonne, in name order.
            Assert.Equal(["Ann", "Pair", "Sonne"], Rows(list));
        });
    }

    [AvaloniaFact]
    public Task Job45_DetailsShowLabelsFromTheProfilesGameData() => OnTemplatePage(async (window, list) =>
    {
        // Loading selects the first row, and the wide window shows its details beside the list.
        await Until(() => Texts(window).Contains("Schießen"));
        // The details button opens a LauncherDialog owned by the main window, which the test waits
        // for.
        Click(window.GetVisualDescendants().OfType<Button>().Single(b => Texts(b).Contains("Details anzeigen")));
        await Until(() => window.OwnedWindows.OfType<LauncherDialog>().Any());
        var dialog = window.OwnedWindows.OfType<LauncherDialog>().Single();
        // The skill line of the dialog uses the German label from the profile's DefInjected data.
        Assert.Contains("Bezeichnung: Schießen · Wert: 5 · Leidenschaft: Große Leidenschaft", Texts(dialog));
        dialog.Close(true);
    });

    [AvaloniaFact]
    public Task Browser_LeftForAnotherPageNoLongerFollowsTheWindowSize() => OnTemplatePage(async (window, list) =>
    {
        // The height is recorded while the template page is shown.
        var height = list.Height;
        Click(window.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("nav") && Texts(b).Contains("Übersicht")));
        // Once another page is shown, the window grows by 100 while the list's height must stay as
        // it was.
        window.Height += 100;
        window.UpdateLayout();
        // A short pause gives pending layout work a chance to run before the height is compared.
        await Task.Delay(50);
        Assert.Equal(height, list.Height);
    });

    // --- Jobs 46–52 through the runtime calls of TemplateImportActions, TemplateActions, TemplateCopyPreview and TemplateDetailsContext

    [Fact]
    public void Job46_ImportPreviewThenIntoCollection()
    {
        // The source lies outside every profile, under root/in.
        var file = Write(Path.Combine(root, "in", "Pair.pcp"), Pair);
        var preview = runtime.PreviewTemplateImport(file);
        Assert.Equal([(TemplateKind.Group, "Pair")], preview.Entries.Select(e => (e.Kind, e.Name)));
        var imported = runtime.ImportTemplates(preview).Single();
        // The collection id is the SHA-256 that the preview computed, so the stored copy is
        // addressed by its content.
        Assert.Equal(("collection", preview.Entries[0].Sha256), (imported.Source, imported.Id));
        Assert.Equal("Sammlung", Entry("Pair", "collection").SourceName);
        // The payload keeps the extension of the template, here payload.pcp in the folder named
        // after the id.
        Assert.True(File.Exists(Path.Combine(root, "state", "Templates", imported.Id, "payload.pcp")));
        // Import copies; the source file stays where it was.
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void Import_RejectsSourceChangedAfterPreviewAndZipWithUndeclaredFile()
    {
        var file = Write(Path.Combine(root, "in", "Pair.pcp"), Pair);
        var preview = runtime.PreviewTemplateImport(file);
        // The file changes between preview and import, and the import detects the changed content
        // and refuses with TemplateSourceChanged.
        File.WriteAllText(file, Pair.Replace("Bo", "Cy"));
        Assert.Equal("TemplateSourceChanged", Assert.Throws<RuntimeException>(() => runtime.ImportTemplates(preview)).Code);
        var zip = Path.Combine(root, "pack.zip");
        runtime.ExportTemplates([Entry("Ann").Reference], zip);
        // Update mode appends payload/extra.pcc, which the export's manifest does not declare, and
        // that makes the preview reject the archive.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update)) using (var writer = new StreamWriter(archive.CreateEntry("payload/extra.pcc").Open())) writer.Write(Ann);
        Assert.Throws<InvalidDataException>(() => runtime.PreviewTemplateImport(zip));
        // Neither failure left an entry in the collection.
        Assert.DoesNotContain(runtime.ListTemplates(null).Entries, e => e.Reference.Source == "collection");
    }

    [Fact]
    public void Job47_SaveSelectionToCollection()
    {
        var ann = Entry("Ann");
        // The same reference twice yields one saved reference, whose id is the SHA-256 of the
        // profile file.
        var saved = runtime.SaveTemplatesToCollection([ann.Reference, ann.Reference]);
        Assert.Equal([new TemplateReference("collection", ann.Info.Sha256)], saved);
        // Saving the same template again keeps the one collection entry.
        Assert.Equal(saved, runtime.SaveTemplatesToCollection([ann.Reference]));
        Assert.Single(runtime.ListTemplates(null).Entries, e => e.Reference.Source == "collection");
        // Saving copies into the collection and leaves the profile file unchanged.
        Assert.Equal(Ann, File.ReadAllText(Path.Combine(runtime.GetProfileRoot(profile), "UserData/PrepareCarefully/Ann.pcc")));
    }

    [Fact]
    public void Job48_CopyIntoProfileReplacesWithBackup()
    {
        // The collected Ann has the same file name as the profile's Ann.pcc but a different
        // content.
        var annLee = Collect("Ann.pcc", Ann.Replace("<firstName>Ann</firstName>", "<firstName>Ann</firstName><lastName>Lee</lastName>"));
        var mond = Collect("Mond.rid", Sonne.Replace("Sonne", "Mond"));
        // With overwrite set, the plan targets the existing Ann.pcc, and the ideology goes to the
        // UserData/Ideos folder.
        var plan = runtime.PreviewTemplateCopy(profile, [annLee, mond], overwrite: true);
        Assert.Equal(["UserData/PrepareCarefully/Ann.pcc", "UserData/Ideos/Mond.rid"], plan.Items.Select(i => i.TargetRelativePath));
        // Both templates fit the profile, so the plan can be copied without warnings.
        Assert.Equal((true, 0), (plan.Compatibility.CanCopy, plan.Compatibility.Warnings.Count));
        runtime.CopyTemplatesToProfile(profile, plan, false, true);
        var game = runtime.GetProfileRoot(profile);
        Assert.Contains("<lastName>Lee</lastName>", File.ReadAllText(Path.Combine(game, "UserData/PrepareCarefully/Ann.pcc")));
        Assert.True(File.Exists(Path.Combine(game, "UserData/Ideos/Mond.rid")));
        // Exactly one backup folder is expected under Backups/TemplateTransfers.
        var backup = Directory.GetDirectories(Path.Combine(game, "Backups", "TemplateTransfers")).Single();
        // The old content of the replaced Ann.pcc is kept as 0.pcc in the backup folder.
        Assert.Equal(Ann, File.ReadAllText(Path.Combine(backup, "0.pcc")));
        // The working folder .template-transfer is gone once the copy has finished.
        Assert.False(Directory.Exists(Path.Combine(game, ".template-transfer")));
    }

    [Fact]
    public void Copy_KeepsBothByDefaultAndRefusesStaleOrUnacknowledgedPlans()
    {
        var annLee = Collect("Ann.pcc", Ann.Replace("<firstName>Ann</firstName>", "<firstName>Ann</firstName><lastName>Lee</lastName>"));
        var plan = runtime.PreviewTemplateCopy(profile, [annLee]);
        // Without overwrite, the taken name Ann.pcc becomes Ann (2).pcc, and ExistingSha256 stays
        // null because that target is still free.
        Assert.Equal(("UserData/PrepareCarefully/Ann (2).pcc", null), (plan.Items[0].TargetRelativePath, plan.Items[0].ExistingSha256));
        // A file that appears at the planned target after the preview is never overwritten.
        var late = Write(profile, "UserData/PrepareCarefully/Ann (2).pcc", Ann);
        Assert.Equal("TemplateTargetChanged", Assert.Throws<RuntimeException>(() => runtime.CopyTemplatesToProfile(profile, plan)).Code);
        Assert.Equal(Ann, File.ReadAllText(late));
        // A plan with warnings copies only when they were acknowledged.
        var old = Collect("Alt.pcc", Ann.Replace("1.6.4500", "1.5.4104").Replace("Ann", "Alt"));
        var warned = runtime.PreviewTemplateCopy(profile, [old]);
        Assert.Contains(warned.Compatibility.Warnings, w => w.Contains("1.5.4104"));
        Assert.Equal("ConfirmationRequired", Assert.Throws<RuntimeException>(() => runtime.CopyTemplatesToProfile(profile, warned)).Code);
        // A refused copy writes no file.
        Assert.False(File.Exists(Path.Combine(runtime.GetProfileRoot(profile), "UserData/PrepareCarefully/Alt.pcc")));
        runtime.CopyTemplatesToProfile(profile, warned, acknowledgeWarnings: true);
        Assert.True(File.Exists(Path.Combine(runtime.GetProfileRoot(profile), "UserData/PrepareCarefully/Alt.pcc")));
    }

    [Fact]
    public void Job49_ExportZipCarriesPayloadsAndNotes()
    {
        var ann = Entry("Ann");
        // The annotations hold a title, empty notes and one tag.
        runtime.SaveTemplateAnnotations(ann.Reference, new("Scharfschützin", "", ["Jagd"]));
        var zip = Path.Combine(root, "RimWorld-Vorlagen.zip");
        runtime.ExportTemplates([ann.Reference, Entry("Sonne").Reference], zip);
        // The archive holds manifest.json and one payload per template, named by its SHA-256 with
        // the template's extension.
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "manifest.json", $"payload/{ann.Info.Sha256}.pcc", $"payload/{Entry("Sonne").Info.Sha256}.rid" }.ToHashSet(), archive.Entries.Select(e => e.FullName).ToHashSet());
        // Importing the archive creates collection entries that carry the annotations from the
        // manifest.
        runtime.ImportTemplates(runtime.PreviewTemplateImport(zip));
        Assert.Equal(("Scharfschützin", "Jagd"), (Entry("Ann", "collection").Annotations.Title, Entry("Ann", "collection").Annotations.Tags!.Single()));
        // Both exported templates, Ann and Sonne, are now in the collection.
        Assert.Equal(2, runtime.ListTemplates(null).Entries.Count(e => e.Reference.Source == "collection"));
    }

    [Fact]
    public void Job50_TitleNotesAndTagsForCollectionAndProfileTemplates()
    {
        var collected = runtime.SaveTemplatesToCollection([Entry("Sonne").Reference]).Single();
        // Of the tags " Wüste " and "wüste", the trimmed first spelling is the one kept, and the
        // empty tag is dropped.
        runtime.SaveTemplateAnnotations(collected, new("Licht", "Für Wüstenkolonien", [" Wüste ", "wüste", ""]));
        runtime.SaveTemplateAnnotations(Entry("Ann").Reference, new("Ann die Erste", "Startkolonistin", ["Start"]));
        var sonne = Entry("Sonne", "collection").Annotations;
        // Tags are trimmed, empty ones dropped and case duplicates merged.
        Assert.Equal(("Licht", "Für Wüstenkolonien", "Wüste"), (sonne.Title, sonne.Notes, sonne.Tags!.Single()));
        Assert.Equal(("Ann die Erste", "Startkolonistin"), (Entry("Ann").Annotations.Title, Entry("Ann").Annotations.Notes));
        // Notes on a profile template live in the collection's annotation folder; the game's file stays as it was.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "state", "Templates", "Annotations")));
        Assert.Equal(Ann, File.ReadAllText(Path.Combine(runtime.GetProfileRoot(profile), "UserData/PrepareCarefully/Ann.pcc")));
        // A title of 201 characters is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => runtime.SaveTemplateAnnotations(collected, new(new string('x', 201))));
    }

    [Fact]
    public void Job51_CompatibilityAgainstTargetProfile()
    {
        var references = new[] { Entry("Ann").Reference, Entry("Sonne").Reference };
        var fitting = runtime.InspectTemplateCompatibility(profile, references);
        // With Core, Ideology and an active Prepare Carefully, the profile raises neither errors
        // nor warnings.
        Assert.Equal((0, 0), (fitting.Errors.Count, fitting.Warnings.Count));
        var bare = runtime.CreateProfile(runtime.Libraries.List().Single(), "Leer", "personal", "1.6", "win-x64");
        // The second profile gets only Core, so the Ideology meme and the Prepare Carefully
        // colonist each raise one error.
        Write(bare, "Game/Data/Core/About/About.xml", "<ModMetaData><packageId>Ludeon.RimWorld</packageId></ModMetaData>");
        // The errors are sorted here, so the check does not depend on the order they come in.
        Assert.Equal(["Das Zielprofil enthält das Ideology-DLC nicht.", "Prepare Carefully ist im Zielprofil nicht installiert."],
            runtime.InspectTemplateCompatibility(bare, references).Errors.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Compatibility_InactiveModVersionAndUnresolvedDefinitions()
    {
        // Prepare Carefully stays installed but is removed from the active mods, which gives an
        // error different from a missing mod.
        Write(profile, "UserData/Config/ModsConfig.xml", "<ModsConfigData><activeMods><li>ludeon.rimworld</li><li>ludeon.rimworld.ideology</li></activeMods></ModsConfigData>");
        // Alt has the older game version and an unknown backstory Mystery, and each raises its own
        // warning.
        Write(profile, "UserData/PrepareCarefully/Alt.pcc", Ann.Replace("1.6.4500", "1.5.4104").Replace("Ann", "Alt").Replace("Urchin", "Mystery"));
        var result = runtime.InspectTemplateCompatibility(profile, [Entry("Alt").Reference]);
        Assert.Equal(["EdB.PrepareCarefully ist im Zielprofil nicht aktiviert."], result.Errors);
        Assert.Contains(result.Warnings, w => w.Contains("1.5.4104"));
        Assert.Contains(result.Warnings, w => w.Contains("Nicht aufgelöste Definitionen: Mystery."));
    }

    [Fact]
    public void Details_FollowLoadFoldersAndRefresh()
    {
        // Three traits: PcTrait lives in the 1.6 folder, CompatTrait only in the gated Compat
        // folder, and LateTrait is not defined yet.
        Write(profile, "UserData/PrepareCarefully/Traits.pcc", Ann.Replace("Ann", "Tia").Replace("</skills>", "</skills><traits><li><def>PcTrait</def></li><li><def>CompatTrait</def></li><li><def>LateTrait</def></li></traits>"));
        var reference = Entry("Tia").Reference;
        var info = runtime.ResolveTemplateDetails(reference, profile);
        var traits = info.Sections.Single(s => s.Title == "Eigenschaften").Fields.Select(f => f.Name).ToArray();
        // The 1.6 folder loads; the folder behind IfModActive of a mod that is not active does not.
        Assert.Equal(["sorgfältig", "CompatTrait · nicht aufgelöst", "LateTrait · nicht aufgelöst"], traits);
        // Without a reference profile no label can be looked up, and the field says so.
        Assert.EndsWith("· Bezeichnung unbekannt (kein Referenzprofil)", Value(runtime.ResolveTemplateDetails(reference, null), "Fähigkeiten", "Shooting"));
        // New game data counts after the refresh the page's refresh icon makes.
        Write(profile, "Game/Data/Core/Defs/Late.xml", "<Defs><TraitDef><defName>LateTrait</defName><label>spät</label></TraitDef></Defs>");
        // The new file only counts once RefreshTemplateDefinitions has run.
        runtime.RefreshTemplateDefinitions();
        Assert.Equal("spät", runtime.ResolveTemplateDetails(reference, profile).Sections.Single(s => s.Title == "Eigenschaften").Fields[2].Name);
    }

    [Fact]
    public void Job52_RemoveFromCollectionOnlyWhenConfirmed()
    {
        var collected = runtime.SaveTemplatesToCollection([Entry("Ann").Reference]).Single();
        // Removal without confirmation is refused with ConfirmationRequired and keeps the
        // template.
        Assert.Equal("ConfirmationRequired", Assert.Throws<RuntimeException>(() => runtime.RemoveCollectionTemplate(collected.Id, false)).Code);
        runtime.RemoveCollectionTemplate(collected.Id, true);
        Assert.False(Directory.Exists(Path.Combine(root, "state", "Templates", collected.Id)));
        // Only the two profile templates remain after the removal.
        Assert.Equal(["profile", "profile"], runtime.ListTemplates(null).Entries.Select(e => e.Reference.Source));
        // An id with a relative path segment is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => runtime.RemoveCollectionTemplate("../" + collected.Id, true));
    }
}
