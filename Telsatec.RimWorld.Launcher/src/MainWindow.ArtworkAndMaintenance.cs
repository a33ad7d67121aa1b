/*
 * Loads profile and catalog artwork into hero images, builds a paged screenshot gallery, renders
 * the backups page with a per-backup action menu, and runs background maintenance for the download
 * cache, catalog revisions and a compact-profile migration. Artwork loads start helper state
 * objects without awaiting them, and each writes into the Image stored as the second child of a
 * hero Border's Grid. Cache maintenance and migration are throttled by "next" timestamps that are
 * set to one minute ahead, and a running flag or an unfinished job keeps a second run from
 * starting. Migration is deferred while an older launcher process is still running.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow:Window
{
    /// <summary>
    /// Reads installed-modpack.json from the profile root and loads its artwork. A missing file
    /// returns early, and IO or JSON errors are swallowed, so the hero keeps whatever fallback it
    /// already shows.
    /// </summary>
    private void ApplyProfileArtwork(Border hero,Profile profile,bool banner)
    {
        try
        {
            var path=Path.Combine(runtime.GetProfileRoot(profile),"installed-modpack.json");
            if(!File.Exists(path))return;
            var release=AtomicJson.Read<ModpackRelease>(path);
            // Assumes the hero's child is a Grid with the image at index 1. Any other layout
            // throws an uncaught cast exception.
            var grid=(Grid)hero.Child!;
            // In banner mode the banner is used and the cover is the fallback. Otherwise only the
            // cover is used.
            var artifact=banner?release.Artwork.Banner??release.Artwork.Cover:release.Artwork.Cover;
            LoadArtwork((Image)grid.Children[1],artifact);
        }
        catch(Exception ex) when(ex is IOException or JsonException){}
    }
    private void ApplyCatalogArtwork(Border hero,Artwork artwork)
    {
        var imageGrid=(Grid)hero.Child!;
        var image=(Image)imageGrid.Children[1];
        LoadArtwork(image,artwork.Banner??artwork.Cover);
    }
    /// <summary>
    /// A null artifact is skipped. The load task is discarded, so the caller never waits for the
    /// image.
    /// </summary>
    private void LoadArtwork(Image image,ArtifactRef? artifact)
    {
        if(artifact is null)return;
        _=new ArtifactPreviewState{Owner=this,artifact=artifact,image=image,feed=distribution!}.LoadArtworkAsync();
    }
    private Control ProfileGallery(Profile profile)
    {
        // Catalog artwork is the default; a readable installed-modpack.json in the profile root overrides
        // it with the installed release's artwork.
        var gallery=new GalleryState{Owner=this,profile=profile};
        Artwork? artwork=catalog?.Modpacks.FirstOrDefault(gallery.MatchesPack)?.Artwork;
        if(InstalledModpack(profile,AtomicJson.DefaultMaximumBytes) is {} installed)artwork=installed.Artwork;
        // With 12 screenshots, only the first 8 are kept. With no screenshots, the cover alone is
        // used, and with no cover or no artwork at all, the list is empty.
        List<ArtifactRef> references=artwork?.Screenshots.Count>0?artwork.Screenshots.Take(8).ToList():(artwork?.Cover is null?[]:[artwork.Cover]);
        var hero=Ui.Hero("","",246,ProfileFallback(profile));
        var image=(Image)((Grid)hero.Child!).Children[1];
        var stack=Ui.Stack(hero);stack.Spacing=10;
        // An empty list yields only a neutral label, with no caption, arrows or thumbnails.
        if(references.Count==0){stack.Children.Add(Ui.Text("Neutrale Profilansicht",11,false));return stack;}
        var caption=Ui.Text("",11,false);
        gallery.references=references;gallery.image=image;gallery.caption=caption;
        // The first image and its caption are shown before any navigation controls exist.
        gallery.ShowAt(0);
        // Arrows are overlaid on the hero only when there is something to step to.
        if(references.Count>1)
        {
            var previous=Ui.Button(Ui.Icon("back"),gallery.ShowPrevious);
            var next=Ui.Button("›",gallery.ShowNext);
            var arrows=Ui.Split(previous,next);arrows.VerticalAlignment=VerticalAlignment.Center;arrows.Margin=new Thickness(10,0);
            ((Grid)hero.Child!).Children.Add(arrows);
        }
        // Up to three star columns are created. For example, 5 references give "*,*,*" and 2 give
        // "*,*". Thumbnails cover only the first three references, while the arrows page through
        // all of them.
        var grid=new Grid{ColumnDefinitions=new ColumnDefinitions(string.Join(',',Enumerable.Repeat("*",Math.Min(references.Count,3)))),ColumnSpacing=10};
        for(int i=0;i<Math.Min(references.Count,3);i++){
            // Each GalleryStepState receives its own copy of the index, so each thumbnail button
            // jumps to its own reference.
            int index=i;
            var thumbnail=Ui.Hero("","",80,ProfileFallback(profile)); 
            LoadArtwork((Image)((Grid)thumbnail.Child!).Children[1],references[index]);
            var button=Ui.Button(thumbnail,new GalleryStepState{index=index,Gallery=gallery}.Show,"thumbnail");Grid.SetColumn(button,i);grid.Children.Add(button);}
        stack.Children.Add(grid);
        stack.Children.Add(caption);
        return stack;
    }
    private Control Backups()
    {
        // Profiles whose backups can't be listed because of IO or JSON errors are counted in
        // failed instead of aborting the page. Backups from the other profiles are still shown.
        var profiles=runtime.ListProfiles();var all=new List<(Profile Profile,BackupInfo Backup)>();int failed=0;
        foreach(var profile in profiles){try{all.AddRange(runtime.ListBackups(profile).Select(backup=>(profile,backup)));}catch(Exception ex) when(ex is IOException or JsonException){failed++;}}
        var page=Ui.Stack();page.Spacing=16;
        // The create button's last argument is whether any profile exists.
        page.Children.Add(Ui.Split(Ui.Header("Backups","Sichere Spielstände und Einstellungen deiner Kolonien."),Ui.Button(Ui.Row(Ui.Icon("plus"),Ui.Text("Sicherung erstellen",13,false)),async()=>await CreateGlobalBackup(),"blue",profiles.Count>0)));
        // The badges show the total count, the number of non-automatic backups and the summed size
        // of all backups.
        page.Children.Add(Ui.Row(Ui.Badge($"{all.Count} Sicherungen"),Ui.Badge($"{all.Count(x=>!x.Backup.Automatic)} manuell"),Ui.Badge(Ui.Bytes(all.Sum(x=>x.Backup.SizeBytes)))));
        if(all.Count==0)page.Children.Add(Ui.Empty("Noch keine Sicherungen vorhanden","Erstelle eine manuelle Sicherung oder aktiviere automatische Sicherungen im Profil. Manuelle Sicherungen bleiben bis zum ausdrücklichen Löschen erhalten."));
        else
        {
            // The header and every row share one column spec, so they stay aligned. The columns
            // are date, profile, type, size and the menu button.
            const string columns="154,*,178,90,42";
            var headerGrid=new Grid{ColumnDefinitions=new ColumnDefinitions(columns),ColumnSpacing=14,Margin=new Thickness(14,2)};
            string[] labels=["Datum","Profil","Beschreibung","Größe",""];
            for(int i=0;i<labels.Length;i++){var label=Ui.Text(labels[i],12,false);Grid.SetColumn(label,i);headerGrid.Children.Add(label);}
            page.Children.Add(headerGrid);
            var list=Ui.Stack();list.Spacing=8;
            // The newest backups are listed first.
            foreach(var item in all.OrderByDescending(x=>x.Backup.CreatedUtc))
            {
                var grid=new Grid{ColumnDefinitions=new ColumnDefinitions(columns),ColumnSpacing=14};
                grid.Children.Add(Ui.Text(item.Backup.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),13,false));
                var title=Ui.Text(item.Profile.Name,14,true);title.TextWrapping=TextWrapping.NoWrap;title.TextTrimming=TextTrimming.CharacterEllipsis;
                var details=Ui.Stack(title,Ui.Text("RimWorld "+item.Profile.GameLine+" · "+item.Backup.ModpackReleaseId,11,false));details.Spacing=3;Grid.SetColumn(details,1);grid.Children.Add(details);
                var type=Ui.Text(item.Backup.Automatic?"Automatische Sicherung":"Manuelle Sicherung",13,false);Grid.SetColumn(type,2);grid.Children.Add(type);
                var size=Ui.Text(Ui.Bytes(item.Backup.SizeBytes),12,false);Grid.SetColumn(size,3);grid.Children.Add(size);
                var menu=new ContextMenu();
                // The button's own click handler does nothing. The menu is opened through the
                // Click subscription below.
                var more=Ui.Button(Ui.Icon("more"),()=>{},"ghost");
                var actions=new BackupMenuState{menu=menu,profile=item.Profile,backup=item.Backup,more=more,Owner=this};
                actions.AddMenuItem("Sicherungen des Profils öffnen",actions.ShowBackupsAsync);
                actions.AddMenuItem("Diese Sicherung wiederherstellen …",actions.RestoreBackupAsync);
                actions.AddMenuItem("Sicherung löschen …",actions.DeleteBackupAsync);
                // A left click opens the menu under the button.
                more.Click+=actions.OpenMenu;ToolTip.SetTip(more,"Sicherung verwalten");
                Grid.SetColumn(more,4);grid.Children.Add(more);
                var panel=Ui.Panel(grid);panel.Padding=new Thickness(14,10);
                list.Children.Add(panel);
            }
            page.Children.Add(list);
        }
        // Shown in addition to the list, so a partial read failure is still visible when other
        // backups exist.
        if(failed>0)page.Children.Add(Ui.Text($"{failed} Profile konnten nicht gelesen werden. Prüfe die Verbindung ihrer Bibliothek; vorhandene Sicherungen werden nicht gelöscht.",12,false));
        page.Children.Add(Ui.Text("Automatische Sicherungen rotieren nach Profilvorgabe. Manuelle Sicherungen bleiben erhalten. Wiederherstellen ersetzt UserData nach vorheriger Rettung des aktuellen Zustands.",12,false));
        return Ui.Scroll(page);
    }
    private async Task CreateGlobalBackup()
    {
        // Offers every profile, with the first one preselected.
        var dialog=new LauncherDialog("Sicherung erstellen",540);
        var choice=new ComboBox{ItemsSource=runtime.ListProfiles(),DisplayMemberBinding=new Binding("Name"),SelectedIndex=0};
        dialog.Body.Children.Add(Ui.Text("Wähle das Profil, dessen Spielstände und Einstellungen du sichern möchtest.",14,false));
        dialog.Body.Children.Add(choice);dialog.AddCancel("Abbrechen");
        // If nothing is selected, the InvalidOperationException carries the user-facing message.
        // After a successful backup, the Backups page is rebuilt so the new entry appears.
        dialog.AddAction("Sicherung erstellen",async()=>{var profile=choice.SelectedItem as Profile??throw new InvalidOperationException("Bitte ein Profil auswählen.");await runtime.BackupAsync(profile);SetNotice("Manuelle Sicherung für „"+profile.Name+"“ erstellt.");ShowPage("Backups");},"blue",true);
        await dialog.ShowDialog<bool>(this);
    }
    private string CacheCleanupText()
    {
        // Null means no maintenance has completed yet.
        if(cacheCleanup is null)return "Erfolgreich installierte Archive werden automatisch entfernt.";
        string text="Automatisch freigegeben: "+Ui.Bytes(cacheCleanup.TotalRemovedBytes)+" · Bereinigung ausstehend: "+cacheCleanup.PendingFiles+" Dateien";
        if(cacheCleanup.Error is {} error)text+=" · "+error;return text;
    }
    /// <summary>
    /// Skips in design preview, while another run is active, or when no cache path is set. With
    /// initializeLegacy set, the one-minute throttle is bypassed, but the running flag still
    /// applies.
    /// </summary>
    private async Task MaintainDownloadCache(bool initializeLegacy=false)
    {
        if(designPreview||cacheMaintenanceRunning||string.IsNullOrWhiteSpace(state.Preferences.CachePath))return;
        if(!initializeLegacy&&DateTimeOffset.UtcNow<nextCacheMaintenance)return;
        // The next allowed time is set before the work starts, so a failed run also waits a minute
        // before retrying.
        cacheMaintenanceRunning=true;nextCacheMaintenance=DateTimeOffset.UtcNow.AddMinutes(1);
        var root=state.Preferences.CachePath;
        try
        {
            // Runs off the UI thread. It uses the distribution's cache when there is one,
            // otherwise a fresh DownloadCache on the configured root. Legacy cleanup runs before
            // Maintain.
            cacheCleanup=await Task.Run(async()=>{var cache=distribution?.Cache??new DownloadCache(http,root);await cache.InitializeLegacyCleanupAsync();return cache.Maintain();});
            // The label is refreshed only if the page showing it has been built.
            if(cacheCleanupLabel is not null)cacheCleanupLabel.Text=CacheCleanupText();
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){SetNotice("Downloadcache-Bereinigung wartet: "+ex.Message);}
        finally{cacheMaintenanceRunning=false;}
    }
    private Control CatalogRevisionText(CatalogPack pack)
    {
        // Picks the release with the highest Sequence.
        var release=pack.Releases.OrderByDescending(r=>r.Sequence).FirstOrDefault();
        var text=Ui.Text("Revision unbekannt",12,false);
        if(release is null)return text;
        // A revision of 0 means unknown.
        void show(long revision)=>text.Text=revision==0?"Release unbekannt":"Revision "+revision;
        show(release.ProjectRevision);
        // A remote lookup is needed only when the release has no revision and a distribution feed
        // exists. Results are cached by manifest SHA-256 so each manifest is fetched once.
        if(release.ProjectRevision==0&&distribution is not null)
        {
            // A failed fetch leaves the text as it is and explains it in the tooltip.
            if(catalogRevisionCache.TryGetValue(release.Manifest.Sha256,out var revision))show(revision);else _=new CatalogRevisionState{text=text,release=release,Owner=this,pack=pack}.LoadRevisionAsync();
        }
        return text;
    }
    private async void ScheduleCompactMigration()
    {
        // Returns early when background work isn't allowed, in design preview, within a minute of
        // the last attempt, or while the job is still unfinished.
        if(!startupUpdate.AllowsBackgroundWork||designPreview||DateTimeOffset.UtcNow<nextCompactMigration||compactMigrationJob is {Finished:false})return;
        nextCompactMigration=DateTimeOffset.UtcNow.AddMinutes(1);
        // Once the job's cancellation has been requested, the job is never rescheduled.
        if(compactMigrationJob?.Cancellation.IsCancellationRequested==true)return;
        // Migration is needed only if some available profile still has the long root form. For
        // example, id "abc" with root "Profiles/abc" qualifies.
        try{if(!await Task.Run(()=>runtime.ListProfiles().Any(p=>p.InstallationState!="unavailable"&&p.Paths.Root=="Profiles/"+p.Id)))return;}
        catch(Exception ex){SetNotice("Profilmigration konnte nicht geprüft werden: "+ex.Message);return;}
        // Checked again because the setting may have changed during the awaited scan.
        if(!startupUpdate.AllowsBackgroundWork)return;
        if(compactMigrationJob==null)
        {
            // The job is created once with a no-op body and reused by later schedules. The real
            // work is in ProgressAction.
            compactMigrationJob=new LauncherJob("Profilordner automatisch verkürzen",_=>Task.CompletedTask);
            compactMigrationJob.ProgressAction=async(token,progress)=>
            {
                var blockers=await Task.Run(FindLegacyLaunchers,token);
                // While an older launcher is running, migration is skipped entirely, and the
                // blocking processes are listed in the error details.
                if(blockers.Count>0){compactMigrationStatus="Zurückgestellt · alten Launcher zuerst schließen";compactMigrationJob.ErrorDetails=string.Join("\n",blockers);return;}
                // Only the results that didn't complete are kept, and they are reported as
                // deferred.
                var pending=(await runtime.MigrateCompactProfilesAsync(token,progress)).Where(r=>!r.Completed).ToList();
                compactMigrationStatus=pending.Count==0?"Abgeschlossen":$"Zurückgestellt · {pending.Count} Profile werden später erneut geprüft";
                compactMigrationJob.ErrorDetails=pending.Count==0?"":string.Join("\n",pending.Select(r=>r.Message));
            };
            jobs.Add(compactMigrationJob);
        }
        // Finished is reset before running so the guard above blocks overlapping schedules.
        compactMigrationJob.Finished=false;
        RunJob(compactMigrationJob);
    }
    /// <summary>
    /// Lists other running launcher processes that block migration.
    /// </summary>
    private static List<string> FindLegacyLaunchers()
    {
        var blockers=new List<string>();
        foreach(var process in Process.GetProcessesByName("Telsatec.RimWorld.Launcher"))
        {
            // Each Process object is disposed after it is checked.
            using(process)
            {
                if(process.Id==Environment.ProcessId)continue;
                try
                {
                    string? path=process.MainModule?.FileName;
                    if(!Version.TryParse(path==null?null:FileVersionInfo.GetVersionInfo(path).FileVersion,out var version)||version<new Version(1,3,7))
                        blockers.Add($"Launcherprozess {process.Id}: alte oder unbekannte Version. Bitte schließen; die Migration versucht es anschließend erneut.");
                }
                catch(Exception ex) when(ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
                {blockers.Add($"Launcherprozess {process.Id} kann nicht sicher geprüft werden. Migration zurückgestellt.");}
            }
        }
        return blockers;
    }
}
