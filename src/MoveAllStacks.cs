using System;
using System.Collections.Generic;
using BepInEx.Logging;
using SandSailorStudio.Inventory;
using SSSGame.UI;

namespace AskaEasyKey;

/// <summary>
/// Moves every stack of the clicked item, not just the clicked one.
/// The clicked stack goes first; the other stacks of the same type follow until
/// the game refuses one.
/// </summary>
internal static partial class MoveAllStacks
{
    /// <summary>
    /// This method only picks the order and when to stop; move does the game's move for one panel.
    /// </summary>
    internal static void MoveAll(ItemThumbnailPanel slot,
        Action<ItemThumbnailPanel> move)
    {
        SameTypeStacks stacks = SameTypeStacks.Of(slot);
        if (stacks == null)
            return;

        // The clicked slot first: if the game refuses it, nothing else moves.
        var clicked = slot.Item;
        // Container and count are read before the move so Moved can compare them with the state
        // after it.
        nint clickedContainer = SameTypeStacks.PointerOf(clicked.Container);
        int clickedCount = clicked.count;
        move(slot);

        if (!Moved(clicked, clickedContainer, clickedCount))
        {
            if (Plugin.DebugLogging)
                Plugin.Log.LogInfo(
                    $"MoveAll: 0 stacks of {stacks.ItemName} moved. The game refused the clicked stack.");
            return;
        }

        List<ItemThumbnailPanel> others = stacks.OtherPanels();
        // Starts at 1 because the clicked stack has already moved.
        int moved = 1;
        int skipped = 0;
        bool stopped = false;
        foreach (var other in others)
        {
            // Earlier moves can empty or change a panel, so each one is checked just before its
            // move; a skipped panel does not stop the loop.
            if (!stacks.StillHolds(other, out Item item))    // no longer holds a stack of this item
            { skipped++; continue; }

            nint container = SameTypeStacks.PointerOf(item.Container);
            int count = item.count;
            move(other);
            if (!Moved(item, container, count))
            {
                // One refusal ends the run; later stacks are not tried.
                stopped = true;
                break;
            }
            moved++;
        }

        if (Plugin.DebugLogging)
            Plugin.Log.LogInfo(
                stopped
                    ? $"MoveAll: {moved} stacks of {stacks.ItemName} moved. The game refused the next one, so the rest stay put. candidates={others.Count} skipped={skipped}"
                    : $"MoveAll: {moved} stacks of {stacks.ItemName} moved. candidates={others.Count} skipped={skipped}");
    }

    /// <summary>
    /// Whether the game's move took the stack: it left the container it was in, or it holds fewer
    /// than before. A stack still in the same container with the same count was refused.
    /// </summary>
    private static bool Moved(Item item, nint containerBefore, int countBefore)
        => SameTypeStacks.PointerOf(item.Container) != containerBefore || item.count != countBefore;
}
