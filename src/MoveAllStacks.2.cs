using System;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SSSGame.UI;

namespace AskaEasyKey.Older
{
    /// <summary>
    /// Moves every stack of the clicked item through the game's own move, clicked stack first,
    /// and stops at the first stack the game refuses.
    /// </summary>
    internal static partial class MoveAllStacks
    {
        /// <summary><paramref name="move"/> is the game's own method for the call.</summary>
        internal static void MoveAll(ItemThumbnailPanel slot, Action<ItemThumbnailPanel> move)
        {
            // Null means there is nothing of this item to move, so not even the clicked stack is
            // moved.
            SameTypeStacks stacks = SameTypeStacks.Of(slot);
            if (stacks == null) return;

            Item source = slot.Item;
            // Container and count are captured before the move, since the game's move changes them
            // and Moved compares against these.
            IntPtr sourceContainer = SameTypeStacks.PointerOf(source.Container);
            int sourceCount = source.count;

            // The clicked slot first. If the game refuses it, nothing else is tried.
            move(slot);

            // Moved compares against the snapshot. Example: a stack of 12 still holding 12 in the
            // same container counts as refused.
            if (!Moved(source, sourceContainer, sourceCount))
            {
                Plugin.Log.LogInfo(
                    $"MoveAll: 0 stacks of {stacks.ItemName} moved. The game refused the clicked stack.");
                return;
            }

            var others = stacks.OtherPanels();
            // Starts at one because the clicked stack has already moved.
            int moved = 1;
            int skipped = 0;
            bool wallHit = false;

            foreach (var other in others)
            {
                // A stack emptied or changed by an earlier move is skipped without ending the
                // walk.
                if (!stacks.StillHolds(other, out Item held))
                {
                    skipped++;
                    continue;
                }

                IntPtr heldContainer = SameTypeStacks.PointerOf(held.Container);
                int heldCount = held.count;

                move(other);

                if (!Moved(held, heldContainer, heldCount))
                {
                    // The first refusal stops the walk.
                    wallHit = true;
                    break;
                }

                moved++;
            }

            // Candidates counts the other panels only, without the clicked one, so moved can
            // exceed it by one.
            string scope = $" candidates={others.Count} skipped={skipped}";
            Plugin.Log.LogInfo(wallHit
                ? $"MoveAll: {moved} stacks of {stacks.ItemName} moved. The game refused the next one, so the rest stay put.{scope}"
                : $"MoveAll: {moved} stacks of {stacks.ItemName} moved.{scope}");
        }
    }
}
