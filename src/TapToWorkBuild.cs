/*
 * Hooks the game's build interaction session so TapToWork can follow and steer it while
 * tap-to-build is enabled. The start of a build is reported before and after the game's
 * BeginBuild, a cancel can be swallowed, and the match-target callback can be skipped. With the
 * setting off every patch returns early and the game runs unchanged.
 */
using HarmonyLib;

namespace AskaEasyKey;

[HarmonyPatch]
public static class TapToWorkBuild
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession), "BeginBuild")]
    public static void BeforeBeginBuild(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapBuildOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession), "BeginBuild")]
    public static void AfterBeginBuild(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapBuildOn || __instance is null) return;
        TapToWork.Started(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession), "OnBuildCanceled")]
    public static bool BeforeBuildCanceled(
        SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        // The abort context is captured on every cancel before deciding; a false return skips the
        // game's OnBuildCanceled without calling Ended.
        if (!EasyKeyConfig.TapBuildOn || __instance is null) return true;
        TapToWork.CaptureAbortContext(__instance, obj);
        if (TapToWork.ShouldSwallowCancel(__instance)) return false;
        TapToWork.Ended(__instance);
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession), "_OnMatchTarget")]
    public static bool BeforeBuildMatchTarget(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapBuildOn || __instance is null) return true;
        // The game's _OnMatchTarget runs only when TapToWork returns true.
        return TapToWork.ShouldRunMatchTargetCallback(__instance);
    }
}
