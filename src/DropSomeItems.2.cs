/*
 * Drops up to a requested count of one item type by selecting items across its stacks in the local
 * character's inventory and then issuing a single drop of that whole selection. It gives up with a
 * log line when the inventory is missing or busy, skips slots that StillHolds rejects, and clears
 * the selection if the game refuses the drop.
 */
using System;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.UI;

namespace AskaEasyKey.Older;

/// Drops a specific count of the stacks the clicked item belongs to, by taking items off those
/// stacks only, starting with the clicked stack.
internal static class DropSomeItems
{
    internal static void DropSome(SameTypeStacks stacks, int count)
    {
        var character = AskaShared.Game.LocalPlayerTool.LocalCharacter;
        var inventory = character == null
            ? null
            : character.GetComponent<CharacterInventory>();
        if (inventory == null)
        {
            Plugin.Log.LogError(
                "DropSome: the local character has no CharacterInventory, so nothing was dropped.");
            return;
        }

        // The inventory refuses new work while another operation is still running.
        if (!inventory.IsReady())
        {
            Plugin.Log.LogInfo(
                $"DropSome: 0 of {count} {stacks.ItemName} dropped. The inventory is busy with another operation.");
            return;
        }

        var order = stacks.ClickedFirst();
        var planned = 0;
        var fromClickedStack = 0;
        var skipped = 0;

        // The loop ends once planned reaches count, so smaller stacks can leave it short: a count
        // of 10 over stacks of 4 and 3 plans 7.
        for (var index = 0; index < order.Count && planned < count; index++)
        {
            var slot = order[index];
            if (!stacks.StillHolds(slot, out var item))
            {
                skipped++;
                continue;
            }

            // Takes whichever is smaller, the amount still needed or the whole stack: with a count
            // of 10 and 6 already planned, a stack of 8 gives 4.
            var take = Math.Min(count - planned, item.count);
            inventory.SelectItem(item, take);
            planned += take;

            // Only the first slot in the order counts toward the clicked stack, so if that slot is
            // skipped, fromClickedStack stays 0.
            if (index == 0)
            {
                fromClickedStack = take;
            }
        }

        var tail = $"candidates={order.Count} skipped={skipped}";
        if (!Drop(inventory))
        {
            inventory.DeselectAll();
            Plugin.Log.LogInfo(
                $"DropSome: 0 of {count} {stacks.ItemName} dropped. The game refused the drop of {planned}, and the selection was cleared. {tail}");
            return;
        }

        Plugin.Log.LogInfo(
            $"DropSome: {planned} of {count} {stacks.ItemName} dropped, {fromClickedStack} from the clicked stack. {tail}");
    }

    /// Drops the items currently selected in the inventory.
    private static bool Drop(CharacterInventory inventory)
    {
        return inventory.DropSelectedItems(false);
    }
}
