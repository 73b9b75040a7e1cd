using BepInEx.Logging;
using HarmonyLib;
using SandSailorStudio.Inventory;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey;

/// <summary>
/// Hold the configured modifier and a drop from an inventory slot also drops every
/// other inventory stack holding the same item.
/// </summary>
[HarmonyPatch]
public static class DropAllStacks
{
    /// <summary>
    /// True while this mod is issuing drops of its own, so those drops do not
    /// trigger the extra drops again.
    /// </summary>
    private static bool _dropping;

    /// <summary>
    /// Drops this slot's stack, then every other stack of the same item.
    /// </summary>
    internal static void DropAll(ItemThumbnailPanel slot)
    {
        // When Of gives null, nothing is dropped, not even this slot.
        var stacks = SameTypeStacks.Of(slot);
        if (stacks == null)
        {
            return;
        }

        DropOne(slot);
        DropRemainingStacks(stacks);
    }

    /// <summary>
    /// Drops this slot once, through the game's own drop, with the modifier check
    /// held off so only this stack is dropped.
    /// </summary>
    internal static void DropOne(ItemThumbnailPanel slot)
    {
        // With the flag set, the prefix leaves __state null, so the patched drop adds no extra
        // drops.
        _dropping = true;
        try
        {
            slot.CommandDropItem();
        }
        finally
        {
            // Cleared even if the drop throws. Otherwise every later modifier drop would be
            // ignored.
            _dropping = false;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemThumbnailPanel), nameof(ItemThumbnailPanel.CommandDropItem))]
    public static void BeforeCommandDropItem(ItemThumbnailPanel __instance, out SameTypeStacks? __state)
    {
        // Harmony hands __state from the prefix to the postfix. Null means the postfix does
        // nothing.
        __state = null;
        if (!EasyKeyConfig.DropAllModifierOn || _dropping || !MeansAllStacks())
        {
            return;
        }

        // Collected in the prefix, before the game's drop has run on this slot.
        __state = SameTypeStacks.Of(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemThumbnailPanel), nameof(ItemThumbnailPanel.CommandDropItem))]
    public static void AfterCommandDropItem(SameTypeStacks? __state)
    {
        // Null unless the modifier was held when the drop began.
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

    /// <summary>
    /// Drops every other stack of the item that still holds it.
    /// </summary>
    private static void DropRemainingStacks(SameTypeStacks stacks)
    {
        var panels = stacks.OtherPanels();
        var dropped = 1; // The drop that ran before this method was entered.
        var skipped = 0;

        // Without the flag, each drop below would re-enter the prefix while the modifier is still
        // held and drop the stacks again.
        _dropping = true;
        try
        {
            foreach (var panel in panels)
            {
                // Earlier drops in this loop may have changed a panel, so each one is checked just
                // before its drop.
                if (!stacks.StillHolds(panel, out _))
                {
                    skipped++;
                    continue;
                }

                panel.CommandDropItem();
                dropped++;
            }
        }
        finally
        {
            _dropping = false;
        }

        if (Plugin.DebugLogging)
        {
            Plugin.Log.LogInfo(
                $"DropAll: {dropped} stacks of {stacks.ItemName} dropped. " +
                $"candidates={panels.Count} skipped={skipped}");
        }
    }
}
