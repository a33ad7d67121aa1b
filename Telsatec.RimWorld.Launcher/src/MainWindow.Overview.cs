/*
 * Builds three launcher pages as Avalonia controls in code: the home overview, the Modpacks list
 * and the detail page for one profile. The overview sorts profiles by the start time of the first
 * session `ListSessions` returns for each. It then features up to two profiles, non-vanilla ones
 * first, and shows up to four as thumbnail cards. Card text comes from the profile, a readable
 * installed-modpack.json, the catalog and the Game/Mods folder. The list and detail pages pass
 * their event handling to `CatalogSearchState` and `ProfileDetailState`, which hold a reference
 * back to this window. `ShowProfile` sets `selectedProfile` and `selectedPage`, refreshes the
 * navigation highlight and replaces `page.Content`.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each call rebuilds the home page from current state, so the profiles, sessions and job
    /// counts shown are read at the time of the call.
    /// </summary>
    private Control Overview()
    {
        var content=Ui.Stack();content.Spacing=10;
        var heading=Ui.Stack(Ui.Text("Willkommen zurück!",27,true),Ui.Text("Zeit für eine neue Geschichte.",13,false));
        heading.Spacing=7;heading.Height=80;heading.VerticalAlignment=VerticalAlignment.Center;content.Children.Add(heading);
        if(lastUpdateCheck is {} checkedAt)content.Children.Add(Ui.Text($"Zuletzt auf Updates geprüft: {checkedAt:dd.MM. HH:mm}",12,false));
        // Profiles with no session sort as `DateTimeOffset.MinValue`, so they come after every
        // profile that has one.
        var recentProfiles=runtime.ListProfiles().OrderByDescending(profile=>runtime.ListSessions(profile).FirstOrDefault()?.StartedUtc??DateTimeOffset.MinValue).ToList();
        if(recentProfiles.Count==0)
        {
            content.Children.Add(Ui.Empty("Deine erste Kolonie beginnt hier","Installiere RimWorld und wähle ein Modpack. Jede Kolonie bekommt ihr eigenes Spiel, ihre Mods und ihre Spielstände.",Ui.Row(Ui.Button("RimWorld installieren",()=>ShowPage("Installationen"),"blue"),Ui.Button("Modpacks entdecken",()=>ShowPage("Modpacks")))));
        }
        else
        {
            // `OrderBy` is stable and gives vanilla profiles key 1, so non-vanilla profiles move
            // ahead and each group keeps its recency order. For example, [vanilla A, pack B,
            // vanilla C] becomes [B, A, C], and B and A are featured.
            var featured=recentProfiles.OrderBy(profile=>profile.Type=="vanilla"?1:0).Take(2).ToList();
            // With only one profile, a single expanded card is shown without the responsive pair.
            content.Children.Add(featured.Count==2?new ResponsivePair(FeaturedProfileCard(featured[0],true),FeaturedProfileCard(featured[1],false),1.42):FeaturedProfileCard(featured[0],true));
            content.Children.Add(Ui.Split(Ui.Text("Zuletzt gespielt",19,true),Ui.Button("Alle Modpacks",()=>ShowPage("Modpacks"),"ghost")));
            // There is one star column per card, capped at four. Three profiles give "*,*,*", so
            // the cards share the width equally.
            var row=new Grid{ColumnSpacing=14,ColumnDefinitions=new ColumnDefinitions(string.Join(',',Enumerable.Repeat("*",Math.Min(recentProfiles.Count,4))))};
            // The loop uses the same cap of four as the column definitions, so every card gets its
            // own column.
            for(var index=0;index<Math.Min(recentProfiles.Count,4);index++){var card=RecentProfileCard(recentProfiles[index]);Grid.SetColumn(card,index);row.Children.Add(card);}
            content.Children.Add(row);
        }
        // When background work is not allowed, this notice replaces the job count, whatever jobs
        // are still running.
        var footerSummary=startupUpdate.AllowsBackgroundWork
            ? jobs.Any(job=>!job.Finished)?$"{jobs.Count(job=>!job.Finished)} Vorgänge im Hintergrund":"Alles bereit für deine nächste Geschichte"
            : "Automatische Updates warten auf den Launcher";
        var footer=Ui.Row(Ui.Icon("download"),Ui.Text(footerSummary,12,false));
        content.Children.Add(Ui.Split(footer,Ui.Button("Aktualisierungen prüfen",async()=>
        {
            // The same button refreshes the catalog when background work is allowed and otherwise
            // checks for a launcher update.
            if(startupUpdate.AllowsBackgroundWork)await RefreshCatalog();else await CheckLauncherUpdate(false);
        },"ghost")));
        return Ui.Scroll(content);
    }
    /// <summary>
    /// Uses the profile's preview artwork key if one is recorded and "planet-fallback" otherwise.
    /// The icon choice below compares this key with "colony-arctic".
    /// </summary>
    private string ProfileFallback(Profile profile)=>previewArtwork.GetValueOrDefault(profile.Id,"planet-fallback");
    /// <summary>The profile's installed-modpack.json, read up to maximumBytes (8 MiB unless given); null when it is missing or cannot be read.</summary>
    private ModpackRelease? InstalledModpack(Profile profile,long maximumBytes=8388608L)
    {
        var path=Path.Combine(runtime.GetProfileRoot(profile),"installed-modpack.json");
        // Only IO and JSON errors become null; any other exception from the read reaches the
        // caller.
        try{return File.Exists(path)?AtomicJson.Read<ModpackRelease>(path,maximumBytes):null;}
        catch(Exception ex) when(ex is IOException or System.Text.Json.JsonException){return null;}
    }
    private int ProfileModCount(Profile profile)
    {
        // A readable recorded modpack install wins over the folder count.
        if(InstalledModpack(profile) is {} pack)return pack.Mods.Count;
        // Counts only the top-level folders in Game/Mods, and gives 0 when that folder does not
        // exist.
        var modsRoot=Path.Combine(runtime.GetProfileRoot(profile),"Game","Mods");return Directory.Exists(modsRoot)?Directory.EnumerateDirectories(modsRoot).Count():0;
    }
    /// <summary>
    /// A non-empty catalog description for the bound pack comes first, and `catalog` may be null.
    /// Otherwise a fixed text is chosen by whether the profile is vanilla.
    /// </summary>
    private string ProfileDescription(Profile profile)=>catalog?.Modpacks.FirstOrDefault(pack=>pack.PackId==profile.ModBinding.PackId)?.Description is {Length:>0} description ? description : profile.Type=="vanilla"?"Eine neue Welt, deine Geschichte. Spiele RimWorld mit eigener Konfiguration und unabhängigen Spielständen.":"Deine unabhängige Kolonie. Spiel, Mods und Spielstände bleiben vollständig von anderen Profilen getrennt.";
    /// <summary>
    /// Returns a lone play button, or a play and join pair for multiplayer profiles. The inner
    /// corners are squared so the pair reads as one split button. Both buttons get the same
    /// `IsPlayable` result.
    /// </summary>
    private Control PlayControls(Profile profile)
    {
        var play=Ui.Button(Ui.Row(Ui.Icon("play"),Ui.Text("Spielen",15,true)),async()=>await Play(profile),"primary",IsPlayable(profile));play.MinWidth=112;AlignLaunchAction(play);
        if(!HasMultiplayer(profile))return play;
        play.CornerRadius=new CornerRadius(5,0,0,5);
        var join=Ui.Button(Ui.Text("Beitreten ▼",15,true),async()=>await Join(profile),"primary",IsPlayable(profile));join.CornerRadius=new CornerRadius(0,5,5,0);AlignLaunchAction(join);ToolTip.SetTip(join,"Multiplayer beitreten");
        var combined=Ui.Row(play,join);combined.Spacing=0;return combined;
    }
    /// <summary>
    /// Gives play and join the same fixed height and padding, so the joined pair lines up with the
    /// other action buttons.
    /// </summary>
    private static void AlignLaunchAction(Button button)
    {
        button.Height=38;
        button.Padding=new Thickness(11,7);
        button.VerticalAlignment=VerticalAlignment.Center;
        button.VerticalContentAlignment=VerticalAlignment.Center;
        button.HorizontalContentAlignment=HorizontalAlignment.Center;
    }
    /// <summary>
    /// The expanded variant has a larger title, three description lines instead of two and an extra
    /// button that opens the profile on tab 1 (Mods).
    /// </summary>
    private Control FeaturedProfileCard(Profile profile,bool expanded)
    {
        var border=Ui.Hero("","",238,ProfileFallback(profile));
        ApplyProfileArtwork(border,profile,false);
        // The readability overlay goes into the hero grid before the text, so it draws beneath the
        // text. Because it is not hit-testable, clicks reach the controls above it.
        var content=(Grid)border.Child!;content.Children.Add(new Border{Background=LauncherTheme.CardReadability,IsHitTestVisible=false,Focusable=false});
        var copy=new Grid{Margin=new Thickness(18),RowDefinitions=new RowDefinitions("Auto,*,Auto")};
        // A multiplayer icon takes precedence; after that, the arctic fallback artwork selects the
        // snow icon, and every other case gets the shield.
        var icon=Ui.Icon(HasMultiplayer(profile)?"people":ProfileFallback(profile)=="colony-arctic"?"snow":"shield");icon.Width=40;icon.Height=40;
        // Each card reads the mod count again, which may parse installed-modpack.json again.
        var badges=new WrapPanel{Orientation=Orientation.Horizontal};foreach(var text in new[]{"RimWorld "+profile.GameLine,ProfileModCount(profile)+" Mods",ProfileRelease(profile)}){var badge=Ui.Badge(text);badge.Margin=new Thickness(0,6,7,0);badges.Children.Add(badge);}
        var namedColumn=Ui.Stack(Ui.Text(profile.Name,expanded?26:23,true),badges);namedColumn.Spacing=0;
        copy.Children.Add(Ui.Row(icon,namedColumn));
        var description=Ui.Text(ProfileDescription(profile),13,false);description.Foreground=LauncherTheme.Text;description.LineHeight=20;description.MaxLines=expanded?3:2;description.TextTrimming=TextTrimming.CharacterEllipsis;description.VerticalAlignment=VerticalAlignment.Center;Grid.SetRow(description,1);copy.Children.Add(description);
        var actions=Ui.Row(PlayControls(profile),Ui.Button("Details",()=>ShowProfile(profile)));if(expanded)actions.Children.Add(Ui.Button("Mods anzeigen",()=>ShowProfile(profile,1)));Grid.SetRow(actions,2);copy.Children.Add(actions);content.Children.Add(copy);return border;
    }
    /// <summary>
    /// The whole thumbnail is one button that opens the profile's detail page on its first tab.
    /// </summary>
    private Control RecentProfileCard(Profile profile)
    {
        var artwork=Ui.Hero("","",60,ProfileFallback(profile));artwork.BorderThickness=new Thickness(0);artwork.CornerRadius=new CornerRadius(0);ApplyProfileArtwork(artwork,profile,false);
        var name=Ui.Text(profile.Name,13,true);name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;
        // Shows the start time of the first listed session in local time, or a not-yet-played note
        // when the profile has no sessions.
        var latestSession=runtime.ListSessions(profile).FirstOrDefault();var playedAt=latestSession is null?"Noch nicht gespielt":latestSession.StartedUtc.ToLocalTime().ToString("dd.MM. · HH:mm");
        var details=Ui.Stack(name,Ui.Text(playedAt,11,false));details.Spacing=3;details.Margin=new Thickness(10,8);
        var grid=new Grid{RowDefinitions=new RowDefinitions("Auto,Auto")};grid.Children.Add(artwork);Grid.SetRow(details,1);grid.Children.Add(details);
        var thumbnail=new Border{Child=grid,CornerRadius=new CornerRadius(6),ClipToBounds=true,Background=LauncherTheme.Surface};
        var button=Ui.Button(thumbnail,()=>ShowProfile(profile),"thumbnail");button.HorizontalAlignment=HorizontalAlignment.Stretch;return button;
    }
    /// <summary>
    /// Adds a fixed width and right and bottom margins to the collapsed featured card, so adjacent
    /// cards keep 16 pixels between them.
    /// </summary>
    private Control ProfileCard(Profile profile){var card=FeaturedProfileCard(profile,false);card.Width=390;card.Margin=new Thickness(0,0,16,16);return card;}
    private Control Modpacks()
    {
        var stack=Ui.Stack(Ui.Header("Modpacks","Installierte Modpacks sind eigenständige Spielprofile."));
        var search=new TextBox{Watermark="Profile und Modpacks suchen",Text=query,Width=300};
        var filter=new ComboBox{ItemsSource=new[]{"Alle","Offiziell","Persönlich","Vanilla","Lokal"},SelectedItem=profileFilter,MinWidth=150};
        // The view state owns the search box, the filter and the results stack, and its handlers
        // rebuild the results from `query` and `profileFilter`.
        var view=new CatalogSearchState{Owner=this,search=search,filter=filter,results=Ui.Stack()};
        // Every keystroke stores the query and rebuilds the results list; a cleared filter
        // selection falls back to "Alle".
        search.TextChanged+=view.OnSearchChanged;
        filter.SelectionChanged+=view.OnFilterChanged;
        stack.Children.Add(Ui.Split(Ui.Row(search,filter),Ui.Button("Vanilla-Profil erstellen",view.CreateVanillaAsync)));
        // The initial `Refresh` fills the results before the first keystroke or filter change.
        stack.Children.Add(view.results);view.Refresh();return Ui.Scroll(stack);
    }
    /// <summary>
    /// `selectedTab` picks the tab that opens first; 0 is Übersicht.
    /// </summary>
    private void ShowProfile(Profile profile,int selectedTab=0)
    {
        selectedProfile=profile;selectedPage="Modpacks";
        // Personal settings are observed for every tab except index 5, the Spieleinstellungen tab,
        // which reads them itself. The tab waits for this read, as both take the profile lock.
        if(selectedTab!=5)personalSettingsObservation=ObservePersonalSettings(profile);
        // The detail page counts as the Modpacks page, so only that navigation entry stays
        // highlighted.
        foreach(var (key,button)in navigation)button.Classes.Set("selected",key==selectedPage);
        var content=Ui.Stack();content.Spacing=0;
        var hero=Ui.Hero("","",234,ProfileFallback(profile));ApplyProfileArtwork(hero,profile,true);
        var menu=new ContextMenu();
        // The click lambda does nothing itself; `details.OpenMenu`, attached next, opens the
        // context menu.
        var more=Ui.Button(Ui.Icon("more"),()=>{});ToolTip.SetTip(more,"Weitere Profilaktionen");more.ContextMenu=menu;
        var details=new ProfileDetailState{window=this,menu=menu,profile=profile,more=more};more.Click+=details.OpenMenu;
        // Menu actions run through Guard, so a failure becomes a notice.
        details.AddMenuItem("Profilordner öffnen",details.OpenProfileFolder);details.AddMenuItem("Sicherungen verwalten",details.ShowBackupsAsync);details.AddMenuItem("Diagnosepaket erstellen",details.ShowDiagnosticsAsync);details.AddMenuItem("Pfadlängen prüfen",details.ShowPathCheckAsync);details.AddMenuItem("Deinstallieren · UserData behalten",details.RemoveProfileAsync);details.AddMenuItem("Vollständig löschen …",details.RemoveProfileWithFilesAsync);
        var copy=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto"),Margin=new Thickness(24,14,24,22)};
        // Back clears the selected profile and returns to the Modpacks list.
        var back=Ui.Button(Ui.Row(Ui.Icon("back"),Ui.Text("Modpacks",12,false)),details.ShowModpacksPage,"ghost");back.HorizontalAlignment=HorizontalAlignment.Left;back.Padding=new Thickness(0,3);copy.Children.Add(back);
        // Uses the same icon rule as the featured cards, so a profile shows the same icon on both
        // pages.
        var heroIcon=Ui.Icon(HasMultiplayer(profile)?"people":ProfileFallback(profile)=="colony-arctic"?"snow":"shield");heroIcon.Width=48;heroIcon.Height=48;
        var heading=Ui.Stack(Ui.Text(profile.Name,33,true),Ui.Row(Ui.Badge(ProfileRelease(profile)),Ui.Badge(ProfileType(profile)),Ui.Badge("RimWorld "+profile.GameLine)));heading.Spacing=9;
        var heroRow=Ui.Row(heroIcon,heading);heroRow.Spacing=16;Grid.SetRow(heroRow,1);copy.Children.Add(heroRow);
        var actions=Ui.Row(PlayControls(profile),Ui.Button("Eigene Kopie erstellen",details.CloneProfileAsync),more);Grid.SetRow(actions,2);copy.Children.Add(actions);
        ((Grid)hero.Child!).Children.Add(copy);content.Children.Add(hero);
        // The tab order fixes the indexes that callers pass as selectedTab. 1 is Mods, used by
        // "Mods anzeigen", 2 is Vorlagen, and 5 is Spieleinstellungen, checked above. Inserting or
        // reordering tabs shifts them.
        var tabs=Ui.Tabs([
            ("Übersicht",details.CreateProfileOverviewPage),
            ($"Mods ({ProfileModCount(profile)})",details.CreateProfileModsPage),
            ("Vorlagen",details.CreateTemplateBrowserPage),
            ("Spielstände",details.CreateProfileSavesPage),
            ("Sitzungen",details.CreateProfileSessionsPage),
            ("Spieleinstellungen",details.CreateProfileGameSettingsPage),
            ("Einstellungen",details.CreateProfileSettingsPage)],selectedTab,null);
        content.Children.Add(tabs);
        // Replaces the whole page content, so nothing from the previously shown page stays on
        // screen.
        page.Content=Ui.Scroll(content);
    }
}
