/*
 * Covers the rename dialog, the load screen's selection and double-click, and the title screen's
 * Resume button, each alongside the config switch that leaves the game's own behaviour. The title
 * tests use the prepare callback to shape the game folder before the run, either an empty Saves
 * folder or two saves with session.txt files, and so steer which save Resume names.
 */
using System.IO;
using Xunit;

namespace EasyKey.Tests;

public class MenuTests
{
    /// <summary>
    /// Waits twelve frames after opening the dialog before any input is sent.
    /// </summary>
    private const string Rename = "open rename\nframes 12\n";

    [Fact]
    public void TheRenameDialogIsReadyToTypeAndEnterConfirms()
    {
        // Enter confirms the typed name and closes the dialog, so pause is the only screen left.
        var output = HostRun.Run(Rename + "type Winterhold\ntap Return\nframes 3\nshow screens\n");
        Assert.Contains("[game] rename confirmed with 'Winterhold'", output);
        Assert.Contains("[show] screens: pause\n", output);

        // With the name empty, Enter does not confirm and typing goes on in the field.
        var empty = HostRun.Run(Rename + "tap Backspace 1\ntap Return 1\nframes 30\ntype Ash\ntap Return 1\nframes 3\n");
        Assert.Equal(1, HostRun.Count(empty, "confirmed with"));
        Assert.Contains("[game] rename confirmed with 'Ash'", empty);

        // With the switch off, or with a controller reported, typing never reaches the field,
        // which keeps its starting name.
        var off = HostRun.Run(Rename + "type Winterhold\nshow field\n", "EnhancedDialogEnabled = false\n");
        Assert.Contains("[show] field: 'New Settlement'", off);
        var controller = HostRun.Run("game controller\n" + Rename + "type Winterhold\nshow field\n");
        Assert.Contains("[show] field: 'New Settlement'", controller);
    }

    [Fact]
    public void EscapeOnTheFieldClosesTheDialogOnce()
    {
        var output = HostRun.Run(Rename + "tap Escape 1\nframes 2\nshow screens\n");
        Assert.Contains("[game] rename closed\n", output);
        Assert.Contains("[show] screens: pause\n", output);
    }

    private const string Load = "open load\nframes 1\npoint save hilltop\n";

    [Fact]
    public void TheLoadScreenKeepsTheSelectedSaveAndLoadsOnADoubleClick()
    {
        // After the slow clicks, pointing at Load must find the button. The two clicks one frame
        // apart then load hilltop, so the loading line is counted exactly once.
        var output = HostRun.Run(Load + "tap Mouse0 1\nframes 40\ntap Mouse0 1\nframes 2\nshow selected\npoint Load\nshow screens\n"
            + "point save hilltop\ntap Mouse0 1\nframes 1\ntap Mouse0 1\nframes 3\n");
        // Clicks 0.6 s apart load nothing, and the second keeps the save selected with Load showing.
        Assert.Equal(1, HostRun.Count(output, "[game] loading save 'hilltop'"));
        Assert.DoesNotContain("no UI object or label 'Load'", output);

        // With the switch off, even quick clicks load nothing, and no Load button is left showing.
        var off = HostRun.Run(Load + "tap Mouse0 1\nframes 1\ntap Mouse0 1\nframes 3\npoint Load\n", "LoadScreenEnabled = false\n");
        Assert.DoesNotContain("loading save", off);
        Assert.Contains("no UI object or label 'Load' shows", off);
    }

    [Fact]
    public void ReturnOnTheSelectedSaveKeepsItSelected()
    {
        // The brackets mark hilltop as the save still selected after Return.
        var output = HostRun.Run(Load + "tap Mouse0 1\nframes 40\ntap Return 1\nframes 2\nshow load\n");
        Assert.Contains("friends, [hilltop], riverside, riverside-backup; Load button shown", output);
    }

    [Fact]
    public void TheResumeButtonNamesAndLoadsTheNewestLoadableSave()
    {
        // The extra Resume button and its note raise the panel from 200 to 300. Of the two clicks,
        // only one loading line results.
        var output = HostRun.Run("open title\nframes 2\nshow title\npoint Resume\ntap Mouse0 1\nframes 1\ntap Mouse0 1\nframes 1\n");
        // Newer saves that are a backup, a campaign, another player's or corrupted are passed over.
        Assert.Contains("'Camp by the river' | ButtonResume 'Resume' | ButtonPlay 'Play' | ButtonSettings 'Settings' | ButtonQuit 'Quit'; panel 300 high", output);
        Assert.Equal(1, HostRun.Count(output, "[game] loading save 'riverside' (skipLastSession=True, LocalGame)"));

        // An empty Saves folder gives no save to resume, so the title keeps only its three
        // buttons.
        var none = HostRun.Run("open title\nframes 2\nshow title\n", prepare: game => Directory.CreateDirectory(Path.Combine(game, "Saves")));
        Assert.Contains("[show] title: ButtonPlay 'Play' | ButtonSettings 'Settings' | ButtonQuit 'Quit'; panel 200 high", none);
        var off = HostRun.Run("open title\nframes 2\nshow title\n", "ResumeButtonEnabled = false\n");
        Assert.Contains("[show] title: ButtonPlay 'Play' | ButtonSettings 'Settings' | ButtonQuit 'Quit'; panel 200 high", off);
    }

    [Fact]
    public void ATieKeepsTheFirstSaveAndTheNoteFallsBackToTheSessionName()
    {
        // Both saves share the same saved value, so the tie keeps a-first. Its alias file holds
        // only blanks, so the note shows the session name First.
        var output = HostRun.Run("open title\nframes 2\nshow title\n", prepare: game =>
        {
            foreach (var (id, name) in new[] { ("a-first", "First"), ("b-second", "Second") })
            {
                Directory.CreateDirectory(Path.Combine(game, "Saves", id));
                File.WriteAllText(Path.Combine(game, "Saves", id, "session.txt"), $"name = {name}\nsaved = 2026-03-01\n");
            }
            File.WriteAllText(Path.Combine(game, "Saves", "a-first", "alias"), "  \n");
        });
        Assert.Contains("[show] title: ResumeNote 'First'", output);
    }
}
