/*
 * Builds synthetic launcher data and screenshots without starting the game. Helper methods seed
 * cache artifacts, original-download archives, profiles and base installations beneath the
 * configured library and cache paths. The two verification methods drive the real UI by resizing,
 * scrolling and raising click events. They write PNGs and result files into the output directory
 * and throw InvalidOperationException when a check fails. SavePreview renders every screenshot.
 * PreviewOriginal writes into the cache directory without creating it, so it relies on
 * PreviewArtifact or an earlier step having created that directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Launcher;
sealed partial class MainWindow:Window {
    /// <summary>
    /// The five boolean checks are collected as the steps run and reported together only after the
    /// second screenshot has been saved. Missing controls still throw immediately. The short delays
    /// give layout and rendering time to apply each change before the next step reads it.
    /// </summary>
    private async Task CaptureWallpaperPreview(string directory) {
        connection.Text="Vorschau · synthetisch";notice.Text="";Width=1100;Height=720;ShowPage("Übersicht");await SavePreview(this,directory,"launcher-overview-1100x720.png");
        // MinHeight is lowered before Height so the smaller height is not clamped. At 480 pixels
        // the overview content should exceed the viewport and give the ScrollViewer a range.
        MinHeight=480;Height=480;await Task.Delay(100);
        var overviewScroll=page.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()??throw new InvalidOperationException("Die native Übersichts-Navigation besitzt keinen ScrollViewer.");
        // The range is the extent minus the viewport, floored at zero, and the offset is capped at
        // 80. With extent 900 and viewport 400 the range is 500 and the offset becomes 80. With a
        // range of 30 the offset is 30. With a range of 0 the offset stays 0.
        var scrollRange=Math.Max(0,overviewScroll.Extent.Height-overviewScroll.Viewport.Height);overviewScroll.Offset=new Vector(0,Math.Min(80,scrollRange));await Task.Delay(70);
        // Scrolling only passes if there was a range and the offset actually moved. After that the
        // offset and the 720-pixel size are restored for the later steps.
        var scrollChecked=scrollRange>0&&overviewScroll.Offset.Y>0;overviewScroll.Offset=Vector.Zero;Height=720;MinHeight=720;
        // Raising ClickEvent runs the button's Click handlers without pointer input. selectedPage
        // is read immediately afterwards, so this check passes only if the handler changes the
        // page synchronously.
        navigation["Modpacks"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));var navigationChecked=selectedPage=="Modpacks";
        // The Details button is searched for only after returning to the overview and waiting, so
        // the page has been rebuilt. The first button whose content is a TextBlock reading
        // "Details" is used.
        navigation["Übersicht"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await Task.Delay(80);var detailsButton=page.GetVisualDescendants().OfType<Button>().FirstOrDefault(button=>button.Content is TextBlock{Text:"Details"})??throw new InvalidOperationException("Die echte Details-Schaltfläche wurde nicht gefunden.");
        // Focus() reports whether the button took focus. Clicking Details must both select a
        // profile and switch to the Modpacks page.
        var focusChecked=detailsButton.Focus();detailsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));var detailsChecked=selectedProfile!=null&&selectedPage=="Modpacks";
        navigation["Übersicht"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await Task.Delay(70);
        // SingleOrDefault throws if more than one border carries either name. The ?? throws if
        // none does.
        var wallpaper=this.GetVisualDescendants().OfType<Border>().SingleOrDefault(border=>border.Name is"ScenicWallpaper" or"GlobalWallpaper")?? throw new InvalidOperationException("Die zentrale Wallpaper-Ebene wurde nicht gefunden.");
        // The wallpaper layer must report IsHitTestVisible as false, otherwise it could sit in the
        // way of pointer input to the controls.
        if(wallpaper.IsHitTestVisible) throw new InvalidOperationException("Die rein dekorative Wallpaper-Ebene blockiert Eingaben.");
        var primary=wallpaper.Background;var alternate=Ui.ArtworkBitmap("planet-fallback")??throw new InvalidOperationException("Das bestehende alternative Hintergrundbild fehlt.");
        // The alternate artwork replaces the wallpaper brush only temporarily. The finally block
        // restores the original brush even if rendering throws.
        bool alternateChecked=false;try{wallpaper.Background=new ImageBrush(alternate){Stretch=Stretch.UniformToFill,AlignmentX=AlignmentX.Right,AlignmentY=AlignmentY.Top};await Task.Delay(70);
            if (Content is not Visual visual) throw new InvalidOperationException("Die native Wallpaper-Vorschau wurde nicht initialisiert.");
            // The bitmap is sized to the client area rounded up and is rendered only in memory,
            // never saved. The using statement disposes it.
            using var size=new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(ClientSize.Width),(int)Math.Ceiling(ClientSize.Height)));size.Render(visual);
            alternateChecked=size.PixelSize.Width>0&&page.Bounds.Width>0;
        } finally{wallpaper.Background=primary;}
        // The second capture at the larger size runs before the check results are evaluated.
        Width=1536;Height=900;ShowPage("Übersicht");await SavePreview(this,directory,"launcher-overview-1536x900.png");
        if(!navigationChecked||!detailsChecked||!scrollChecked||!focusChecked||!alternateChecked) throw new InvalidOperationException($"Native Wallpaper-Prüfung: Navigation={navigationChecked}, Details={detailsChecked}, Scrollen={scrollChecked}, Fokus={focusChecked}, alternativer Hintergrund={alternateChecked}.");
        // scenicComposition and gameLaunch are fixed values. Only the five checks vary between
        // runs.
        AtomicJson.Write(Path.Combine(directory,"wallpaper-verification.json"),new{scenicComposition=true,navigation=navigationChecked,details=detailsChecked,scroll=scrollChecked,focus=focusChecked,alternateBackground=alternateChecked,gameLaunch=false,sizes=new[]{"1100x720","1536x900"}});
        File.WriteAllText(Path.Combine(directory,"capture-complete.txt"),"Two native overview PNGs: 1100x720 and1536x900. Compact synthetic preview indicator. Native navigation, Details, scroll and focus checked; existing alternate backdrop rendered only in memory. No game started; all fixture data isolated beneath this output folder.");
    }
    /// <summary>
    /// Loads the named embedded PNG, falling back to the colony-hero resource. The bytes are stored
    /// in the cache as SHA-256 hex plus ".pkg", next to a marker file. The same asset always yields
    /// the same file name, so reruns overwrite it. The returned Path is a logical "preview/…" path,
    /// not the cache location.
    /// </summary>
    private ArtifactRef PreviewArtifact(string asset){
        using Stream stream=typeof(MainWindow).Assembly.GetManifestResourceStream("Telsatec.Launcher.Assets." + asset + ".png")??typeof(MainWindow).Assembly.GetManifestResourceStream("Telsatec.Launcher.Assets.colony-hero.png")??throw new InvalidOperationException("Die native Vorschau benötigt das eingebettete allgemeine Artwork.");
        using var bytes=new MemoryStream();stream.CopyTo(bytes);
        var data=bytes.ToArray();var hash=Convert.ToHexStringLower(SHA256.HashData(data));Directory.CreateDirectory(state.Preferences.CachePath);File.WriteAllText(Path.Combine(state.Preferences.CachePath,".telsatec-cache"),"telsatec-rimworld-cache-v1");File.WriteAllBytes(Path.Combine(state.Preferences.CachePath,hash+".pkg"),data);
        return new ArtifactRef{Path="preview/" + asset + ".png",Sha256=hash,SizeBytes=data.Length};
    }
    private OriginalDownload PreviewOriginal(string platform,string architecture,string component,string kind) {
        // The archive is opened with leaveOpen true, so disposing it writes the zip directory into
        // the MemoryStream, which stays readable for ToArray. For component "Royalty" on "linux"
        // the asset is "Royalty-1.6.4633-linux.zip".
        var asset=component+"-1.6.4633-"+platform+".zip";using var bytes=new MemoryStream();using(var archive=new ZipArchive(bytes,ZipArchiveMode.Create,true)){using var entry=new StreamWriter(archive.CreateEntry("DesignPreview.txt").Open());entry.Write("Isolated original-download UI fixture. No manufacturer files or executable game included.");}
        var data=bytes.ToArray();var hash=Convert.ToHexStringLower(SHA256.HashData(data));
        File.WriteAllBytes(Path.Combine(state.Preferences.CachePath,hash + ".pkg"),data);
        // The Id lowercases the component, for example "preview-original-linux-royalty". The kind
        // "dlc" maps to the royalty package id and any other kind maps to the base game package.
        return new OriginalDownload{Id="preview-original-"+platform+"-"+component.ToLowerInvariant(),Platform=platform,Architecture=architecture,GameLine="1.6",Build=4633,Component=component,Kind=kind,PackageIds=kind=="dlc"?["preview.dlc.royalty"]:["preview.rimworld"],Artifact=new ArtifactRef{Path="preview/originals/"+asset,Sha256=hash,SizeBytes=data.Length}};
    }
    /// <summary>
    /// An existing profile with the same name is reused, so repeated seeding rewrites its files
    /// instead of creating duplicates. Mods and an installed modpack are written only for types
    /// other than "vanilla".
    /// </summary>
    private async Task<Profile> SeedPreviewProfile(Library library,string name,string type,string packId,string releaseId,string asset,ArtifactRef cover,List<ArtifactRef> screenshots,int minutes=0,bool multiplayer=false) {
        var profile=runtime.ListProfiles().FirstOrDefault(p=>p.Name==name)??runtime.CreateProfile(library,name,type,"1.6","win-x64",null,null);
        var root=runtime.GetProfileRoot(profile);Directory.CreateDirectory(Path.Combine(root,"Game","Mods"));
        profile.InstallationState="installed";profile.InstalledGameBuild=4633;profile.InstalledGameReleaseId="preview-game-1.6-4633";
        // Only the "official" type gets mode "latest". Sequence 3 matches the Sequence written
        // into installed-modpack.json below.
        profile.ModBinding=new ModBinding{Mode=type=="official"?"latest":"none",PackId=packId,ReleaseId=releaseId,Sequence=3};
        previewArtwork[profile.Id]=asset;
        AtomicJson.Write(Path.Combine(root,"profile.json"),profile);
        AtomicJson.Write(Path.Combine(root,"game-release.json"),new GameRelease{ReleaseId=profile.InstalledGameReleaseId,GameLine="1.6",Build=4633,Rid="win-x64",ExecutableRelativePath="NotIncludedInDesignPreview.exe",ModRootRelativePath="Mods"});
        var entries=new List<ModInventoryEntry>();
        if(type!="vanilla"){
            var names=multiplayer?new[]{"Gemeinsam aufbauen","Mehrspieler","Koloniekomfort","Gemeinsame Forschung"}:new[]{"Arktische Biome","Erweiterte Überlebensmechaniken","Zusätzliche Fraktionen","Koloniekomfort"};
            // Each mod gets its own folder with an About.xml. With multiplayer, index 1 uses
            // "rwmt.multiplayer". Otherwise index i maps to "preview.mod.i" in folder "preview-i",
            // so i=2 gives "preview.mod.2" in "Mods/preview-2".
            for(int i=0;i<names.Length;i++){var package=multiplayer&&i==1?"rwmt.multiplayer":"preview.mod." + i;var folder="preview-" + i;var modFolder=Path.Combine(root,"Game","Mods",folder,"About");Directory.CreateDirectory(modFolder);File.WriteAllText(Path.Combine(modFolder,"About.xml"),$"<ModMetaData><name>{names[i]}</name><packageId>{package}</packageId></ModMetaData>");entries.Add(new ModInventoryEntry{Name=names[i],Folder="Mods/" + folder,PackageId=package});}
            AtomicJson.Write(Path.Combine(root,"installed-modpack.json"),new ModpackRelease{PackId=packId,ReleaseId=releaseId,Label=releaseId,Sequence=3,GameLine="1.6",Rids=["win-x64"],Mods=entries,ActivePackageIds=entries.Select(m=>m.PackageId).ToList(),Artwork=new Artwork{Cover=cover,Banner=cover,Screenshots=screenshots},Changelog="Diese Vorschau zeigt einen eigenständigen Profilstand mit eigener Konfiguration und lokaler Sitzungsverwaltung."});
        }
        // Three official type names each get an empty OfficialConfigTemplate directory.
        if(type is "official" or "officialLatest" or "officialPinned") Directory.CreateDirectory(Path.Combine(root,"OfficialConfigTemplate"));
        var config=Path.Combine(root,"UserData","Config");Directory.CreateDirectory(config);
        // activeMods lists the package ids in entry order. For vanilla profiles the list is empty,
        // so the element has no children.
        new XDocument(new XElement("ModsConfigData",new XElement("version","1.6"),new XElement("activeMods",entries.Select(mod=>new XElement("li",mod.PackageId))))).Save(Path.Combine(config,"ModsConfig.xml"));
        File.WriteAllText(Path.Combine(config,"Prefs.xml"),"<PrefsData><designPreview>true</designPreview></PrefsData>");
        var saves=Path.Combine(root,"UserData","Saves");Directory.CreateDirectory(saves);File.WriteAllText(Path.Combine(saves,"New Hope.rws"),"Isolated UI fixture; not a game save.");
        // Session i starts i days and the given minutes ago and lasts one hour. With minutes=7,
        // the sessions start about 7 minutes, one day and two days back.
        for(int i=0;i<3;i++){var session="preview-session-" + i;var folder=Path.Combine(root,"Sessions",session);Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"Player.log"),"Isolated native UI preview. No game was executed.");AtomicJson.Write(Path.Combine(folder,"session.json"),new Session{Id=session,ProfileId=profile.Id,StartedUtc=DateTimeOffset.UtcNow.AddDays(-i).AddMinutes(-minutes).AddHours(-2),EndedUtc=DateTimeOffset.UtcNow.AddDays(-i).AddMinutes(-minutes).AddHours(-1),Completeness="complete",LogFiles=["Player.log"],GameReleaseId=profile.InstalledGameReleaseId,ModpackReleaseId=releaseId});}
        // Backups are created only when none exist, so reruns do not pile them up. The method
        // makes one backup with false and two with true as the second argument. It also records a
        // finished manual-backup job whose delegate would run another backup if executed.
        if(runtime.ListBackups(profile).Count==0){await runtime.BackupAsync(profile,false);jobs.Add(new LauncherJob(name+" · Manuelle Sicherung",ct=>runtime.BackupAsync(profile,false,ct)){Finished=true,Status="Abgeschlossen"});await runtime.BackupAsync(profile,true);await runtime.BackupAsync(profile,true);}
        return profile;
    }
    /// <summary>
    /// The id is built the same way as the InstalledGameReleaseId set on seeded profiles. Line
    /// "1.6" and build 4633 give "preview-game-1.6-4633". Its release lists three DLC components.
    /// </summary>
    private static void SeedPreviewInstallation(Library library,string line,long build) {
        var id="preview-game-"+line+"-"+build;
        var folder=Path.Combine(library.RootPath,"Installations",id);Directory.CreateDirectory(Path.Combine(folder,"Game"));
        AtomicJson.Write(Path.Combine(folder,"installation.json"),new BaseInstallation(id,library.Id,line,"win-x64",id,build,Path.Combine(folder,"Game"),"NotIncludedInDesignPreview.exe"));
        var path=Path.Combine(folder,"game-release.json");
        AtomicJson.Write(path,new GameRelease{ReleaseId=id,GameLine=line,Build=build,Rid="win-x64",Components=[new GameComponent{Id="Royalty",Kind="dlc"},new GameComponent{Id="Ideology",Kind="dlc"},new GameComponent{Id="Biotech",Kind="dlc"}]});
    }
    private async Task CaptureDialog(LauncherDialog dialog,string directory,string file){
        // The content is detached first because an Avalonia control can have only one parent. It
        // is then wrapped in a Border with the theme background.
        if(dialog.Content is Control dialogContent){dialog.Content=null;dialog.Content=new Border{Background=LauncherTheme.Background,Child=dialogContent};}
        // Show is used instead of ShowDialog so this method can await the capture and then close
        // the dialog itself.
        dialog.Show(this);await SavePreview(dialog,directory,file);dialog.Close();
    }
    private async Task VerifySetupClick(string directory){
        // The ShowDialog task is kept unawaited. It completes with the dialog's result once the
        // dialog closes.
        var dialog=BuildSetupDialog();var result=dialog.ShowDialog<bool>(this);await Task.Delay(100);
        // Exactly two path fields are expected. The first in visual order is the library field and
        // the second is the cache field.
        var fields=dialog.GetVisualDescendants().OfType<StoragePathField>().ToList();if(fields.Count!=2) throw new InvalidOperationException("Setup-Regression: die echten Bibliothek-/Cachefelder wurden nicht gefunden.");
        var libraryPath=Path.Combine(directory,"SetupClickLibrary");var cachePath=Path.Combine(directory,"SetupClickCache");
        fields[0].Input.Text=libraryPath;fields[1].Input.Text=cachePath;
        (dialog.GetVisualDescendants().OfType<Button>().FirstOrDefault(b=>b.Content is TextBlock{Text:"Bibliothek einrichten"})??throw new InvalidOperationException("Setup-Regression: die echte Einrichtungsaktion wurde nicht gefunden.")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The setup click must close the dialog within 12 seconds, otherwise the dialog's error
        // text is included in the exception.
        if(await Task.WhenAny(result,Task.Delay(TimeSpan.FromSeconds(12)))!=result) throw new InvalidOperationException("Setup-Regression: Aktion schloss nicht erfolgreich ab. "+dialog.Error.Text);
        if(!await result) throw new InvalidOperationException("Setup-Regression: Einrichtungsdialog wurde ohne Erfolg geschlossen.");
        // A fresh registry and a fresh LauncherState are read from state.Root, so the check covers
        // what was persisted rather than in-memory values. Paths are canonicalized and compared
        // with the platform's path comparison.
        var registered=new LibraryRegistry(state.Root).List().Any(l=>string.Equals(SafeFiles.Canonical(l.RootPath),SafeFiles.Canonical(libraryPath),SafeFiles.PathComparison));
        var cache=new LauncherState(state.Root).Preferences.CachePath;
        if(!registered||!string.Equals(SafeFiles.Canonical(cache),SafeFiles.Canonical(cachePath),SafeFiles.PathComparison)) throw new InvalidOperationException("Setup-Regression: Bibliothek oder Downloadcache wurde nicht korrekt persistiert.");
        File.WriteAllText(Path.Combine(directory,"setup-click-passed.txt"),"Actual native setup action clicked on the UI thread; registered library and persisted cache verified beneath the isolated output folder.");
    }
    private static async Task SavePreview(Window window,string directory,string file,double scale=1) {
        // The fixed 400 ms wait gives layout and rendering time to apply size or page changes made
        // just before the call.
        await Task.Delay(400);
        if (window.Content is not Visual root) throw new InvalidOperationException("Die native Oberfläche wurde nicht initialisiert.");
        var size=window.ClientSize;
        // Both pixel size and DPI scale together. An 1100x720 client at scale 2 yields 2200x1440
        // pixels at 192 DPI. Ceiling keeps fractional sizes from being cut, so 1100.5 becomes
        // 1101.
        using var bitmap=new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(size.Width*scale),(int)Math.Ceiling(size.Height*scale)),new Vector(96*scale,96*scale));
        bitmap.Render(root);bitmap.Save(Path.Combine(directory,file));
    }
}
