/*
 * Applies the same TapToWork hooks to the fire interaction session under the fire setting.
 * ArmPromotion runs ahead of the game's OnPlayerBeginFire and Started after it, a cancel prefix
 * may skip OnFireCanceled, and a further prefix lets TapToWork veto _OnMatchTargetEnd.
 */
using HarmonyLib;

namespace AskaEasyKey;

[HarmonyPatch]
public static class TapToWorkFire
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession), "OnPlayerBeginFire")]
    public static void BeforeOnPlayerBeginFire(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession __instance)
    {
        // Both begin hooks check the setting on their own, so ArmPromotion and Started each run
        // only if it is on at that moment.
        if (!EasyKeyConfig.TapFireOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession), "OnPlayerBeginFire")]
    public static void AfterOnPlayerBeginFire(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapFireOn || __instance is null) return;
        TapToWork.Started(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession), "OnFireCanceled")]
    public static bool BeforeOnFireCanceled(
        SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        if (!EasyKeyConfig.TapFireOn || __instance is null) return true;
        TapToWork.CaptureAbortContext(__instance, obj);
        // Returning false here skips both Ended and the game's cancel handler; when the cancel is
        // let through, Ended is called first.
        if (TapToWork.ShouldSwallowCancel(__instance)) return false;
        TapToWork.Ended(__instance);
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession), "_OnMatchTargetEnd")]
    public static bool BeforeMatchTargetEnd(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapFireOn || __instance is null) return true;
        return TapToWork.ShouldRunMatchTargetCallback(__instance);
    }
}
