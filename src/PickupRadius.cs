using HarmonyLib;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaEasyKey;

/// <summary>
/// Widens the range of the multi-pickup query to the configured radius while
/// MultiInteractionProxy.FindAllInteractionsAround runs, then restores the game's value.
/// </summary>
[HarmonyPatch]
public static class PickupRadius
{
    /// <summary>Sets the query range from the configured radius.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MultiInteractionProxy), nameof(MultiInteractionProxy.FindAllInteractionsAround))]
    public static void BeforeFind(MultiInteractionProxy __instance, out float __state)
    {
        // NaN means the range was left alone, so the postfix restores only what this prefix
        // changed.
        __state = float.NaN;
        // A radius of zero or less keeps the game's range.
        float radius = EasyKeyConfig.MultiPickupRadius.Value;
        if (!EasyKeyConfig.MasterEnabled ||
            radius <= 0f ||
            __instance == null) return;

        NetworkInteractionTable table = __instance._interactionTable;
        if (table == null) return;

        // The game's value is saved before the overwrite; a radius of 5 m sets a range of 10.
        __state = table.multiInteractionRange;
        // The game's range is a diameter, so it is twice the configured distance.
        table.multiInteractionRange = radius * 2f;
    }

    /// <summary>Back to the game's own value.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MultiInteractionProxy), nameof(MultiInteractionProxy.FindAllInteractionsAround))]
    public static void AfterFind(MultiInteractionProxy __instance, float __state)
    {
        // The postfix runs even when the prefix returned early.
        if (float.IsNaN(__state) || __instance == null) return;

        NetworkInteractionTable table = __instance._interactionTable;
        if (table == null) return;

        table.multiInteractionRange = __state;

        // Counts every restore, but only the first LoggedInstances queries are logged.
        _queriesWidened++;
        if (Plugin.DebugLogging && _queriesWidened <= LoggedInstances)
            Plugin.Log.LogInfo(
                $"PickupRadius: found {table.multiInteractionItems?.Count ?? -1} " +
                $"items within {EasyKeyConfig.MultiPickupRadius.Value} m (game diameter {__state} m). " +
                $"The game takes at most {table.maxInteractablesCountPerMultiInteraction} per press (#{_queriesWidened}).");
    }

    private const int LoggedInstances = 3;

    private static int _queriesWidened;
}
