/*
 * Builds the profile sub-tabs (mods, saves, sessions), the backups dialog with its preview,
 * diagnostic and export actions, and a scripted capture routine that checks process cleanup, Play,
 * Join and duplicate-start blocking against an isolated profile. All of it works through the
 * window's shared `runtime`, `jobs` and `state.Preferences`. Helper views such as `ModListView`
 * and `BackupListPanel` are handed a reference back to this window and the profile they show.
 * Long-running steps are queued as jobs bound to a profile or run on the thread pool, and results
 * are shown through dialogs or notices.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs a `--process-probe-source &lt;dir&gt;` pair on the command line and a
    /// `.process-probe-owned` marker in that directory. It provisions a fresh profile from it,
    /// plants an orphaned crash-handler process and an abandoned session, then drives a waiting
    /// job, Play, a repeated Play and Join. Screenshots and a verification JSON are written to
    /// `directory`.
    /// </summary>
    private async Task CaptureProfileProcesses(string directory,Library library)
    {
        String[] commandArguments=Environment.GetCommandLineArgs();
        // `IndexOf` returns -1 when the flag is absent, and the probe directory is taken from the
        // argument right after the flag.
        Int32 probeArgument=Array.IndexOf(commandArguments,"--process-probe-source");
        if(probeArgument<0)throw new InvalidOperationException("Isolierte Prozessprüfquelle fehlt.");
        String probeSource=Path.GetFullPath(commandArguments[probeArgument+1]);
        // The marker file confirms the directory was prepared for this probe before a profile is
        // provisioned from it.
        if(!File.Exists(Path.Combine(probeSource,".process-probe-owned")))throw new InvalidOperationException("Prüfquelle hat keinen Besitzmarker.");
        Profile profile=runtime.CreateProfile(library,"Verwaister Crashhandler · isolierte Startprüfung","personal","1.6","win-x64");
        await runtime.ProvisionAsync(profile,probeSource,null,null);
        String root=runtime.GetProfileRoot(profile);
        String gameDirectory=Path.Combine(root,"Game");
        File.WriteAllText(Path.Combine(root,"UserData",".orphan27-owned"),"Synthetic process test");
        AtomicJson.Write(Path.Combine(root,"game-release.json"),new GameRelease{ExecutableRelativePath="ProcessProbe27.exe",GameLine="1.6",Rid="win-x64"});
        // `capture` is awaited twice below through `WaitForSessionEnd`, once after Play and once
        // after Join.
        CaptureContext capture=new(){Window=this,profile=profile};
        // Places a mod whose About.xml declares `rwmt.multiplayer` under Game/Mods and lists that
        // package ID as active in ModsConfig.xml.
        String activeMod=Path.Combine(gameDirectory,"Mods","mp","About");Directory.CreateDirectory(activeMod);File.WriteAllText(Path.Combine(activeMod,"About.xml"),"<ModMetaData><packageId>rwmt.multiplayer</packageId></ModMetaData>");
        String configDirectory=Path.Combine(root,"UserData","Config");Directory.CreateDirectory(configDirectory);File.WriteAllText(Path.Combine(configDirectory,"ModsConfig.xml"),"<ModsConfigData><activeMods><li>rwmt.multiplayer</li></activeMods></ModsConfigData>");
        // Clears `distribution` and `catalog`, keeps the window from minimizing on Play, resets
        // game settings and fixes the player name, so Play and Join run with known preferences.
        distribution=null;catalog=null;state.Preferences.MinimizeOnPlay=false;state.Preferences.GameSettings=new GameSettingsValues();state.Preferences.PlayerName="Player_123";
        using Process orphan=Process.Start(new ProcessStartInfo(Path.Combine(gameDirectory,"UnityCrashHandler64.exe")){Arguments="--crashhandler",UseShellExecute=false,CreateNoWindow=true})!;
        // The `finally` kills the orphan if it is still running, so a failed check does not leave
        // the crash handler alive.
        try
        {
            // The abandoned session is marked `partial`, backdated by one minute, and identifies
            // the orphan by its process ID plus its start time converted to UTC.
            Session abandoned=new(){Id="owned-orphan",ProfileId=profile.Id,StartedUtc=DateTimeOffset.UtcNow.AddMinutes(-1),Completeness="partial",Processes=[new(orphan.Id,new DateTimeOffset(orphan.StartTime.ToUniversalTime()),"UnityCrashHandler64.exe","SameProfileDuringSessionLease")]};
            String sessionDirectory=Path.Combine(root,"Sessions",abandoned.Id);Directory.CreateDirectory(sessionDirectory);
            AtomicJson.Write(Path.Combine(sessionDirectory,"session.json"),abandoned);
            // The job only counts its runs. It starts with a stale error text and waits for the
            // profile, so the check after the loop can see whether it ran exactly once and had its
            // error cleared.
            Int32 waitingRuns=0;LauncherJob waitingJob=new(profile.Name+" · Wartendes Update",_=>{waitingRuns++;return Task.CompletedTask;}){WaitForProfile=profile,ErrorDetails="Überholter Fehler"};jobs.Add(waitingJob);
            // Not awaited, so the window resizes and screenshots below happen while the job is
            // still waiting for the profile.
            Task waitingUpdate=RunJob(waitingJob);
            // Three window sizes. For example, at 960×600 the Downloads page is shown, given 200
            // ms to lay out, and saved as `process-cleanup-960.png`.
            foreach((Int32 width,Int32 height)in((Int32,Int32)[])[(960,600),(1100,720),(1536,900)])
            {
                Width=width;Height=height;
                ShowPage("Downloads");await Task.Delay(200);FlushActivities();
                await SavePreview(this,directory,$"process-cleanup-{width}.png");
            }
            // `WaitAsync` throws a `TimeoutException` if the waiting job has not completed within
            // 25 seconds.
            await waitingUpdate.WaitAsync(TimeSpan.FromSeconds(25));
            // Passing requires the orphan to have exited, one run, a finished job, an empty error
            // text and the status "Abgeschlossen".
            if(!orphan.HasExited||waitingRuns!=1||!waitingJob.Finished||waitingJob.ErrorDetails.Length!=0||waitingJob.Status!="Abgeschlossen")throw new InvalidOperationException("Bereinigung setzte den wartenden Auftrag nicht sauber fort.");
            // The first Play is left running so the second call overlaps it. That second call must
            // throw an `InvalidOperationException` whose message contains "bereits ein
            // Spielstart". The throw inside the `try` lacks that text, so it escapes the filter
            // and fails the run.
            Task firstPlay=Play(profile);
            try{await Play(profile);throw new InvalidOperationException("Doppelter Start wurde zugelassen.");}
            catch(InvalidOperationException ex)when(ex.Message.Contains("bereits ein Spielstart"))
            {
            }
            // Once the first Play returns, a third Play must fail with `RuntimeException` code
            // `ProfileRunning`. It must also add no job, which is checked by comparing
            // `jobs.Count` before and after.
            await firstPlay;
            Int32 jobCount=jobs.Count;
            try{await Play(profile);throw new InvalidOperationException("Aktives Spiel wurde nochmals gestartet.");}catch(RuntimeException ex)when(ex.Code=="ProfileRunning")
            {
            }
            if(jobs.Count!=jobCount)throw new InvalidOperationException("Aktives Spiel erzeugte einen zusätzlichen Updateauftrag.");
            await capture.WaitForSessionEnd();
            LauncherDialog joinDialog=await BuildJoinDialog(profile);
            Task<Boolean> joinResult=joinDialog.ShowDialog<Boolean>(this);
            // `Single` throws unless exactly one button carries this text. Raising `ClickEvent`
            // presses it without user input.
            joinDialog.GetVisualDescendants().OfType<Button>().Single(b=>ButtonText(b)=="Spiel starten – im Spiel verbinden").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await joinResult.WaitAsync(TimeSpan.FromSeconds(20));
            await capture.WaitForSessionEnd();
            // Play and Join should each leave one `started-*.txt` file in UserData, so anything
            // other than two fails the run.
            if(Directory.GetFiles(Path.Combine(root,"UserData"),"started-*.txt").Length!=2)throw new InvalidOperationException("Spielen und Beitreten starteten nicht genau zwei eigene Sentinelprozesse.");
            ShowPage("Downloads");FlushActivities();
            await SavePreview(this,directory,"process-complete.png");
            // Records the verified flags and the `waitingRuns` count as a JSON summary next to the
            // screenshots.
            AtomicJson.Write(Path.Combine(directory,"process-verification.json"),new{native=true,shellExecute=false,cleanup=true,waitingRuns,waitingJob=true,play=true,join=true,duplicateBlocked=true,sessionComplete=true,legacyRemoved=false});
            File.WriteAllText(Path.Combine(directory,"capture-complete.txt"),"Native process cleanup, Play, Join, duplicate prevention and session completion verified with owned sentinels.");
        }
        finally{if(!orphan.HasExited)orphan.Kill();}
    }
    /// <summary>
    /// The list height follows the window height: `Max(180, Height-440)` gives 280 at a height of
    /// 720 and the floor of 180 at a height of 600. Filtering, importing, row building and resizing
    /// are all delegated to `ModListView`.
    /// </summary>
    private Control ProfileMods(Profile profile)
    {
        StackPanel panel=Ui.Stack();panel.Spacing=8;
        Boolean personal=profile.Type=="personal";
        TextBox search=new(){Watermark="Modname oder Package-ID filtern",IsVisible=false,MinWidth=220};
        var count=Ui.Text("Modbestand wird gelesen …",12);var empty=Ui.Text("Keine passenden Mods.",13);empty.IsVisible=false;
        ListBox list=new() { Height=Math.Max(180,Height-440),Background=LauncherTheme.Surface};
        // Every list row gets 6×3 padding and a 32-pixel minimum height.
        Style rowStyle=new(selector=>selector.OfType<ListBoxItem>());rowStyle.Setters.Add(new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,new Thickness(6,3)));rowStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty,32d));list.Styles.Add(rowStyle);
        ModListView view=new(){Window=this,profile=profile,personal=personal,search=search,rows=[],list=list,count=count,empty=empty};
        Button filterButton=Ui.IconButton("filter","Modliste filtern",view.ToggleSearch);
        WrappingRow tools=Ui.Row(filterButton,search,count);
        // Folder and ZIP import are offered only for personal profiles. Other profiles get just
        // the filter and count.
        if(personal){tools.Children.Add(Ui.Button("Modordner hinzufügen",view.ImportFolderAsync));tools.Children.Add(Ui.Button("ZIP hinzufügen",view.ImportFileAsync));}
        list.ItemTemplate=new FuncDataTemplate<ModRow>(view.BuildModRow);
        search.TextChanged+=view.OnSearchTextChanged;
        // Removes the window-level `SizeChanged` handler once the panel leaves the visual tree.
        // Without this, the window would keep resizing the list of a tab that is no longer shown.
        void OnDetached(Object? sender,Avalonia.VisualTreeAttachmentEventArgs args)
        {
            ((Control)sender!).DetachedFromVisualTree-=OnDetached;
            SizeChanged-=view.OnListSizeChanged;
        }
        SizeChanged+=view.OnListSizeChanged;
        panel.DetachedFromVisualTree+=OnDetached;
        panel.Children.Add(Ui.Text(personal?"Aktivierung und Ladereihenfolge verwaltest du im RimWorld-Modmenü.":"Offizieller Modbestand · Änderungen sind in einer eigenen Kopie möglich.",12));
        // Loading is started without awaiting, so the tab appears at once with the "wird gelesen"
        // count text.
        panel.Children.Add(tools);panel.Children.Add(empty);panel.Children.Add(list);_=view.LoadModsAsync();
        return panel;
    }
    /// <summary>
    /// Every failure mode still yields a row, with the folder name standing in for the mod name.
    /// Missing metadata or an unreadable About.xml puts a message where the package ID would go.
    /// </summary>
    private static ModRow ReadModRow(String directory)
    {
        String folder=Path.GetFileName(directory);
        try
        {
            String about=Path.Combine(directory,"About","About.xml");
            if(!File.Exists(about))return new(folder,folder,"Metadaten fehlen","");
            using XmlReader reader=XmlReader.Create(about,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1048576});
            XElement? root=XDocument.Load(reader).Root;
            // Missing elements fall back as follows: the name becomes the folder name, and the
            // package ID and version become empty strings.
            return new(folder,root?.Element("name")?.Value??folder,root?.Element("packageId")?.Value??"",root?.Element("modVersion")?.Value??"");
        }
        catch(Exception ex)when(ex is XmlException or IOException or UnauthorizedAccessException)
        {
            return new(folder,folder,"About.xml konnte nicht gelesen werden","");
        }
    }
    private async Task RemovePersonalMod(Profile profile,ModRow mod)
    {
        LauncherDialog dialog=new($"Mod entfernen",640);
        CheckBox config=new(){Content="Package-ID auch aus ModsConfig entfernen",IsChecked=true};
        dialog.Body.Children.Add(Ui.Text($"„{mod.Name}“ aus dieser persönlichen Kopie entfernen? Andere Mods werden nicht umsortiert.",14));
        dialog.Body.Children.Add(config);dialog.AddCancel();
        // The checkbox is read when the action runs, not when the dialog is built; removal runs as
        // a job bound to the profile, so it waits while the profile is busy and is then retried.
        dialog.AddAction("Mod entfernen",()=>{Boolean clean=config.IsChecked==true;QueueJob($"{profile.Name} · Mod entfernen",ct=>runtime.RemoveModAsync(profile,mod.Folder,clean,ct),profile);return Task.CompletedTask;},"danger");
        // The dialog's result is ignored because the removal is queued from inside the action
        // itself.
        await dialog.ShowDialog<Boolean>(this);
    }
    /// <summary>
    /// Lists only files directly in UserData/Saves, newest first and capped at 100, each with its
    /// local write time and size.
    /// </summary>
    private Control ProfileSaves(Profile profile)
    {
        StackPanel panel=Ui.Stack(Ui.Text("Spielstände bleiben immer im eigenen UserData dieses Profils.",14));
        String saves=Path.Combine(runtime.GetProfileRoot(profile),"UserData","Saves");
        if(!Directory.Exists(saves))
            panel.Children.Add(Ui.Text("Noch keine Spielstände vorhanden.",13));
        else
            foreach(FileInfo save in new DirectoryInfo(saves).EnumerateFiles().OrderByDescending(x=>x.LastWriteTimeUtc).Take(100))
                panel.Children.Add(Ui.Panel(Ui.Split(Ui.Text(save.Name,14),Ui.Text($"{save.LastWriteTime:g} · {Ui.Bytes(save.Length)}",13))));
        panel.Children.Add(Ui.Button("UserData öffnen",()=>OpenFolder(Path.Combine(runtime.GetProfileRoot(profile),"UserData"))));
        return Ui.Panel(panel);
    }
    /// <summary>
    /// Sessions are shown newest first. A session counts as having an MP runtime report when any
    /// log path starts with `TelsatecMPCompatibility/`, compared case-sensitively.
    /// </summary>
    private Control ProfileSessions(Profile profile)
    {
        StackPanel panel=Ui.Stack();IReadOnlyList<Session>sessions=runtime.ListSessions(profile);
        if(sessions.Count==0)panel.Children.Add(Ui.Text("Noch keine lokalen Spielsitzungen aufgezeichnet.",14));
        foreach(Session session in sessions.OrderByDescending(x=>x.StartedUtc))
            panel.Children.Add(Ui.Panel(Ui.Split(Ui.Stack(
                Ui.Text(session.StartedUtc.ToLocalTime().ToString("g"),16,true),
                Ui.Text($"{SessionState(session.Completeness)} · {session.LogFiles.Count} Logdateien · {session.Processes.Count} beobachtete Prozesse",13),
                Ui.Text(session.LogFiles.Any(path=>path.StartsWith("TelsatecMPCompatibility/",StringComparison.Ordinal))
                    ?"MP-Runtimebericht in dieser Diagnose enthalten":"Kein MP-Runtimebericht für diese Sitzung gesammelt",12)),
                Ui.Button("Diagnose …",()=>ShowDiagnostics(profile,session.Id)))));
        return Ui.Panel(panel);
    }
    private Task ShowBackups(Profile profile) => BuildBackupsDialog(profile).ShowDialog<Boolean>(this);
    /// <summary>
    /// `BackupListPanel` owns the row stack and is filled once with `RebuildRows` before the dialog
    /// is returned.
    /// </summary>
    private LauncherDialog BuildBackupsDialog(Profile profile)
    {
        LauncherDialog dialog=new($"Sicherungen · {profile.Name}",800);
        BackupListPanel backups=new(){rows=Ui.Stack(),Window=this,profile=profile,dialog=dialog};
        // Creating a backup rebuilds the rows so the new entry appears.
        dialog.Body.Children.Add(Ui.Split(Ui.Text("Deine Spielstände und Einstellungen.\nManuelle Sicherungen bleiben erhalten.",13),Ui.Button(Ui.Row(Ui.Icon("plus"),Ui.Text("Sicherung erstellen",13)),backups.CreateBackupAsync,"blue")));
        dialog.Body.Children.Add(backups.rows);backups.RebuildRows();dialog.AddClose();return dialog;
    }
    /// <summary>
    /// "Inhalt prüfen": what restoring would put back, read from the backup's backup.json and
    /// files.json. Nothing is changed.
    /// </summary>
    private async Task ShowRestorePreview(Profile profile,String backupPath)
    {
        BackupInfo backup=AtomicJson.Read<BackupInfo>(Path.Combine(backupPath,"backup.json"));
        List<BackupFileEntry> files=AtomicJson.Read<List<BackupFileEntry>>(Path.Combine(backupPath,"files.json"));
        // Ownership is decided only by comparing the backup's `ProfileId` with this profile's ID.
        String owner=backup.ProfileId==profile.Id?$"Wiederherstellen ersetzt UserData von „{profile.Name}“ durch diese Dateien. Der aktuelle Zustand wird vorher gesichert.":"Diese Sicherung gehört zu einem anderen Profil und kann hier nicht eingespielt werden.";
        // Files are listed case-insensitively by path under a `UserData/` prefix. The header
        // totals their count and summed length.
        String report=$"{(backup.Automatic?"Automatische":"Manuelle")} Sicherung vom {backup.CreatedUtc.ToLocalTime():g}\nSpielrelease: {backup.GameReleaseId??"–"} · Modpack-Release: {backup.ModpackReleaseId??"–"}\n{files.Count} Dateien · {Ui.Bytes(files.Sum(f=>f.Length))}\n{owner}\n\n"
            +String.Join("\n",files.OrderBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).Select(f=>$"UserData/{f.Path} · {Ui.Bytes(f.Length)}"));
        await ShowPathReportText(report,"Inhalt prüfen");
    }
    /// <summary>
    /// "Diagnose prüfen …": MultiplayerDiagnostics reads a diagnostic ZIP, so the backup's logs and
    /// MP desync archives are packed into a temporary one, analysed and the ZIP removed again.
    /// </summary>
    private async Task ShowBackupDiagnostics(String backupPath)
    {
        // A GUID in the name keeps concurrent analyses from sharing a temp file.
        String bundle=Path.Combine(Path.GetTempPath(),$"rwm-sicherungsdiagnose-{Guid.NewGuid():N}.zip");
        // The `finally` deletes the temp ZIP even when packing or analysis throws.
        try
        {
            DesyncAnalysis analysis=await Task.Run(()=>
            {
                // The `using` closes the archive before `Analyze` opens it, so the analysis reads
                // a complete ZIP.
                using(ZipArchive zip=ZipFile.Open(bundle,ZipArchiveMode.Create))
                    foreach(String file in Directory.EnumerateFiles(backupPath,"*",SearchOption.AllDirectories))
                    {
                        String entry=Path.GetRelativePath(backupPath,file).Replace('\\','/');
                        // `&&` binds tighter than `||`. Any `.log` file or `local_logs.txt` is
                        // packed, plus ZIPs inside a `/MpDesyncs/` folder.
                        // `UserData/MpDesyncs/a.zip` matches, while `MpDesyncs/a.zip` at the top
                        // level lacks the leading slash and does not.
                        if(entry.EndsWith(".log",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(entry)=="local_logs.txt"||entry.Contains("/MpDesyncs/",StringComparison.OrdinalIgnoreCase)&&entry.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))zip.CreateEntryFromFile(file,entry);
                    }
                return MultiplayerDiagnostics.Analyze(bundle);
            });
            // The result reads "vollständig" only when nothing was omitted. Unknown ticks print
            // "unbekannt" and a missing divergence prints "keine gefunden".
            String report=$"Auswertung: {(analysis.Omissions.Count==0?"vollständig":"unvollständig")} · {analysis.Events.Count} Desyncs in den Logs · {analysis.Archives.Count} Desync-Archive\n"
                +String.Concat(analysis.Events.Select(e=>$"\nDesync bei Tick {e.DetectionTick} · letzter gültiger Tick {e.LastValidTick?.ToString()??"unbekannt"}"))
                +String.Concat(analysis.Archives.Select(a=>$"\n{a.Path}: Host-Trace {(a.HasHostTrace?"vorhanden":"fehlt")} · lokaler Trace {(a.HasLocalTrace?"vorhanden":"fehlt")} · letzter gültiger Tick {a.LastValidTick?.ToString()??"unbekannt"} · erste Abweichung {a.FirstAvailableDivergenceTick?.ToString()??"keine gefunden"}"))
                +(analysis.Omissions.Count==0?"":"\n\nNicht ausgewertet:\n"+String.Join("\n",analysis.Omissions));
            await ShowPathReportText(report,"Diagnose prüfen");
        }
        finally{File.Delete(bundle);}
    }
    /// <summary>
    /// "Lokal exportieren …": the whole backup folder (backup.json, files.json, UserData) as a ZIP
    /// at a place the user picks. Existing files are not overwritten.
    /// </summary>
    private async Task ExportBackup(Profile profile,String backupPath)
    {
        // The suggested name uses the local time in `yyyyMMdd-HHmm` form.
        IStorageFile? file=await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title="Sicherung exportieren",
            SuggestedFileName=$"RimWorld-Sicherung-{DateTime.Now:yyyyMMdd-HHmm}.zip",
            DefaultExtension="zip",
            FileTypeChoices=[new FilePickerFileType("ZIP-Archiv"){Patterns=["*.zip"]}]
        });
        // A cancelled picker, or a location with no local path, ends the export silently.
        if(file?.TryGetLocalPath() is not String destination)return;
        if(File.Exists(destination)||Directory.Exists(destination))throw new InvalidOperationException("Die Zieldatei existiert bereits. Bitte einen anderen Dateinamen wählen; vorhandene Dateien werden nicht überschrieben.");
        // Zipping runs on the thread pool so the window stays responsive for large backups.
        await Task.Run(()=>ZipFile.CreateFromDirectory(backupPath,destination));
        SetNotice($"Sicherung von „{profile.Name}“ lokal exportiert: {destination}");
    }
    /// <summary>
    /// When `selectedSession` is given, its ID is passed on to the dialog builder, as the session
    /// list's "Diagnose …" button does.
    /// </summary>
    private Task ShowDiagnostics(Profile profile,String? selectedSession=null) => BuildDiagnosticsDialog(profile,selectedSession).ShowDialog<Boolean>(this);
}
