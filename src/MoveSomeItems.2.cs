using System;
using System.Collections.Generic;
using SandSailorStudio.Inventory;
using SSSGame.UI;

namespace AskaEasyKey.Older
{
    /// <summary>
    /// Moves a chosen number of an item across its stacks, clicked stack first, and stops
    /// where the destination takes less than it was asked to.
    /// </summary>
    internal static class MoveSomeItems
    {
        internal static void MoveSome(
            SameTypeStacks stacks, int count, Func<ItemThumbnailPanel, ItemContainer> destinationOf)
        {
            List<ItemThumbnailPanel> clickedFirst = stacks.ClickedFirst();

            int movedTotal = 0;
            int movedFromClicked = 0;
            int skipped = 0;
            bool wallHit = false;

            // The loop ends once count items have moved, even if stacks remain.
            for (int i = 0; i < clickedFirst.Count && movedTotal < count; i++)
            {
                ItemThumbnailPanel source = clickedFirst[i];

                if (!stacks.StillHolds(source, out Item held))
                {
                    skipped++;
                    continue;
                }

                // Never asks for more than is left or more than the stack holds. Example: count 30
                // and 20 moved, so a stack of 25 gives a portion of 10.
                int portion = Math.Min(count - movedTotal, held.count);
                ItemContainer destination = destinationOf(source);
                // A missing destination counts as taking nothing, so the shortfall check below
                // stops the walk.
                int moved = destination == null ? 0 : destination.Inventory.AddItems(held, portion, destination, null);
                movedTotal += moved;

                // Only the clicked stack's take is kept, for the log.
                if (i == 0) movedFromClicked = moved;

                // The destination took less than was asked for, so the rest stay put.
                if (moved < portion)
                {
                    wallHit = true;
                    break;
                }
            }

            string shortfall = wallHit ? " The destination took less than asked, so the rest stay put." : string.Empty;
            Plugin.Log.LogInfo(
                $"MoveSome: {movedTotal} of {count} {stacks.ItemName} moved, {movedFromClicked} from the clicked stack.{shortfall} " +
                $"candidates={clickedFirst.Count} skipped={skipped}");
        }
    }
}
