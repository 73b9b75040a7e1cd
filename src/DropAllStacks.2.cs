using HarmonyLib;
using SandSailorStudio.Inventory;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey.Older;

/// Dropping one item from a stack drops every other stack of the same type too.
///
/// It is a modifier on the drop the game already performs, never a remap of the key: a plain
/// press still drops exactly one item, so the base drop can never disappear because a config
/// entry failed to parse or was cleared.
[HarmonyPatch]
public static class DropAllStacks
{
    // Set while this class issues its own drops, so those drops are not widened to all stacks again.
    private static bool _dropping;

    /// <summary>
    /// The clicked stack is dropped first and the other stacks after it. A null result means there
    /// is nothing to widen, so not even the single drop happens.
    /// </summary>
    internal static void DropAll(ItemThumbnailPanel slot)
    {
        var stacks = SameTypeStacks.Of(slot);
        if (stacks == null)
        {
            return;
        }

        DropOne(slot);
        DropRemainingStacks(stacks);
    }

    internal static void DropOne(ItemThumbnailPanel slot)
    {
        // The flag stops the prefix from widening this one-item drop to every stack.
        _dropping = true;
        try
        {
            slot.CommandDropItem();
        }
        finally
        {
            _dropping = false;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemThumbnailPanel), nameof(ItemThumbnailPanel.CommandDropItem))]
    public static void BeforeCommandDropItem(ItemThumbnailPanel __instance, out SameTypeStacks __state)
    {
        __state = null;

        // The other stacks are collected before the game drops, while the clicked slot still shows
        // the item, and the postfix drops them only afterwards.
        if (!EasyKeyConfig.DropAllModifierOn || _dropping || !MeansAllStacks())
        {
            return;
        }

        __state = SameTypeStacks.Of(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemThumbnailPanel), nameof(ItemThumbnailPanel.CommandDropItem))]
    public static void AfterCommandDropItem(SameTypeStacks __state)
    {
        if (__state == null)
        {
            return;
        }

        DropRemainingStacks(__state);
    }

    private static bool MeansAllStacks()
    {
        return Input.GetKey(EasyKeyConfig.DropAllModifier.Value);
    }

    private static void DropRemainingStacks(SameTypeStacks stacks)
    {
        var others = stacks.OtherPanels();
        // The count starts at 1 for the clicked stack, which has already been dropped.
        var dropped = 1;
        var skipped = 0;

        // This stops each drop here from re-entering the prefix and starting another round of
        // drops.
        _dropping = true;
        try
        {
            foreach (var slot in others)
            {
                // Each earlier drop can change the inventory, so every slot is checked again just
                // before it is dropped.
                if (!stacks.StillHolds(slot, out _))
                {
                    skipped++;
                    continue;
                }

                slot.CommandDropItem();
                dropped++;
            }
        }
        finally
        {
            _dropping = false;
        }

        Plugin.Log.LogInfo(
            $"DropAll: {dropped} stacks of {stacks.ItemName} dropped. candidates={others.Count} skipped={skipped}");
    }
}
