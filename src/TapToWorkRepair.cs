/*
 * Harmony hooks on SSSGame's repair session hand control to TapToWork whenever
 * EasyKeyConfig.TapRepairOn is set. The hooks fire around BeginRepair, on the cancel callback and
 * on the match-target callback. When the setting is off or the instance is null, every hook
 * returns early and the game's own code runs unchanged.
 */
using HarmonyLib;

namespace AskaEasyKey;

[HarmonyPatch]
public static class TapToWorkRepair
{
    /// <summary>
    /// Armed before the game's BeginRepair so the promotion is ready while the original runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession), "BeginRepair")]
    public static void BeforeBeginRepair(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapRepairOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    /// <summary>
    /// Harmony runs this after the game's BeginRepair returns, so Started sees the session as
    /// BeginRepair left it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession), "BeginRepair")]
    public static void AfterBeginRepair(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapRepairOn || __instance is null) return;
        TapToWork.Started(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession), "_OnBuildCanceled")]
    public static bool BeforeRepairCanceled(
        SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        if (!EasyKeyConfig.TapRepairOn || __instance is null) return true;
        // The context is handed over before the swallow decision, so TapToWork receives it whether
        // or not the cancel goes through.
        TapToWork.CaptureAbortContext(__instance, obj);
        // Returning false skips the game's repair cancel, so repairing continues after the key is
        // released.
        if (TapToWork.ShouldSwallowCancel(__instance)) return false;
        // This is reached only when the cancel is not swallowed, and the game's _OnBuildCanceled
        // then runs as well.
        TapToWork.Ended(__instance);
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession), "_OnMatchTarget")]
    public static bool BeforeRepairMatchTarget(SSSGame.PlayerRepairInteractionConfig.PlayerRepairInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapRepairOn || __instance is null) return true;
        // Harmony skips the game's _OnMatchTarget when this returns false.
        return TapToWork.ShouldRunMatchTargetCallback(__instance);
    }
}
