/*
 * Checks profile backups in two ways: directly through the runtime's backup, restore and delete
 * calls, and as a user reaches them on the Backups page, through a row menu and the profile's
 * backup dialog. ProfileFixture provides the runtime, the profiles, their roots and the window
 * helpers Click, Dialog, Until and Shows, imported statically. Going by the assertions, each
 * profile's UserData starts with Saves/Kolonie.rws containing "save" and with
 * Config/ModsConfig.xml. Refused restores are checked to leave both UserData and the backup list
 * unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;

using static Telsatec.RimWorld.Tests.ProfileFixture;

namespace Telsatec.RimWorld.Tests;

public sealed class BackupJobsTests : IDisposable
{
    /// <summary>
    /// A fresh fixture for each test; Dispose hands cleanup to it.
    /// </summary>
    readonly ProfileFixture f = new();
    public void Dispose() => f.Dispose();
    string Save(Profile p) => Path.Combine(f.Root(p), "UserData", "Saves", "Kolonie.rws");

    [Fact] // 56, 57: "Sicherung erstellen" (BackupAsync) and the lists (ListBackups)
    public async Task Backup_HoldsUserDataAndInventoryAndRotatesOnlyAutomaticOnes()
    {
        var p = await f.Profile("A");
        // Keeps one automatic backup, while manual backups stay until deleted.
        f.Runtime.SaveProfileSettings(p, p.Name, new BackupPolicy { AutomaticEnabled = true, AutomaticRetentionCount = 1, KeepManualUntilDeleted = true });
        var manual = await f.Runtime.BackupAsync(p);
        await f.Runtime.BackupAsync(p, true);
        // This second automatic backup pushes the first one out, so the list holds only this one
        // and the manual backup, newest first.
        var automatic = await f.Runtime.BackupAsync(p, true);
        // An unfinished ".next" folder under Backups must not show up as a backup.
        Directory.CreateDirectory(Path.Combine(f.Root(p), "Backups", "half.next"));
        Assert.Equal([automatic.Id, manual.Id], f.Runtime.ListBackups(p).Select(b => b.Id));
        // Index 1 is the manual backup, given the newest-first order asserted above.
        var folder = f.Runtime.ListBackups(p)[1].Path;
        Assert.Equal("save", File.ReadAllText(Path.Combine(folder, "UserData", "Saves", "Kolonie.rws")));
        // files.json lists paths with '/', as RestoreAsync and "Inhalt prüfen" read them.
        Assert.Equal(["Config/ModsConfig.xml", "Saves/Kolonie.rws"], AtomicJson.Read<List<BackupFileEntry>>(Path.Combine(folder, "files.json")).Select(q => q.Path).Order(StringComparer.Ordinal));
    }

    [Fact] // 58: "Diese Sicherung wiederherstellen …", "Wiederherstellen"
    public async Task Restore_SavesTheCurrentStateFirstThenReplacesUserData()
    {
        var p = await f.Profile("A");
        var backup = await f.Runtime.BackupAsync(p);
        File.WriteAllText(Save(p), "later");
        Write(Path.Combine(f.Root(p), "UserData", "Saves", "Neu.rws"), "new");
        // Restoring with confirmation first backs up the current state. It then replaces UserData
        // as a whole, so Neu.rws, absent from the backup, disappears.
        await f.Runtime.RestoreAsync(p, backup.Path, true);
        Assert.Equal(("save", false), (File.ReadAllText(Save(p)), File.Exists(Path.Combine(f.Root(p), "UserData", "Saves", "Neu.rws"))));
        // The rescue is the only backup besides the restored one, and it holds the "later" state.
        var rescue = f.Runtime.ListBackups(p).Single(b => b.Id != backup.Id);
        Assert.Equal("later", File.ReadAllText(Path.Combine(rescue.Path, "UserData", "Saves", "Kolonie.rws")));
    }

    [Fact] // 58: what RestoreAsync refuses leaves UserData and the backup list as they are
    public async Task Restore_RefusesUnconfirmedForeignOrAlteredBackups()
    {
        var p = await f.Profile("A"); var other = await f.Profile("B");
        var backup = await f.Runtime.BackupAsync(p); var foreign = await f.Runtime.BackupAsync(other);
        File.WriteAllText(Save(p), "current");
        Assert.Equal("ConfirmationRequired", await Code(() => f.Runtime.RestoreAsync(p, backup.Path, false)));
        Assert.Equal("BackupForeignProfile", await Code(() => f.Runtime.RestoreAsync(p, foreign.Path, true)));
        // An extra file makes the UserData contents differ from the backup's inventory. Appending
        // a byte instead keeps the file list but changes the content, which yields a different
        // code.
        var extra = Path.Combine(backup.Path, "UserData", "extra.txt"); File.WriteAllText(extra, "x");
        Assert.Equal("BackupInventoryMismatch", await Code(() => f.Runtime.RestoreAsync(p, backup.Path, true)));
        File.Delete(extra); File.AppendAllText(Path.Combine(backup.Path, "UserData", "Saves", "Kolonie.rws"), "!");
        Assert.Equal("BackupCorrupt", await Code(() => f.Runtime.RestoreAsync(p, backup.Path, true)));
        // No refused attempt made a rescue backup or touched UserData.
        Assert.Equal(("current", 1), (File.ReadAllText(Save(p)), f.Runtime.ListBackups(p).Count));
    }

    [Fact] // 58: a restore that stopped while copying, or between removing UserData and moving the copy in
    public async Task Restore_RunsAfterAnInterruptedRestore()
    {
        var p = await f.Profile("A");
        var backup = await f.Runtime.BackupAsync(p);
        var userData = Path.Combine(f.Root(p), "UserData"); var staging = Path.Combine(f.Root(p), "UserData.restore.next");
        // A leftover staging folder stands for a restore that stopped while copying; the next
        // restore must clear it rather than merge half.rws in.
        Write(Path.Combine(staging, "Saves", "half.rws"), "half");
        await f.Runtime.RestoreAsync(p, backup.Path, true);
        Assert.Equal((false, false), (Directory.Exists(staging), File.Exists(Path.Combine(userData, "Saves", "half.rws"))));
        // Moving UserData into staging stands for a stop after the old UserData was removed and
        // before the copy was moved in.
        Directory.Move(userData, staging);
        await f.Runtime.RestoreAsync(p, backup.Path, true);
        Assert.Equal(("save", false), (File.ReadAllText(Save(p)), Directory.Exists(staging)));
    }

    [Fact] // RestoreTemplateBackupAsync: a failure once the copy is staged leaves no staging folder behind
    public async Task RestoreTemplateBackup_FailingAfterStagingDoesNotBlockTheNextAttempt()
    {
        var p = await f.Profile("A");
        var backup = await f.Runtime.BackupAsync(p);
        var files = Path.Combine(backup.Path, "files.json");
        // Rewrites files.json with the entries under the property names Path, Sha256 and
        // SizeBytes.
        AtomicJson.Write(files, AtomicJson.Read<List<BackupFileEntry>>(files).Select(q => new { q.Path, Sha256 = q.ShaHex, SizeBytes = q.Length }));
        // The backup of the current UserData, taken after staging, has no UserData to copy.
        Directory.Delete(Path.Combine(f.Root(p), "UserData"), true);
        var first = await Assert.ThrowsAnyAsync<IOException>(() => f.Runtime.RestoreTemplateBackupAsync(p, backup.Path, true, default));
        Assert.False(Directory.Exists(Path.Combine(f.Root(p), "UserData.restore-next")));
        // The second attempt fails the same way, rather than on a staging folder left over from
        // the first attempt.
        Assert.Equal(first.GetType(), (await Assert.ThrowsAnyAsync<IOException>(() => f.Runtime.RestoreTemplateBackupAsync(p, backup.Path, true, default))).GetType());
    }

    [Fact] // 59: "Sicherung löschen …"
    public async Task DeleteBackup_NeedsConfirmationAndRemovesOnlyThatBackup()
    {
        var p = await f.Profile("A");
        var first = await f.Runtime.BackupAsync(p); var second = await f.Runtime.BackupAsync(p);
        // Without confirmation nothing is deleted; the confirmed call then removes only the first
        // backup.
        Assert.Equal("ConfirmationRequired", Assert.Throws<RuntimeException>(() => f.Runtime.DeleteBackup(p, first.Id, false)).Code);
        f.Runtime.DeleteBackup(p, first.Id, true);
        Assert.Equal([second.Id], f.Runtime.ListBackups(p).Select(b => b.Id));
    }

    /// <summary>
    /// A row is found through the "Sicherung verwalten" button whose nearest Grid ancestor contains
    /// a text block with the profile's name.
    /// </summary>
    static Button? RowMenu(Visual window, string profile) => window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => ToolTip.GetTip(b) as string == "Sicherung verwalten" && b.GetVisualAncestors().OfType<Grid>().First().GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == profile));
    static async Task PickRowMenu(Window window, string profile, string header)
    {
        await Until(() => RowMenu(window, profile) is not null);
        Click(RowMenu(window, profile)!);
        MenuItem? item = null;
        // The menu opens in the window's overlay layer, not under the button, and its item is
        // clicked by raising the Click event directly.
        await Until(() => (item = OverlayLayer.GetOverlayLayer(window)?.GetVisualDescendants().OfType<MenuItem>().FirstOrDefault(i => (string?)i.Header == header)) is not null);
        item!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }
    /// <summary>
    /// Counts the buttons whose content is a text block with this label, for example one "Inhalt
    /// prüfen" button per backup row.
    /// </summary>
    static int Count(Visual root, string label) => root.GetVisualDescendants().OfType<Button>().Count(b => b.Content is TextBlock t && t.Text == label);

    [AvaloniaFact] // 56–61 the way a user goes: the Backups page, its row menu, the profile's backup dialog
    public async Task BackupsPageAndDialog_WorkAsAUserReachesThem()
    {
        var p = await f.Profile("Kolonie"); var other = await f.Profile("Zweite");
        await f.Runtime.BackupAsync(p); await f.Runtime.BackupAsync(other);
        var window = await f.Window();
        try
        {
            await Click(window, "Backups", "nav");
            // Each of the two profiles already has one backup, so the page starts at two; creating
            // one brings it to three.
            await Until(() => Shows(window, "2 Sicherungen") && Shows(window, "Zweite"));
            await Click(window, "Sicherung erstellen");
            await Click(await Dialog(window, "Sicherung erstellen"), "Sicherung erstellen");
            await Until(() => Shows(window, "3 Sicherungen"));

            await PickRowMenu(window, "Kolonie", "Sicherungen des Profils öffnen");
            var dialog = await Dialog(window, "Sicherungen · Kolonie");
            var rows = Count(dialog, "Inhalt prüfen");
            await Click(dialog, "Sicherung erstellen");
            await Until(() => Count(dialog, "Inhalt prüfen") == rows + 1);
            await Click(dialog, "Inhalt prüfen");
            var content = await Dialog(window, "Inhalt prüfen");
            Assert.True(Shows(content, "UserData/Saves/Kolonie.rws"));
            await Click(content, "Schließen");
            await Click(dialog, "Diagnose prüfen …");
            var diagnosis = await Dialog(window, "Diagnose prüfen");
            Assert.True(Shows(diagnosis, "Auswertung: vollständig · 0 Desyncs"));
            await Click(diagnosis, "Schließen");

            File.WriteAllText(Save(p), "later");
            await Click(dialog, "Wiederherstellen");
            await Click(await Dialog(window, "UserData wiederherstellen"), "Wiederherstellen");
            await Until(() => File.ReadAllText(Save(p)) == "save");
            var backups = f.Runtime.ListBackups(p).Count;
            // Deletes the last row in the dialog, confirmed through the separate "Sicherung
            // löschen" dialog.
            Click(dialog.GetVisualDescendants().OfType<Button>().Last(b => ToolTip.GetTip(b) as string == "Sicherung löschen"));
            await Click(await Dialog(window, "Sicherung löschen"), "Sicherung löschen");
            await Until(() => f.Runtime.ListBackups(p).Count == backups - 1);
            await Click(dialog, "Schließen");

            await Click(window, "Backups", "nav");
            backups = f.Runtime.ListBackups(other).Count;
            // The same deletion is also reachable from the page's row menu without opening the
            // profile dialog.
            await PickRowMenu(window, "Zweite", "Sicherung löschen …");
            await Click(await Dialog(window, "Sicherung löschen"), "Sicherung löschen");
            await Until(() => f.Runtime.ListBackups(other).Count == backups - 1);
        }
        finally { window.Close(); }
    }
}
