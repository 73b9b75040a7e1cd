using Il2CppInterop.Runtime;
using SSSGame;
using SSSGame.Network;
using HarmonyLib;
using UnityEngine;

namespace AskaEasyKey.Older
{
    /// <summary>
    /// Makes the multi-pickup a single press that takes priority.
    /// </summary>
    /// <remarks>
    /// The multi-interaction proxy is set to the primary order. A primary pickup that carries
    /// the proxy is set to ignore. The multi-interaction config's hold input is cleared, so the
    /// multi-pickup prompt is a press, and it is put back on unload.
    /// </remarks>
    [HarmonyPatch]
    public static class PickupSlots
    {
        /// <summary>How many changes of each kind are logged.</summary>
        private const int LoggedInstances = 3;

        /// <summary>
        /// These counters only limit logging and never reset.
        /// </summary>
        private static int _proxiesPromoted;
        private static int _pickupsRetired;
        private static PlayerMultiInteractionConfig _holdConfig;
        private static bool _holdInputOriginal;
        private static bool _holdInputCleared;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MultiInteractionProxy), nameof(MultiInteractionProxy.Start))]
        public static void AfterProxyStart(MultiInteractionProxy __instance)
        {
            if (!EasyKeyConfig.InstantMultiPickupOn || __instance == null)
            {
                return;
            }

            // Set at Start, so only proxies started after the patch is installed are promoted.
            __instance.order = InteractionOrder.PRIMARY;
            _proxiesPromoted++;

            if (_proxiesPromoted <= LoggedInstances)
            {
                Plugin.Log.LogInfo(
                    $"PickupSlots: MultiInteractionProxy order=PRIMARY (#{_proxiesPromoted}).");
            }

            // The config asset may not be loaded at plugin load, so it is cleared here.
            ClearHoldInputOnce();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Interaction), nameof(Interaction.OnEnable))]
        public static void AfterInteractionOnEnable(Interaction __instance)
        {
            if (!EasyKeyConfig.InstantMultiPickupOn || __instance == null)
            {
                return;
            }

            // Only pickups are retired, and other interaction kinds keep their order.
            if (__instance.TryCast<PickupInteraction>() == null) return;

            // Only a primary pickup is changed.
            if (__instance.order != InteractionOrder.PRIMARY) return;

            // Only one that carries the multi-interaction proxy.
            if (__instance.GetComponent<MultiInteractionProxy>() == null) return;

            // Retiring the primary pickup leaves the promoted proxy as the primary action on that
            // object.
            __instance.order = InteractionOrder.IGNORE;
            _pickupsRetired++;

            if (_pickupsRetired <= LoggedInstances)
            {
                Plugin.Log.LogInfo(
                    $"PickupSlots: PickupInteraction order=IGNORE (#{_pickupsRetired}).");
            }
        }

        private static void ClearHoldInputOnce()
        {
            // Stays set after the first success, so later proxies do not capture the already
            // cleared false as the original.
            if (_holdInputCleared) return;

            // More than one copy of the config may be resident. Forcing one is enough.
            foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerMultiInteractionConfig>()))
            {
                var config = obj.TryCast<PlayerMultiInteractionConfig>();
                if (config == null) continue;

                // Only this copy is changed and saved, so restore puts back exactly the copy that
                // was changed.
                _holdConfig = config;
                _holdInputOriginal = config._usesHoldInput;
                config._usesHoldInput = false;
                _holdInputCleared = true;

                Plugin.Log.LogInfo(
                    $"PickupSlots: PlayerMultiInteractionConfig._usesHoldInput {_holdInputOriginal} to False. " +
                    $"The multi-pickup prompt is a press.");
                return;
            }
        }

        /// <summary>
        /// Puts the config's hold input back on unload, where the config is still there to set
        /// it on. The proxy's order is not put back.
        /// </summary>
        internal static void RestoreHoldInput()
        {
            if (!_holdInputCleared) return;
            // Cleared first so a second unload does not restore again.
            _holdInputCleared = false;

            // A destroyed Unity object compares equal to null here, so a config unloaded with its
            // scene is not written to.
            if (_holdConfig == null)
            {
                Plugin.Log.LogWarning(
                    "PickupSlots: the multi-interaction configuration is gone, so _usesHoldInput " +
                    "was not restored. It is not persisted, so the next launch reads the shipped value.");
                _holdConfig = null;
                return;
            }

            _holdConfig._usesHoldInput = _holdInputOriginal;
            Plugin.Log.LogInfo(
                $"PickupSlots: PlayerMultiInteractionConfig._usesHoldInput restored to {_holdInputOriginal}.");
            _holdConfig = null;
        }
    }
}
