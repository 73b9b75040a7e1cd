/*
 * Runs scripted game sessions through HostRun for the inventory and chest screens, and checks the
 * printed lines. The tests cover dropping with and without the modifier, the item menu opened by a
 * key over a filled slot, and its Move, Drop and count-dialog entries. Each test builds one script
 * from the helpers below and asserts on substrings of the single output string. The place of each
 * "show" step therefore decides which state an assertion sees.
 */
using Xunit;

namespace EasyKey.Tests;

public class InventoryTests
{
    /// <summary>
    /// Spawns, waits two frames, opens the named screen and waits one more frame before the given
    /// steps. The optional config text is handed on to HostRun.Run with the script.
    /// </summary>
    private static string On(string screen, string then, string config = null)
        => HostRun.Run($"spawn\nframes 2\nopen {screen}\nframes 1\n{then}", config);

    /// <summary>
    /// Mouse2 is the default menu key, as the loader test's config check shows. The frame after the
    /// tap lets the menu exist before the next step.
    /// </summary>
    private const string MenuOnSlot0 = "point inventory slot 0\ntap Mouse2\nframes 1\n";
    private const string MenuOnSlot1 = "point inventory slot 1\ntap Mouse2\nframes 1\n";

    /// <summary>
    /// Points at a menu entry or button by its label and left-clicks it. The two frames let the
    /// click's action finish before any later show.
    /// </summary>
    private static string Click(string label) => $"point {label}\ntap Mouse0\nframes 2\n";

    [Fact]
    public void DropAllDropsEveryStackOfTheItemOnlyWithTheModifier()
    {
        // Slots keep their places after a drop. After the modifier drop clears all three wood
        // stacks from slot 0 onward, slot 2 is still the stone stack, and the plain Q takes away
        // only that stack.
        var output = On("inventory", "point inventory slot 0\ndown LeftControl\ntap Q\nup LeftControl\nframes 1\nshow inventory\nshow ground\n"
            + "point inventory slot 2\ntap Q\nshow inventory\n");
        Assert.Contains("[show] inventory: stone x10, axe x1, hammer x1\n", output);
        Assert.Contains("[show] ground: wood x20, wood x15, wood x5\n", output);
        // Without the modifier the drop key drops the one stack.
        Assert.Contains("[show] inventory: axe x1, hammer x1\n", output);
    }

    [Fact]
    public void TheMenuOpensBesideTheCursorOnAFilledSlotAndClosesWhenItShould()
    {
        // Slot 7 is empty, so the first show reads closed. Slot 4 holds the single axe, so its
        // menu has no Drop some entry. The mouse step clicks at a point away from the menu.
        var output = On("inventory", "point inventory slot 7\ntap Mouse2\nframes 1\nshow menu\n" + MenuOnSlot0 + "show menu\n"
            + "mouse 1800 100\ntap Mouse0\nframes 1\nshow menu\n" + MenuOnSlot0 + "tap Q\nframes 1\nshow menu\n"
            + "point inventory slot 4\ntap Mouse2\nframes 1\nshow menu\ntap Escape\nframes 1\nshow menu\n");
        Assert.Contains("[show] menu: closed\n[show] menu: Drop | Drop all | Drop some… at (140, ", output);
        // A click outside closes it; so do its slot emptying and its screen closing.
        Assert.Equal(4, HostRun.Count(output, "[show] menu: closed"));
        // One item only: no "some" entry.
        Assert.Contains("[show] menu: Drop | Drop all at ", output);
    }

    [Fact]
    public void TheModifierTheRightClickTriggerAndTheSwitchDecideWhetherItOpens()
    {
        // With MenuTriggerModifier set, Mouse2 alone leaves the menu closed, and the menu opens
        // only while LeftControl is held.
        var modifier = On("inventory", MenuOnSlot0 + "show menu\ndown LeftControl\n" + MenuOnSlot0 + "up LeftControl\nshow menu\n",
            "MenuTriggerModifier = LeftControl\n");
        Assert.Contains("[show] menu: closed\n[show] menu: Drop |", modifier);

        // On the chest screen the menu gains Move entries before the Drop ones.
        var rightClick = On("chest", "point inventory slot 0\ntap Mouse1\nframes 1\nshow menu\nshow chest\n", "MenuTriggerKey = Mouse1\n");
        Assert.Contains("[show] menu: Move | Move all | Move some… | Drop | Drop all | Drop some…", rightClick);
        // The chest stays empty, so the Mouse1 tap opened the menu instead of acting in the game.
        Assert.Contains("[show] chest: \n", rightClick);

        // With the menu switched off, Mouse1 reaches the game, which moves the stack, and Mouse2
        // opens nothing either.
        var off = On("chest", "point inventory slot 0\ntap Mouse1\nframes 1\ntap Mouse2\nframes 1\nshow menu\nshow chest\n",
            "MenuTriggerKey = Mouse1\nItemMenuEnabled = false\n");
        Assert.Contains("[show] menu: closed", off);
        Assert.Contains("[game] moved wood x20 to the chest", off);
    }

    [Fact]
    public void MoveAndMoveAllTakeStacksToTheChestAndStopAtARefusal()
    {
        var move = On("chest", MenuOnSlot0 + Click("Move") + "show chest\n");
        Assert.Contains("[show] chest: wood x20\n", move);

        // Move all moves the first wood stack, and the small chest's refusal stops it before the
        // 15 and 5 stacks.
        var all = On("small chest", MenuOnSlot0 + Click("Move all") + "show inventory\nshow small chest\n");
        Assert.Contains("the small chest refuses wood", all);
        Assert.Contains("[show] inventory: wood x15, stone x10, wood x5, axe x1, hammer x1\n", all);
        Assert.Contains("[show] small chest: wood x20\n", all);
    }

    [Fact]
    public void MoveSomeTakesTheCountAcrossStacksAndCancelMovesNothing()
    {
        // The dialog's limit is every wood stack together: 20 + 15 + 5 = 40. Asking 30 takes all
        // 20 from slot 0 and then 10 from slot 1, which leaves 5 there. The later dialog on slot 1
        // offers 5 + 5 = 10.
        var output = On("chest", MenuOnSlot0 + Click("Move some…") + "type 30\ntap Return\nframes 3\nshow inventory\nshow chest\n"
            + MenuOnSlot1 + Click("Move some…") + MenuOnSlot1 + Click("Move some…") + Click("Cancel") + "show chest\n");
        Assert.Contains("count dialog over wood, up to 40", output);
        Assert.Contains("[show] inventory: wood x5, stone x10, wood x5, axe x1, hammer x1\n", output);
        Assert.Contains("[show] chest: wood x20, wood x10\n", output);
        // A second dialog does not open over the first; Cancel moves nothing.
        Assert.Equal(1, HostRun.Count(output, "count dialog over wood, up to 10"));
        // The chest line is printed once after the move and again, unchanged, after Cancel.
        Assert.Equal(2, HostRun.Count(output, "[show] chest: wood x20, wood x10\n"));
    }

    [Fact]
    public void DropAndDropAllWorkAsTheDropKey()
    {
        // Drop takes only the clicked 20 stack. Drop all on slot 1 then takes the remaining 15 and
        // 5.
        var output = On("inventory", MenuOnSlot0 + Click("Drop") + "show ground\n" + MenuOnSlot1 + Click("Drop all") + "show ground\n");
        Assert.Contains("[show] ground: wood x20\n", output);
        Assert.Contains("[show] ground: wood x20, wood x15, wood x5\n", output);
    }

    [Fact]
    public void DropSomeDropsTheCountOrNothingWhenTheGameRefuses()
    {
        // Thirty is split as 20 from the clicked stack and 10 from the next, so that stack is left
        // at 5.
        var output = On("inventory", MenuOnSlot0 + Click("Drop some…") + "type 30\ntap Return\nframes 3\nshow inventory\n");
        Assert.Contains("[game] dropped wood x20 on the ground\n[game] dropped wood x10 on the ground", output);
        Assert.Contains("[show] inventory: wood x5, stone x10, wood x5,", output);

        // When the game refuses drops, the inventory keeps all its stacks and the selection is
        // left at zero.
        var refused = On("inventory", "game refuse-drops\n" + MenuOnSlot0 + Click("Drop some…") + "tap Return\nframes 3\nshow inventory\nshow selection\n");
        Assert.Contains("[show] inventory: wood x20, wood x15, stone x10, wood x5,", refused);
        Assert.Contains("[show] selection: 0 selected", refused);

        // While the game reports busy, confirming the count drops nothing.
        var busy = On("inventory", "game busy\n" + MenuOnSlot0 + Click("Drop some…") + "tap Return\nframes 3\nshow inventory\n");
        Assert.Contains("[show] inventory: wood x20, wood x15, stone x10, wood x5,", busy);
    }

    [Fact]
    public void AStackEmptiedBetweenTheMenuAndTheActionIsSkipped()
    {
        // Q drops slot 1's 15 stack while the dialog is open. Of the 30 asked, only 20 + 5 = 25
        // can then be found.
        var output = On("chest", MenuOnSlot0 + Click("Move some…") + "point inventory slot 1\ntap Q\ntype 30\ntap Return\nframes 3\nshow chest\n");
        Assert.Contains("[game] dropped wood x15 on the ground", output);
        Assert.Contains("MoveSome: 25 of 30 wood moved, 20 from the clicked stack.", output);
        Assert.Contains("[show] chest: wood x20, wood x5\n", output);
    }
}
