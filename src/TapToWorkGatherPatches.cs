/*
 * Hooks the gather session, which handles both gathering and drinking, into TapToWork.
 * TapToWorkGather's begin patches on BeginGather are gated by the gather setting, while
 * TapToWorkDrink's begin patches on BeginUseModeGather use the drink setting. Cancel and OnEnd are
 * shared by both modes, so their gate is chosen from the session's current mode through On.
 */
using HarmonyLib;

namespace AskaEasyKey;

[HarmonyPatch]
public static class TapToWorkGather
{
    /// <summary>
    /// The gather session serves both gathering and drinking; the Drink mode is gated by the
    /// drink setting and every other mode by the gather setting.
    /// </summary>
    private static bool On(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession session)
    {
        try
        {
            // For example, a Drink-mode session is handled when TapDrinkOn is set even if
            // TapGatherOn is off, and a session in any other mode follows TapGatherOn alone.
            return session._gatherMode == SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession.GatherMode.Drink
                ? EasyKeyConfig.TapDrinkOn
                : EasyKeyConfig.TapGatherOn;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"TapToWork: reading the gather session's mode for the cancel/completion gate threw {e.GetType().Name}: {e.Message}. The feature is gated off for this call and the game runs unchanged.");
            // Both callers treat false as off and return true, so the game's own cancel or end
            // handler runs.
            return false;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), "BeginGather")]
    public static void BeforeBeginGather(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapGatherOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), "BeginGather")]
    public static void AfterBeginGather(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapGatherOn || __instance is null) return;
        TapToWork.Started(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), "OnGatherCanceled")]
    public static bool BeforeGatherCanceled(
        SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext obj)
    {
        // Null is checked first because On reads a field of the session.
        if (__instance is null || !On(__instance)) return true;
        TapToWork.CaptureAbortContext(__instance, obj);
        // A swallowed cancel returns false, skipping the game's OnGatherCanceled and Ended alike.
        if (TapToWork.ShouldSwallowCancel(__instance)) return false;
        TapToWork.Ended(__instance);
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), "OnEnd")]
    public static bool BeforeGatherOnEnd(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance)
    {
        if (__instance is null || !On(__instance)) return true;
        // The game's OnEnd runs only when TapToWork returns true.
        return TapToWork.ShouldRunMatchTargetCallback(__instance);
    }
}

[HarmonyPatch]
public static class TapToWorkDrink
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), "BeginUseModeGather")]
    public static void BeforeBeginUseModeGather(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance)
    {
        // Only the begin hooks live here; the drink session's cancel and end go through
        // TapToWorkGather's patches, which pick the drink setting from the mode.
        if (!EasyKeyConfig.TapDrinkOn || __instance is null) return;
        TapToWork.ArmPromotion(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), "BeginUseModeGather")]
    public static void AfterBeginUseModeGather(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance)
    {
        if (!EasyKeyConfig.TapDrinkOn || __instance is null) return;
        TapToWork.Started(__instance);
    }
}
