using System;
using BepInEx.Logging;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey;

/// <summary>
/// Drops a given number of items of a stack through the game's own drop of the
/// inventory selection.
/// </summary>
internal static class DropSomeItems
{
    /// <summary>
    /// Selects up to <paramref name="count"/> items across the stacks, the clicked
    /// one first, and drops the selection. The remainder stays where it was.
    /// </summary>
    internal static void DropSome(SameTypeStacks stacks, int count)
    {
        var character = AskaShared.Game.LocalPlayerTool.LocalCharacter;
        var inventory = character == null ? null : character.GetComponent<CharacterInventory>();
        if (inventory == null)
        {
            Plugin.Log.LogError(
                "DropSome: the local character has no CharacterInventory, so nothing was dropped.");
            return;
        }

        // Nothing is dropped while the inventory is busy.
        if (!inventory.IsReady())
        {
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo(
                    $"DropSome: 0 of {count} {stacks.ItemName} dropped. " +
                    "The inventory is busy with another operation.");
            }
            return;
        }

        var panels = stacks.ClickedFirst();
        var selected = 0;  // Items handed to SelectItem so far.
        var fromClicked = 0; // Of those, how many are in the first one.
        var skipped = 0;

        // Stops as soon as count is reached. A count of zero or less selects nothing but still
        // asks the game to drop.
        for (var i = 0; i < panels.Count && selected < count; i++)
        {
            var panel = panels[i];
            if (!stacks.StillHolds(panel, out var item))
            {
                skipped++;
                continue;
            }

            // Example: count 30 over stacks of 20 and 15 takes 20, then 10. The last 5 stay.
            var take = Math.Min(count - selected, item.count);
            inventory.SelectItem(item, take);
            selected += take;
            // If the clicked panel is skipped, fromClicked stays 0.
            if (i == 0)
            {
                fromClicked = take;
            }
        }

        // When the game refuses the drop, the selection is cleared so it is not
        // left behind.
        if (!Drop(inventory))
        {
            // Otherwise the items selected above would stay selected after a refused drop.
            inventory.DeselectAll();

            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo(
                    $"DropSome: 0 of {count} {stacks.ItemName} dropped. " +
                    $"The game refused the drop of {selected}, and the selection was cleared. " +
                    $"candidates={panels.Count} skipped={skipped}");
            }
            return;
        }

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo(
                $"DropSome: {selected} of {count} {stacks.ItemName} dropped, " +
                $"{fromClicked} from the clicked stack. " +
                $"candidates={panels.Count} skipped={skipped}");
        }
    }

    /// <summary>
    /// The game's own drop of the selection.
    /// </summary>
    private static bool Drop(CharacterInventory inventory) =>
        inventory.DropSelectedItems(false);
}
