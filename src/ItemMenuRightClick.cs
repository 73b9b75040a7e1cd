using System;
using BepInEx.Logging;
using HarmonyLib;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey.Older
{
    /// <summary>
    /// Opens the item menu instead of squeezing a stack.
    /// </summary>
    /// <remarks>
    /// With the right mouse button as the trigger, the menu opens on the release of that
    /// button when the modifier was held at the press or is held at the release. The
    /// modifier is latched at the press and cleared once the menu is asked for.
    /// </remarks>
    [HarmonyPatch]
    public static class ItemMenuRightClick
    {
        /// <summary>The modifier state captured at the press, acted on at the release.</summary>
        private static bool _modifierAtPress;

        /// <summary>
        /// Runs before the game's custom action on a thumbnail. Returning false skips the game's
        /// handler, which is what keeps the stack from being squeezed.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemThumbnailPanel), nameof(ItemThumbnailPanel.OnCustomAction1))]
        public static bool BeforeCustomAction1(ItemThumbnailPanel __instance, CustomActionEventData eventData)
        {
            // With any other trigger, the original handler runs unchanged.
            if (EasyKeyConfig.MenuTriggerKey.Value != KeyCode.Mouse1 || eventData == null)
            {
                return true;
            }

            if (!eventData.IsTap)
            {
                // A press is not a tap, so the modifier is latched here and the press still
                // reaches the game.
                _modifierAtPress = ItemMenu.ModifierHeld();
                return true;
            }

            // Not a right-button release with the modifier, so the original handler runs.
            if (!Input.GetMouseButtonUp(1) || (!_modifierAtPress && !ItemMenu.ModifierHeld()))
            {
                return true;
            }

            // Cleared before opening, so a release without the modifier later does not reuse this
            // press.
            _modifierAtPress = false;

            try
            {
                ItemMenu.OpenOn(__instance);
            }
            catch (Exception ex)
            {
                // The menu failing still returns false, so the game's squeeze does not run on this
                // release either.
                Plugin.Log.LogError(
                    $"[ItemMenu] opening on right-click threw; the stack was not moved: {ex}");
            }

            return false;
        }
    }
}
