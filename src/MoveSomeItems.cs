using System;
using BepInEx.Logging;
using SandSailorStudio.Inventory;
using SSSGame.UI;

namespace AskaEasyKey;

/// <summary>
/// Moves a chosen number of items, taken from several stacks of the same type.
/// </summary>
internal static class MoveSomeItems
{
    /// <summary>
    /// The clicked stack first, then the rest, until the count is reached or the
    /// destination takes less than offered.
    /// </summary>
    internal static void MoveSome(SameTypeStacks stacks, int count,
        Func<ItemThumbnailPanel, ItemContainer> destinationOf)
    {
        var candidates = stacks.ClickedFirst();
        int movedTotal = 0;
        int movedFromClicked = 0;
        int skipped = 0;
        // Set when the destination took less than offered.
        bool partial = false;

        // A count of zero or less never enters the loop, so nothing moves.
        for (int i = 0; i < candidates.Count && movedTotal < count; i++)
        {
            var candidate = candidates[i];
            if (!stacks.StillHolds(candidate, out Item item))
            { skipped++; continue; }

            // Capped by what is still owed and by the stack: count 30, 20 moved, stack of 15 gives
            // 10.
            int want = Math.Min(count - movedTotal, item.count);
            ItemContainer destination = destinationOf(candidate);
            // No destination takes nothing.
            int moved = destination == null ? 0 : destination.Inventory.AddItems(item, want, destination, null);

            movedTotal += moved;
            // Index 0 is the clicked stack; if it is skipped, movedFromClicked stays 0.
            if (i == 0) movedFromClicked = moved;
            // One short take ends the run; later stacks are not offered.
            if (moved < want) { partial = true; break; }
        }

        if (Plugin.DebugLogging)
            Plugin.Log.LogInfo(
                $"MoveSome: {movedTotal} of {count} {stacks.ItemName} moved, {movedFromClicked} from the clicked stack." +
                (partial ? " The destination took less than asked, so the rest stay put." : string.Empty) +
                $" candidates={candidates.Count} skipped={skipped}");
    }
}
