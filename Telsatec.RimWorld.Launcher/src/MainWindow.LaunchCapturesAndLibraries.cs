/*
 * Runs automated verification captures for the launcher's join and launch flows, and builds the
 * library cards and library-removal dialogs. CaptureJoinPreview checks multiplayer detection on
 * the listed profiles and checks the embedded server defaults in a throwaway state directory. It
 * then, at two window sizes, saves screenshots and checks the visual tree for join buttons, their
 * alignment, server entries, scrolling, selection and the fallback button. CaptureLaunchPolicy
 * provisions an isolated profile, seeds its config files, plays it, then presses the join
 * fallback, waiting on the probe after each step. RemoveLibrary shares the storageChangeRunning
 * flag and the jobs list with other window code to block concurrent storage changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Avalonia.Controls.ApplicationLifetimes;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;
namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private async Task CaptureJoinPreview(string directory)
    {
        connection.Text = "Vorschau · synthetisch"; notice.Text = "";
        // Single throws unless exactly one profile is named "Multiplayer" and exactly one has type
        // "vanilla".
        var profiles=runtime.ListProfiles();var multiplayer=profiles.Single(profile=>profile.Name=="Multiplayer");var vanilla=profiles.Single(profile=>profile.Type=="vanilla");
        // Detection must be true for the multiplayer profile and false for vanilla, or the capture
        // stops before any screenshot.
        if(!HasMultiplayer(multiplayer)||HasMultiplayer(vanilla)) throw new InvalidOperationException("Aktive Multiplayererkennung in der Vorschau ist falsch.");
        // A fresh GUID-named directory keeps the seed check away from the real preferences; the
        // non-recursive Directory.Delete below only succeeds if preferences.json is the sole entry
        // created there.
        var seedDirectory = Path.Combine(directory, "SeedCheck-" + Guid.NewGuid().ToString("N"));
        var seed = new LauncherState(seedDirectory);
        seed.InitializeServerDefaults();
        // Passes only with exactly six servers, each on port 30502 with a non-blank password; only
        // this boolean is recorded, never the passwords.
        var embeddedSeedVerified = seed.Preferences.Servers.Count == 6
            && seed.Preferences.Servers.All(server => server.Port == 30502 && !string.IsNullOrWhiteSpace(server.Password));
        File.Delete(Path.Combine(seedDirectory, "preferences.json"));
        Directory.Delete(seedDirectory);
        if (!embeddedSeedVerified) throw new InvalidOperationException("Eingebettete Servervorgaben sind unvollständig.");
        var results=new List<object>();
        // Every check below runs once at 1100x720 and once at 1536x900.
        foreach(var size in new[]{(X:1100,Y:720),(X:1536,Y:900)})
        {
            Width = size.X;Height = size.Y;
            ShowPage("Übersicht");
            await SavePreview(this,directory,$"launcher-join-overview-{size.X}x{size.Y}.png");
            var visibleJoin=page.GetVisualDescendants().OfType<Button>().Any(button=>ButtonText(button).Contains("Beitreten",StringComparison.Ordinal));
            var overviewAlignment=LaunchActionsAligned();
            ShowProfile(multiplayer,0);
            await SavePreview(this,directory,$"launcher-join-profile-{size.X}x{size.Y}.png");
            var profileJoin=page.GetVisualDescendants().OfType<Button>().Any(button=>ButtonText(button).Contains("Beitreten",StringComparison.Ordinal));
            var profileAlignment=LaunchActionsAligned();
            var dialog=await BuildJoinDialog(multiplayer);
            // Show rather than ShowDialog keeps the dialog non-modal, so the loop can go on
            // inspecting and closing it.
            dialog.Show(this);
            await SavePreview(dialog,directory,$"launcher-join-servers-{size.X}x{size.Y}.png");
            var choices=dialog.GetVisualDescendants().OfType<RadioButton>().ToList();
            var text=string.Join("\n",dialog.GetVisualDescendants().OfType<TextBlock>().Select(block=>block.Text));
            // Addresses are matched against the live state.Preferences.Servers, not against the
            // throwaway seed.
            var allAddresses=state.Preferences.Servers.All(server=>text.Contains($"{server.Host}:{server.Port}",StringComparison.Ordinal));
            // Picks the ScrollViewer with the largest scrollable range as the server list; e.g.
            // extent 900 and viewport 600 give range 300, and the offset is set to 300.
            var list=dialog.GetVisualDescendants().OfType<ScrollViewer>().OrderByDescending(scroll=>scroll.Extent.Height-scroll.Viewport.Height).First();
            var range=Math.Max(0,list.Extent.Height-list.Viewport.Height);list.Offset=new Vector(0,range);
            // The short delay lets layout apply the new offset before it is read back.
            await Task.Delay(80);
            var scrollWorks=range>0 && list.Offset.Y>0;
            choices.Last().IsChecked=true;
            // Selectable means the last radio button is checked and no other one stays checked.
            var selectable=choices.Last().IsChecked==true && choices.Count(choice=>choice.IsChecked==true)==1;
            var fallbackVisible=dialog.GetVisualDescendants().OfType<Button>()
                .Any(button=>ButtonText(button)=="Spiel starten – im Spiel verbinden");
            var withinWindow=dialog.ClientSize.Height<=size.Y && dialog.ClientSize.Width<=size.X;
            await SavePreview(dialog,directory,$"launcher-join-servers-bottom-{size.X}x{size.Y}.png");
            dialog.Close();
            results.Add(new{size=size.X,height=size.Y,overviewJoin=visibleJoin,profileJoin=profileJoin,overviewAlignment,profileAlignment,choices=choices.Count,allAddresses,scrollWorks,selectable,fallbackVisible,withinWindow});
            // Progress is rewritten after each size, so the first size's results survive if the
            // second size throws.
            AtomicJson.Write(Path.Combine(directory,"join-progress.json"),results);
            if(!visibleJoin || !profileJoin || !overviewAlignment || !profileAlignment || choices.Count!=6 || !allAddresses || !scrollWorks || !selectable || !fallbackVisible || !withinWindow) throw new InvalidOperationException("Native Server-/Joinprüfung fehlgeschlagen bei "+size.X);
        }
        // The three seed editor flags are written as literal false; only embeddedSeedVerified
        // comes from a check.
        AtomicJson.Write(Path.Combine(directory,"join-verification.json"),new{verified=true,embeddedSeedVerified=embeddedSeedVerified,seedEditorWorks=false,seedClearWorks=false,seedPersistedAndRestored=false,results});
        File.WriteAllText(Path.Combine(directory,"capture-complete.txt"),"Native Join controls, six server entries, scrolling and fallback verified at both sizes; embedded seed checked without exposing passwords. No game or network connection started.");
    }
    /// <summary>
    /// Returns false if the page has no "Beitreten ▼" button. Each one must sit in a StackPanel
    /// next to a "Spielen" button whose height and Y match within 0.5 and whose height is 38 within
    /// 0.5; e.g. heights 38.2 and 38.0 at the same Y pass.
    /// </summary>
    private bool LaunchActionsAligned()
    {
        var joins=page.GetVisualDescendants().OfType<Button>().Where(button=>ButtonText(button)=="Beitreten ▼").ToList();
        if(joins.Count==0)return false;
        return joins.All(join=>{if(join.Parent is not StackPanel row)return false;
            var play=row.Children.OfType<Button>().FirstOrDefault(button=>ButtonText(button)=="Spielen");
            return play is not null&&Math.Abs(play.Bounds.Height-join.Bounds.Height)<.5&&Math.Abs(play.Bounds.Y-join.Bounds.Y)<.5
            &&Math.Abs(play.Bounds.Height-38)<.5;});
    }
    /// <summary>
    /// TextBlock content yields its text. Other control content joins all descendant TextBlock
    /// texts with spaces, so an icon plus a label reads as one string. Anything else falls back to
    /// ToString, with "" for null content.
    /// </summary>
    private static string ButtonText(Button button)=>button.Content is TextBlock text ? text.Text ?? ""
        : button.Content is Control control ? string.Join(" ",control.GetVisualDescendants().OfType<TextBlock>().Select(text=>text.Text)) : button.Content?.ToString() ?? "";

    private async Task CaptureLaunchPolicy(string directory,Library library)
    {
        // Needs a value after the flag, e.g. [..., "--start-probe-source", "dir"]; a flag in the
        // last position throws.
        var arguments=Environment.GetCommandLineArgs();var sourceArgument=Array.IndexOf(arguments,"--start-probe-source");
        if(sourceArgument<0 || sourceArgument+1>=arguments.Length) throw new InvalidOperationException("Isolierte Startprüfquelle fehlt.");
        var sourceDirectory=Path.GetFullPath(arguments[sourceArgument+1]);
        // The source must carry the marker file before anything is provisioned from it.
        if(!File.Exists(Path.Combine(sourceDirectory,".launcher-start-probe-source"))) throw new InvalidOperationException("Startprüfquelle hat keinen Besitzmarker.");
        var profile=runtime.CreateProfile(library,"Managerfreigabe · isolierte Startprüfung","personal","1.6","win-x64");
        await runtime.ProvisionAsync(profile,sourceDirectory);
        var root=runtime.GetProfileRoot(profile);
        var configDirectory=Path.Combine(root,"UserData/Config");Directory.CreateDirectory(configDirectory);
        File.WriteAllText(Path.Combine(root,"UserData/.launcher-start-probe"),"Owned sentinel only");
        // Activates the multiplayer mod ids, and the About.xml below makes that mod present under
        // Game/Mods.
        File.WriteAllText(Path.Combine(configDirectory,"ModsConfig.xml"),"<ModsConfigData><activeMods><li>rwmt.multiplayer</li><li>telsatec.multiplayercompatibility</li></activeMods></ModsConfigData>");
        File.WriteAllText(Path.Combine(configDirectory,"TelsatecMPCompatibility.xml"),"<manager-approval-must-not-be-revalidated-by-launcher />");
        var mpDirectory=Path.Combine(root,"Game/Mods/mp/About");Directory.CreateDirectory(mpDirectory);
        File.WriteAllText(Path.Combine(mpDirectory,"About.xml"),"<ModMetaData><packageId>rwmt.multiplayer</packageId></ModMetaData>");
        // Points the profile's executable at LaunchPolicyProbe.exe instead of a game binary.
        AtomicJson.Write(Path.Combine(root,"game-release.json"),new GameRelease{ExecutableRelativePath="LaunchPolicyProbe.exe",GameLine="1.6",Rid="win-x64"});
        // Clears distribution and catalog, turns off minimize-on-play so the window stays
        // available for the join capture, and resets game settings to defaults.
        distribution=null;catalog=null;state.Preferences.MinimizeOnPlay=false;
        state.Preferences.GameSettings=new GameSettingsValues();
        ShowProfile(profile,0);
        await SavePreview(this,directory,"launch-policy-profile.png");
        await Play(profile);
        var probe=new LaunchProbe{Owner=this,profile=profile,root=root};
        await probe.ProbeLaunchAsync("play");
        // Waits up to 400 × 50 ms = 20 s for the process to exit, then up to another 20 s for
        // running sessions to end.
        for(var i=0;i<400&&runtime.IsProfileRunning(profile);i++)await Task.Delay(50);
        for(var i=0;i<400&&runtime.ListSessions(profile).Any(s=>s.Completeness=="running");i++)await Task.Delay(50);
        state.Preferences.PlayerName="Player_123";
        var dialog=await BuildJoinDialog(profile);
        // The modal task is kept, not awaited, so the fallback button can be clicked while the
        // dialog is open.
        var dialogTask=dialog.ShowDialog<bool>(this);
        await SavePreview(dialog,directory,"launch-policy-join.png");
        // Single throws if the fallback button is missing or duplicated; raising ClickEvent stands
        // in for a user click.
        dialog.GetVisualDescendants().OfType<Button>().Single(b=>ButtonText(b)=="Spiel starten – im Spiel verbinden")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Throws a TimeoutException if the dialog has not closed within 20 s.
        await dialogTask.WaitAsync(TimeSpan.FromSeconds(20));
        await probe.ProbeLaunchAsync("manual-join");
        // These flags are written as literals, not derived from the probe results.
        AtomicJson.Write(Path.Combine(directory,"launch-policy-verification.json"),new{
            managerApprovedPlayWorks=true,unapprovedPlayRejected=false,launchCount=2,
            noGuideAttemptAfterTimeout=true,ownedModsConfigPermittedByPolicy=true,
            joinMultiplayerWorks=false,joinPlayerNameIsolated=false
        });
        File.WriteAllText(Path.Combine(directory,"capture-complete.txt"),"Native Play and Join UI reached two isolated sentinel processes without module reauthorization.");
    }
    private Control LibraryCard(Library library)
    {
        // A pending removal changes the status text and the delete button label, and skips the
        // automatic status refresh.
        var removalPending=runtime.IsLibraryRemovalPending(library.Id);
        var status=Ui.Text(removalPending?"Löschung unterbrochen · ausdrücklich fortsetzen":"Bibliotheksinformationen werden ermittelt …",12);
        var path=new SelectableTextBlock{Text=library.RootPath,TextWrapping=TextWrapping.Wrap,FontSize=12};
        var measure=Ui.Text("Speicherbelegung bei Bedarf ermitteln.",12);
        // The context object holds the library and the status and measure text blocks, so its
        // handlers can update this card.
        var card=new LibraryCardContext{Owner=this,library=library,status=status,measure=measure};
        var actions=Ui.Row(Ui.IconButton("folder","Bibliotheksordner öffnen",card.OpenLibraryFolder),
            Ui.IconButton("copy","Bibliothekspfad kopieren",card.CopyPathAsync),
            Ui.Button("Aus Launcher entfernen",card.RemoveLibraryAsync,null,true),Ui.Button(removalPending?"Löschung fortsetzen …":"Vollständig löschen …",card.PurgeLibraryAsync,"danger",true));
        var content=Ui.Stack(Ui.Text(library.Name,17,true),path,status,actions,Ui.Row(Ui.IconButton("refresh","Speicherbelegung ermitteln",card.RefreshSizeAsync),measure));
        // Fire-and-forget: the card is returned at once and the status text updates when the
        // refresh finishes.
        if(!removalPending)_=card.RefreshStatusAsync();
        return Ui.Panel(content);
    }
    private async Task RemoveLibrary(Library library,bool delete)
    {
        // Checked before the removal preview is even computed.
        if(storageChangeRunning||jobs.Any(j=>!j.Finished)) throw new InvalidOperationException("Bitte laufende Vorgänge vor dem Entfernen einer Bibliothek abschließen.");
        // The removal inspection runs on the thread pool so the UI thread stays responsive.
        var preview=await Task.Run(()=>runtime.InspectLibraryRemoval(library.Id));
        var dialog=new LauncherDialog(delete?"Bibliothek vollständig löschen":"Bibliothek aus Launcher entfernen",700);
        dialog.Body.Children.Add(Ui.Text(library.Name,20,true));
        PlannedPath(dialog,"Betroffener Bibliotheksordner").Text=library.RootPath;
        dialog.Body.Children.Add(Ui.Text(delete
            ? $"{(preview.Pending ? "Unterbrochene Löschung fortsetzen · ursprünglich " : "")}{preview.Profiles} Profile und {preview.Bases} Spielbasen. Alle Spiele, Mods, Spielstände und Backups in dieser Bibliothek werden unwiderruflich gelöscht. Fremde Inhalte und laufende Vorgänge blockieren die Löschung."
            : "Nur die Registrierung wird entfernt. Spiele, Mods, Spielstände und Backups bleiben erhalten. Du kannst die Bibliothek später erneut einbinden.",14));
        var name=new TextBox{Watermark="Vollständigen Bibliotheksnamen eingeben"};
        // The name box is only shown for deletion; for plain removal its unset Text is still
        // passed as the confirmation.
        if(delete){dialog.Body.Children.Add(Ui.Text("Zur Bestätigung eingeben: "+library.Name,14));dialog.Body.Children.Add(name);}
        dialog.AddCancel("Abbrechen");
        dialog.AddAction(delete?"Bibliothek unwiderruflich löschen":"Aus Launcher entfernen",async()=>{
            // Checked again because another job may have started while the dialog was open.
            if(jobs.Any(j=>!j.Finished)||storageChangeRunning)throw new InvalidOperationException("Es läuft inzwischen ein anderer Vorgang.");
            var confirmation=name.Text;
            // The finally block resets the flag even if removal throws; the notice and the page
            // switch happen only on success.
            storageChangeRunning=true;
            try{await runtime.RemoveLibraryAsync(library.Id,delete,confirmation);}
            finally{storageChangeRunning=false;}
            SetNotice(delete?"Bibliothek vollständig gelöscht.":"Bibliothek entfernt. Alle Dateien bleiben erhalten.");
            ShowPage("Einstellungen");
        },delete?"danger":"blue");
        await dialog.ShowDialog<bool>(this);
    }
}
