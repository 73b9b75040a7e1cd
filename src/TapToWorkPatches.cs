/*
 * Hooks the harvest session into TapToWork under the harvest setting. Promotion is armed before
 * the game's _BeginHarvest and the start reported after it, player aborts can be swallowed, and
 * _OnMatchTarget can be skipped. Tool equips are passed on under a separate tool-swap setting, and
 * TapToWorkMatchTarget reports the result of every TryMatchTarget call from any interaction agent.
 */
using HarmonyLib;

namespace AskaEasyKey;

[HarmonyPatch]
public static class TapToWorkHarvest
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), "_BeginHarvest")]
    public static void BeforeBeginHarvest(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapHarvestOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), "_BeginHarvest")]
    public static void AfterBeginHarvest(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapHarvestOn || __instance is null) return;
        TapToWork.Started(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), "_OnPlayerAbort")]
    public static bool BeforePlayerAbort(
        SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        // Logged on every abort before the setting and null checks, so it appears even with tap
        // harvesting off.
        Plugin.Log.LogInfo($"TapToWork: harvest _OnPlayerAbort entered on interaction instance {TapToWork.InteractionIdentity(__instance)}.");
        if (!EasyKeyConfig.TapHarvestOn || __instance is null) return true;
        TapToWork.CaptureAbortContext(__instance, obj);
        // A false return skips the game's _OnPlayerAbort and Ended.
        if (TapToWork.ShouldSwallowCancel(__instance)) return false;
        TapToWork.Ended(__instance);
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), "_OnItemEquipped")]
    public static void AfterItemEquipped(
        SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance,
        SandSailorStudio.Inventory.EquipmentItem obj)
    {
        // Gated by TapToolSwapOn alone, independent of TapHarvestOn; as a postfix it runs after
        // the game has handled the equip.
        if (!EasyKeyConfig.TapToolSwapOn || __instance is null) return;
        TapToWork.NoteItemEquipped(__instance, obj);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), "_OnMatchTarget")]
    public static bool BeforeHarvestMatchTarget(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapHarvestOn || __instance is null) return true;
        return TapToWork.ShouldRunMatchTargetCallback(__instance);
    }
}

[HarmonyPatch]
public static class TapToWorkMatchTarget
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerInteractionAgent), "TryMatchTarget")]
    public static void AfterTryMatchTarget(bool __result)
    {
        // No setting or session check here: the result of each call is passed on, whichever
        // interaction is matching.
        TapToWork.NoteMatchTargetResult(__result);
    }
}
