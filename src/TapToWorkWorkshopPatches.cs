/*
 * Hooks anvil hammering into TapToWork while automatic workshops are enabled. Begin, abort and
 * match-target follow the same pattern as the other sessions, with EvaluateAnvilHold called after
 * Started. Each hit the anvil takes triggers AutoRotateBillet then AutoQuenchOrStop.
 * AnvilHoldInput intercepts every InputAction.IsPressed call in the game and reports the action
 * held whenever ShouldHoldAnvilCut says so.
 */
using HarmonyLib;

namespace AskaEasyKey;

[HarmonyPatch]
public static class TapToWorkAnvil
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), "_BeginHammeringInput")]
    public static void BeforeBeginHammering(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance)
    {
        if (!EasyKeyConfig.AutoWorkshopsOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), "_BeginHammeringInput")]
    public static void AfterBeginHammering(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance)
    {
        if (!EasyKeyConfig.AutoWorkshopsOn || __instance is null) return;
        TapToWork.Started(__instance);
        // Called after Started and after the game's _BeginHammeringInput has run, so it sees the
        // session once hammering input has begun.
        TapToWork.EvaluateAnvilHold(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), "_AbortHammeringInput")]
    public static bool BeforeAbortHammering(
        SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        if (!EasyKeyConfig.AutoWorkshopsOn || __instance is null) return true;
        TapToWork.CaptureAbortContext(__instance, obj);

        // Swallowing skips the game's abort handler and Ended.
        if (TapToWork.ShouldSwallowCancel(__instance)) return false;

        TapToWork.Ended(__instance);
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), "_OnMatchTarget")]
    public static bool BeforeHammerMatchTarget(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance)
    {
        if (!EasyKeyConfig.AutoWorkshopsOn || __instance is null) return true;
        return TapToWork.ShouldRunMatchTargetCallback(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), "_OnItemEquipped")]
    public static void AfterItemEquipped(
        SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance,
        SandSailorStudio.Inventory.EquipmentItem obj)
    {
        // Tool swaps are gated by TapToolSwapOn, not AutoWorkshopsOn.
        if (!EasyKeyConfig.TapToolSwapOn || __instance is null) return;
        TapToWork.NoteItemEquipped(__instance, obj);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.AnvilInteraction), "TakeDamage")]
    public static void AfterTakeDamage(SSSGame.AnvilInteraction __instance)
    {
        if (!EasyKeyConfig.AutoWorkshopsOn || __instance == null) return;
        TapToWork.AutoRotateBillet(__instance);
        // Runs after every TakeDamage call: rotation first, then the quench-or-stop step.
        TapToWork.AutoQuenchOrStop(__instance);
    }
}

[HarmonyPatch]
public static class AnvilHoldInput
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(UnityEngine.InputSystem.InputAction), "IsPressed")]
    public static bool BeforeIsPressed(UnityEngine.InputSystem.InputAction __instance, ref bool __result)
    {
        // This prefix runs for every IsPressed call on any action, so ShouldHoldAnvilCut decides
        // per action; when it returns false the real method runs.
        if (!TapToWork.ShouldHoldAnvilCut(__instance)) return true;

        __result = true;
        // Returning false skips the game's IsPressed, so the forced true is the result callers
        // see.
        return false;
    }
}
