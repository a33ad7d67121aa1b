/*
 * Builds the profile pages of the launcher's main window from a Profile and the runtime service.
 * The overview places a description, badges, the installed manifest's mods and changelog, and a
 * storage total that is measured asynchronously next to the profile gallery. The settings form
 * reads its controls only when saved. Status, release and type strings are derived from the
 * profile's state fields. Small helpers open folders, show pickers and turn exceptions into
 * notices. CaptureDiagnostics drives the diagnostics dialog end to end against a generated test
 * profile, and the game-settings views start with placeholders that asynchronous loads replace.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using Avalonia.Collections;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Returns a ResponsivePair, passing it the text column, the profile gallery and the ratio .95.
    /// </summary>
    private Control ProfileOverview(Profile profile)
    {
        var box = Ui.Stack(); box.Spacing = 16;
        var copy = Ui.Text(ProfileDescription(profile), 14, false);
        copy.LineHeight = 23;
        box.Children.Add(copy);
        var badges = new WrapPanel();
        // The third badge falls back to "Nicht installiert" whenever InstalledGameBuild is 0 or
        // less; a build of 4000 shows "Build 4000".
        foreach (var text in new[]{"RimWorld "+profile.GameLine,ProfileModCount(profile)+" Mods",profile.InstalledGameBuild>0?"Build "+profile.InstalledGameBuild:"Nicht installiert"})
        {
            var badge = Ui.Badge(text);
            badge.Margin = new Thickness(0,0,7,0);
            badges.Children.Add(badge);
        }
        box.Children.Add(badges);
        // Surface the installed modpack manifest so the included mods and
        // the changelog of the installed version are visible without
        // opening any folders.
        // A manifest that cannot be read is left out like a missing one.
        if (InstalledModpack(profile) is { } manifest)
        {
            if (manifest.Mods.Count > 0)
            {
                box.Children.Add(Ui.Text("Enthaltene Mods",16,true));
                // Only the first four mod names are listed inline; with five or more mods, a ghost
                // button showing the full count calls ShowProfile with index 1.
                foreach(var m in manifest.Mods.Take(4))
                {
                    box.Children.Add(Ui.Row(Ui.Icon("box"),Ui.Text(m.Name,13,false)));
                }
                if(manifest.Mods.Count>4)
                {
                    box.Children.Add(Ui.Button($"Alle {manifest.Mods.Count} Mods anzeigen", () => ShowProfile(profile,1),"ghost"));
                }
            }
            if (!string.IsNullOrWhiteSpace(manifest.Changelog))
            {
                box.Children.Add(Ui.Text("Änderungen",16,true));
                box.Children.Add(Ui.Text(manifest.Changelog,13,false));
            }
        }
        // ProfileType's display string, not the raw type code, decides which of the two notes is
        // shown.
        box.Children.Add(Ui.Text(ProfileType(profile)=="Persönlich"?"Persönliche Kopie · Modbestand unabhängig. Aktivierung und Ladereihenfolge im Spiel ändern.":"Eigene Spielkopie und UserData · Spielstände bleiben bei Aktualisierungen erhalten.",12,false));
        box.Children.Add(Ui.Button(Ui.Row(Ui.Icon("folder"),Ui.Text("Profilordner öffnen",13,false)), ()=>OpenFolder(runtime.GetProfileRoot(profile)),null));
        var sizes=Ui.Text("Speicherbelegung wird ermittelt …",12,false);
        // Measuring is not awaited, so the page renders at once. The continuation may run off the
        // UI thread, so the text update is posted to the dispatcher. A faulted or cancelled
        // measurement shows "Speicherort nicht verbunden"; otherwise the five byte counts are
        // summed and the local measurement time is appended.
        _=runtime.MeasureAsync(profile).ContinueWith(t => Dispatcher.UIThread.Post(() => sizes.Text=t.IsCompletedSuccessfully?$"{Ui.Bytes(t.Result.GameBytes+t.Result.ModsBytes+t.Result.UserDataBytes+t.Result.LogsBytes+t.Result.BackupsBytes)} insgesamt · ermittelt {t.Result.MeasuredUtc.ToLocalTime():t}":"Speicherort nicht verbunden"));
        box.Children.Add(sizes);
        return new ResponsivePair(box,ProfileGallery(profile),.95);
    }

    /// <summary>
    /// The controls start from the profile's current values and are read only when the save button
    /// is clicked. A null name becomes an empty string, and a null retention value falls back to 3.
    /// The NumericUpDown limits retention to 1–30.
    /// </summary>
    private Control ProfileSettings(Profile profile)
    {
        var name=new TextBox{Text=profile.Name};
        var automatic=new CheckBox{Content="Vor Aktualisierungen automatisch sichern",IsChecked=profile.BackupPolicy.AutomaticEnabled};
        var keep=new NumericUpDown{Minimum=1,Maximum=30,Value=profile.BackupPolicy.AutomaticRetentionCount,FormatString="0",Width=120};
        return Ui.Stack(
            Ui.Panel(Ui.Stack(Ui.Text("Profilverwaltung",18,true),Ui.Text("Profilname",13,false),name)),
            Ui.Panel(Ui.Stack(Ui.Text("Sicherungen",18,true),
                automatic,
                Ui.Row(Ui.Text("Automatische Sicherungen behalten",13,false),keep),
                Ui.Text("Manuelle Sicherungen bleiben erhalten. Spieleinstellungen verwaltest du im eigenen Tab.",12,false))),
            Ui.Button("Profileinstellungen speichern",async()=>await SaveProfileSettings(profile,name.Text??"",automatic.IsChecked==true,(long)(keep.Value??3)),"blue"));
    }
    /// <summary>
    /// Any type code not listed is shown unchanged.
    /// </summary>
    private static string ProfileType(Profile p)=>p.Type switch{"personal" => "Persönlich","vanilla" => "Vanilla","localTest" => "Lokal","official" or "officialLatest" or "officialPinned" => "Offizielles Modpack",_ => p.Type};
    /// <summary>
    /// The checks run in order: an incomplete installation wins over everything, then sequence 0
    /// means vanilla. For example, Sequence 12, revision 5 and mode "pinned" give "Release 12 ·
    /// Revision 5 · festgehalten".
    /// </summary>
    private string ProfileRelease(Profile profile)
    {
        if(!runtime.IsProfileComplete(profile))
        {
            return "Installation unvollständig";
        }
        if(profile.ModBinding.Sequence==0)
        {
            return "Vanilla";
        }
        // When there is no readable manifest, the revision is 0 and is shown as "unbekannt".
        var revision=InstalledModpack(profile)?.ProjectRevision??0;
        return $"Release {profile.ModBinding.Sequence} · Revision {(revision>0?revision.ToString():"unbekannt")}{(profile.ModBinding.Mode=="pinned"?" · festgehalten":"")}";
    }
    /// <summary>
    /// A missing profile root is reported before any installation state, so disconnected storage
    /// always reads as not connected.
    /// </summary>
    private string ProfileStatus(Profile p)
    {
        if(!Directory.Exists(runtime.GetProfileRoot(p)))
        {
            return "Speicherort nicht verbunden";
        }
        // Profiles deliberately marked as uninstalled are not flagged as incomplete, even though
        // their files are missing.
        if(!runtime.IsProfileComplete(p)&&p.InstallationState is not ("uninstalled" or "notInstalled"))
        {
            return "Installation unvollständig · Aktivitäten öffnen";
        }
        // Unknown states fall through and are shown as their raw value.
        return p.InstallationState switch{
            "installed"=>"Installiert",
            "ready"=>"Spielbereit",
            "uninstalled" or "notInstalled"=>"Nicht installiert · persönliche Daten behalten",
            _=>p.InstallationState};
    }
    /// <summary>
    /// All four conditions must hold: the startup update allows starting, no self-update is
    /// running, no job is running for this profile, and the installation is complete.
    /// </summary>
    private bool IsPlayable(Profile p)=>startupUpdate.AllowsGameStart&&!selfUpdateBusy&&!ProfileJobRunning(p)&&runtime.IsProfileComplete(p);
    private bool HasMultiplayer(Profile p)=>runtime.HasActiveMultiplayer(p);
    /// <summary>
    /// Works synchronously on the calling thread. Each relative path is combined with the profile
    /// root, and a missing directory counts as 0 bytes. The timestamp is the local time of this
    /// call.
    /// </summary>
    private string MeasureProfile(Profile p)
    {
        var rows=new[]{("Game / DLC / Mods",p.Paths.Game),("UserData",p.Paths.UserData),("Sitzungslogs",p.Paths.Sessions),("Backups",p.Paths.Backups)};
        return string.Join("\n",rows.Select(x=>$"{x.Item1}: {Ui.Bytes(DirectorySize(Path.Combine(runtime.GetProfileRoot(p),x.Item2)))}"))+$"\nZuletzt ermittelt: {DateTime.Now:g}";
    }
    private static long DirectorySize(string path)
    {
        if(!Directory.Exists(path))
        {
            return 0;
        }
        // Reparse points are skipped so linked folders are not followed and counted, and
        // inaccessible entries are ignored rather than throwing.
        return Directory.EnumerateFiles(path,"*",new EnumerationOptions{RecurseSubdirectories=true,IgnoreInaccessible=true,AttributesToSkip=FileAttributes.ReparsePoint}).Sum(f=>new FileInfo(f).Length);
    }
    private void SetNotice(string text)
    {
        noticeDetails=RedactOperationError(text);
        // noticeDetails keeps the full redacted text, while the visible notice gets its brief
        // form. In design preview, messages starting with the preview marker leave the notice
        // empty.
        notice.Text=designPreview&&text.StartsWith("ISOLIERTE DESIGNVORSCHAU",StringComparison.Ordinal)?"":BriefStatus(noticeDetails);
    }
    /// <summary>
    /// Exceptions are not rethrown, so callers continue after a failure. Cancellation gets its own
    /// message, and any other error appends its Message.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        try{await action();}
        catch(OperationCanceledException){SetNotice("Vorgang abgebrochen. Der letzte vollständige Profilstand bleibt erhalten.");}
        catch(Exception ex){SetNotice("Vorgang fehlgeschlagen: "+ex.Message);}
    }
    /// <summary>
    /// Throws instead of handing a missing path to the shell. UseShellExecute lets the operating
    /// system open the folder.
    /// </summary>
    private void OpenFolder(string path)
    {
        if(!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException("Der Speicherort ist nicht verbunden oder nicht vorhanden.");
        }
        Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
    }
    private async Task<string?> PickFolder(string title)
    {
        // Returns null when the picker is cancelled or the chosen item has no local path.
        var folder=(await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions{Title=title,AllowMultiple=false})).FirstOrDefault();
        return folder?.TryGetLocalPath();
    }
    private async Task<string?> PickFile(string title,params string[] patterns)
    {
        // Passing no patterns turns the filter into "*".
        var file=(await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{Title=title,AllowMultiple=false,FileTypeFilter=[new FilePickerFileType("Dateien"){Patterns=patterns.Length==0?["*"]:patterns}]})).FirstOrDefault();
        return file?.TryGetLocalPath();
    }
    /// <summary>
    /// Creates a personal test profile with two sessions, one complete and one incomplete, plus
    /// config files holding a test token, then drives the diagnostics dialog. It saves previews,
    /// checks behaviour across three clicks of the create button, and verifies the ZIP contents. An
    /// optional UNC export follows, and verification files are written last.
    /// </summary>
    private async Task CaptureDiagnostics(string directory,Library library)
    {
        var picker=new DiagnosticOutputPicker();
        var profile=runtime.CreateProfile(library,"Diagnose · isoliertes Testprofil","personal","1.6","win-x64");
        var root=runtime.GetProfileRoot(profile);
        foreach(var id in new[]{"first","second"})
        {
            var dir=Path.Combine(root,"Sessions",id);Directory.CreateDirectory(Path.Combine(dir,"MpDesyncs"));
            AtomicJson.Write(Path.Combine(dir,"session.json"),new Session{Id=id,ProfileId=profile.Id,StartedUtc=DateTimeOffset.UtcNow,Completeness=id=="first"?"complete":"incomplete"});
            File.WriteAllText(Path.Combine(dir,"runtime.json"),"{\"nested\":[1,true,null,{},[],{\"token\":\"private-test-secret\"}]}");
            File.WriteAllText(Path.Combine(dir,"MpDesyncs","desync.log"),"Synthetic desync only");
        }
        var config=Path.Combine(root,"UserData","Config");Directory.CreateDirectory(config);File.WriteAllText(Path.Combine(config,"ModsConfig.xml"),"<ModsConfigData><activeMods /></ModsConfigData>");
        File.WriteAllText(Path.Combine(config,"Prefs.xml"),"<Prefs><username>private-test-secret</username></Prefs>");
        picker.output=Path.Combine(directory,"Diagnose mit Umlauten äöü.zip");
        // existing.zip is written beforehand so that an already existing path can be offered as an
        // output.
        picker.existing=Path.Combine(directory,"existing.zip");File.WriteAllText(picker.existing,"preserve");
        picker.pick=0;
        var dialog=BuildDiagnosticsDialog(profile,null,picker.NextOutputPath);
        // ShowDialog is not awaited; its task is kept so later checks can tell whether the dialog
        // has closed.
        picker.shown=dialog.ShowDialog<bool>(this);
        // Exactly four checkboxes are required; any other count aborts the capture.
        var checks=dialog.GetVisualDescendants().OfType<CheckBox>().ToArray();if(checks.Length!=4){throw new InvalidOperationException("Diagnoseauswahl fehlt.");}
        foreach(var c in checks)
        {
            c.IsChecked=true;
        }
        foreach(var size in new[]{(960,600),(1100,720),(1536,900)})
        {
            // The main window is resized to each size before its preview is saved.
            Width=size.Item1;Height=size.Item2;
            await SavePreview(dialog,directory,$"diagnostics-{size.Item1}.png");
        }
        picker.action=dialog.GetVisualDescendants().OfType<Button>().Single(b=>ButtonText(b)=="Diagnosepaket erstellen");
        await picker.ClickAndWaitForEnable();
        // After the first click the dialog must still be open with every box checked.
        if(picker.shown.IsCompleted||checks.Any(c=>c.IsChecked!=true)){throw new InvalidOperationException("Dateiauswahlabbruch schloss den Dialog oder veränderte die Auswahl.");}
        await picker.ClickAndWaitForEnable();
        // After the second click the dialog must stay open, show an error containing "existiert
        // bereits", and keep the selection.
        if(picker.shown.IsCompleted||!dialog.Error.IsVisible||!dialog.Error.Text!.Contains("existiert bereits")||checks.Any(c=>c.IsChecked!=true)){throw new InvalidOperationException("Exportfehler erhielt Dialog und Auswahl nicht.");}
        await SavePreview(dialog,directory,"diagnostics-error.png");
        await picker.ClickAndWaitForEnable();
        // The third click must close the dialog within 20 seconds; the archive is then checked for
        // entries from both sessions and the config.
        await picker.shown.WaitAsync(TimeSpan.FromSeconds(20));
        using(var archive=ZipFile.OpenRead(picker.output))
        {
            if(archive.GetEntry("sessions/first/runtime.json")==null||archive.GetEntry("sessions/second/MpDesyncs/desync.log")==null||archive.GetEntry("config/Prefs.xml")==null)
            {
                throw new InvalidOperationException("Gewählte Diagnoseinhalte fehlen.");
            }
        }
        picker.uncOutput=null;
        // This section runs only when the command line contains the flag, whose value is the next
        // argument.
        var arguments=Environment.GetCommandLineArgs();int uncIndex=Array.IndexOf(arguments,"--diagnostic-unc-root");if(uncIndex>=0)
        {
            var uncRoot=arguments[uncIndex+1];
            // The target must start with a double backslash, and its last segment must start with
            // the fixed test prefix.
            if(!uncRoot.StartsWith(@"\\",StringComparison.Ordinal)||!Path.GetFileName(uncRoot).StartsWith("RWM-Diagnostic24-",StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Isoliertes UNC-Testziel fehlt.");
            }
            Directory.CreateDirectory(uncRoot);File.WriteAllText(Path.Combine(uncRoot,".diagnostic-test-owned"),"Synthetic diagnostic export fixture");
            picker.uncOutput=Path.Combine(uncRoot,"Diagnose mit Umlauten äöü","Sitzungen ü.zip");
            var uncDialog=BuildDiagnosticsDialog(profile,null,picker.GetUncOutputPath);
            var uncShown=uncDialog.ShowDialog<bool>(this);
            foreach(var c in uncDialog.GetVisualDescendants().OfType<CheckBox>())
            {
                c.IsChecked=true;
            }
            // The click is raised directly, and this single click must finish the export within 30
            // seconds.
            uncDialog.GetVisualDescendants().OfType<Button>().Single(b=>ButtonText(b)=="Diagnosepaket erstellen").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await uncShown.WaitAsync(TimeSpan.FromSeconds(30));
            using var uncZip=ZipFile.OpenRead(picker.uncOutput);if(uncZip.GetEntry("summary.json")==null){throw new InvalidOperationException("UNC-ZIP ist unvollständig.");}
            // Confirms that the storage provider returns the UNC path unchanged, compared
            // case-insensitively.
            var picked=await StorageProvider.TryGetFileFromPathAsync(new Uri(picker.uncOutput));
            if(!string.Equals(picked?.TryGetLocalPath(),picker.uncOutput,StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Avalonia erhält UNC-Dateipfade nicht.");
            }
        }
        AtomicJson.Write(Path.Combine(directory,"diagnostics-verification.json"),new{realNativeDialog=true,contentAwareChecks=true,errorPreserved=true,cancellationPreserved=true,output=picker.output,uncOutput=picker.uncOutput,bomStrippedFromModifiedEntry=false});
        File.WriteAllText(Path.Combine(directory,"capture-complete.txt"),"Native diagnostic dialog, cancellation, error/retry and export verified.");
    }
    private GameSettingsLaunch CaptureGameSettings()
    {
        // Uses the screen holding this window, then the primary screen, and throws if neither is
        // known.
        var screen=Screens.ScreenFromWindow(this)??Screens.Primary??throw new InvalidOperationException("Monitorauflösung konnte nicht bestimmt werden.");
        return new(PersonalGameSettings.Copy(state.Preferences.GameSettings),screen.Bounds.Width,screen.Bounds.Height);
    }
    private async Task ObservePersonalSettings(Profile profile)
    {
        try
        {
            await runtime.ReadPersonalSettingsAsync(profile,default,PersonalGameSettings.Copy(state.Preferences.GameSettings));
        }
        catch(Exception ex)
        {
            // The error is shown only if this profile is still selected, so a late failure does
            // not overwrite the notice for another profile.
            if(selectedProfile?.Id==profile.Id)
            {
                SetNotice("Spieleinstellungen: "+ex.Message);
            }
        }
    }
    private Control GlobalGameSettings()
    {
        var host=Ui.Stack(Ui.Text("Verfügbare Sprachen werden ermittelt …",14,false));
        // LoadSettingsAsync fills settingsHost, replacing the placeholder once the languages are known.
        settingsHost=host;
        _=LoadSettingsAsync();
        return host;
    }
    private Control ProfileGameSettings(Profile profile)
    {
        var host=Ui.Stack(Ui.Text("Spieleinstellungen werden abgeglichen …",14,false));
        // Not awaited: the placeholder shows until the profile's settings are read into the host.
        _=LoadProfileSettingsAsync(profile,host);
        return host;
    }
    /// <summary>
    /// Makes two separate copies from original: saved and draft. Both are handed to the builder
    /// along with the body panel; Rebuild fills body, which is returned right away.
    /// </summary>
    private Control GameSettingsEditor(GameSettingsValues original,IReadOnlyList<string> languages,bool profile,Func<GameSettingsValues,Task> save,Func<PersonalGameSettingsState>? observed=null)
    {
        var saved=PersonalGameSettings.Copy(original);var draft=PersonalGameSettings.Copy(saved);
        var body=Ui.Stack();
        var feedback="";
        var editor=new GameSettingsEditorBuilder{profile=profile,Window=this,languages=languages,observed=observed,save=save,saved=saved,draft=draft,body=body,feedback=feedback};
        editor.Rebuild();
        return body;
    }

    private sealed partial class GameSettingsEditorBuilder
    {
        public MainWindow Window=null!;
        public bool profile;
        public IReadOnlyList<string> languages=[];
        public Func<PersonalGameSettingsState>? observed;
        public Func<GameSettingsValues,Task> save=null!;
        public GameSettingsValues saved=null!;
        public GameSettingsValues draft=null!;
        public StackPanel body=null!;
        public string feedback="";
    }
}
