/*
 * Removes the Hold word from interaction widget key prompts for the kinds of work that have tap
 * mode switched on. Harmony postfixes on the setup and refresh methods of the harvest, gather,
 * build, repair, fire and anvil sessions pass a tap flag, the session and the widget provider to
 * Strip. Strip looks up the widget's slots for that session and hands each one to StripSlot, which
 * rewrites the key text of hold slots. The Hold word is looked up once through HoldWord and then
 * kept in static fields that every patch shares.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.Localization;
using SSSGame;

namespace AskaEasyKey;

[HarmonyPatch]
public static class HoldPromptStrip
{
    // Hold, in the current client language. The lookup is deferred to the first widget refresh and
    // cached from then on.
    private static string _word;
    /// <summary>
    /// Set to true before the lookup runs, so a lookup that throws or comes back empty is not
    /// retried and the fallback word stays in use for the rest of the process.
    /// </summary>
    private static bool _wordResolved;

    // Each session is patched on both RefreshWidgetData and SetupWidget, since either one may label
    // the widget row.

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), nameof(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession.RefreshWidgetData))]
    public static void HarvestRefresh(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        // The tap flag is worked out again on every call, so a config change takes effect at the
        // widget's next setup or refresh.
        Strip(TapToWork.KindOn("harvest"), __instance, interactWidget);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), nameof(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession.SetupWidget))]
    public static void HarvestSetup(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("harvest"), __instance, interactWidget);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerGatherInteractionConfig.PlayerGatherInteractionSession), nameof(PlayerGatherInteractionConfig.PlayerGatherInteractionSession.RefreshWidgetData))]
    public static void GatherRefresh(PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        // Gather uses its own check in place of a single kind flag, because a gather interaction
        // that allows use mode also depends on the drink setting.
        Strip(GatherPromptsTap(__instance), __instance, interactWidget);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerGatherInteractionConfig.PlayerGatherInteractionSession), nameof(PlayerGatherInteractionConfig.PlayerGatherInteractionSession.SetupWidget))]
    public static void GatherSetup(PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(GatherPromptsTap(__instance), __instance, interactWidget);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerBuildInteractionConfig.PlayerBuildInteractionSession), nameof(PlayerBuildInteractionConfig.PlayerBuildInteractionSession.RefreshWidgetData))]
    public static void BuildRefresh(PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("build"), __instance, interactWidget);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerBuildInteractionConfig.PlayerBuildInteractionSession), nameof(PlayerBuildInteractionConfig.PlayerBuildInteractionSession.SetupWidget))]
    public static void BuildSetup(PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("build"), __instance, interactWidget);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerRepairInteractionConfig.PlayerRepairInteractionSession), nameof(PlayerRepairInteractionConfig.PlayerRepairInteractionSession.RefreshWidgetData))]
    public static void RepairRefresh(PlayerRepairInteractionConfig.PlayerRepairInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("repair"), __instance, interactWidget);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerRepairInteractionConfig.PlayerRepairInteractionSession), nameof(PlayerRepairInteractionConfig.PlayerRepairInteractionSession.SetupWidget))]
    public static void RepairSetup(PlayerRepairInteractionConfig.PlayerRepairInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("repair"), __instance, interactWidget);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerFireInteractionConfig.PlayerFireInteractionSession), nameof(PlayerFireInteractionConfig.PlayerFireInteractionSession.RefreshWidgetData))]
    public static void FireRefresh(PlayerFireInteractionConfig.PlayerFireInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("fire"), __instance, interactWidget);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerFireInteractionConfig.PlayerFireInteractionSession), nameof(PlayerFireInteractionConfig.PlayerFireInteractionSession.SetupWidget))]
    public static void FireSetup(PlayerFireInteractionConfig.PlayerFireInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("fire"), __instance, interactWidget);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), nameof(PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession.RefreshWidgetData))]
    public static void AnvilRefresh(PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("anvil"), __instance, interactWidget);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), nameof(PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession.SetupWidget))]
    public static void AnvilSetup(PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance, IInteractionWidgetProvider interactWidget)
    {
        Strip(TapToWork.KindOn("anvil"), __instance, interactWidget);
    }

    // Gather prompts lose their Hold word only when tap is on for gather and, where the interaction
    // allows use mode, for drink as well.
    private static bool GatherPromptsTap(PlayerGatherInteractionConfig.PlayerGatherInteractionSession session)
    {
        // With no session, or with gather off, nothing is stripped, and the drink setting is not
        // read.
        if (session == null || !TapToWork.KindOn("gather"))
        {
            return false;
        }
        try
        {
            var interaction = session.GatherInteraction;
            // The three cases are: no interaction gives true; an interaction without use mode
            // gives true; an interaction with use mode gives the drink flag.
            return interaction == null || !interaction.AllowsUseMode || TapToWork.KindOn("drink");
        }
        catch (Exception e)
        {
            // If reading the gather state throws, the prompt keeps its Hold word.
            Plugin.Log.LogWarning($"HoldPromptStrip: reading the gather interaction threw {e.GetType().Name}: {e.Message}. The prompt keeps its Hold word.");
            return false;
        }
    }

    /// <summary>
    /// Finds the slots the widget holds for this session and strips the Hold word from each hand's
    /// slot. It returns without change unless both the caller's kind flag and the global switch are
    /// on.
    /// </summary>
    private static void Strip(bool tapOn, Il2CppObjectBase session, IInteractionWidgetProvider provider)
    {
        if (!tapOn || !EasyKeyConfig.HoldPromptStripOn)
        {
            return;
        }
        try
        {
            // TryCast gives null when the object is not of the target type, so any other session
            // or provider ends the call without change.
            var user = session?.TryCast<IInteractionWidgetUser>();
            var widget = provider?.TryCast<InteractWidget>();
            if (user == null || widget == null)
            {
                return;
            }
            // _interactions maps each widget user to a collection whose entry values are pairs of
            // slots. Checking ContainsKey first avoids the indexer throwing for a session the
            // widget has not registered.
            var byUser = widget._interactions;
            if (byUser == null || !byUser.ContainsKey(user))
            {
                return;
            }
            var bySlot = byUser[user];
            if (bySlot == null)
            {
                return;
            }
            var enumerator = bySlot.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Each entry's value holds one slot per hand, and both are passed on because
                // StripSlot accepts null.
                var byHand = enumerator.Current.Value;
                StripSlot(byHand.Item1);
                StripSlot(byHand.Item2);
            }
        }
        catch (Exception e)
        {
            // Every exception is logged and swallowed, so the postfix never throws into the game's
            // widget update, and the prompt simply keeps its text.
            Plugin.Log.LogWarning($"HoldPromptStrip: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Only slots flagged _requiresHold are touched, so a tap prompt that happens to contain the
    /// same word is left alone.
    /// </summary>
    private static void StripSlot(InteractSlot slot)
    {
        if (slot == null || !slot._requiresHold)
        {
            return;
        }
        var text = slot.keyText;
        if (text == null)
        {
            return;
        }
        var shown = text.text;
        if (string.IsNullOrEmpty(shown))
        {
            return;
        }
        var word = HoldWord();
        // The match is ordinal and case-sensitive, so the text must contain the word exactly as
        // the localization lookup or the fallback gives it.
        if (string.IsNullOrEmpty(word) || shown.IndexOf(word, StringComparison.Ordinal) < 0)
        {
            return;
        }
        // The word is removed everywhere it occurs, runs of whitespace are collapsed and the ends
        // are trimmed. For example, "Hold  [E]" becomes "  [E]", then " [E]", then "[E]".
        var stripped = Regex.Replace(shown.Replace(word, ""), @"\s+", " ").Trim();
        if (stripped != shown)
        {
            text.text = stripped;
        }
    }

    /// <summary>
    /// Gives the cached Hold word, running the localization lookup only on the first call.
    /// </summary>
    private static string HoldWord()
    {
        if (_wordResolved)
        {
            return _word;
        }
        _wordResolved = true;
        try
        {
            var loc = LocalizationManager.Instance;
            if (loc != null)
            {
                // The placeholder is removed and the remainder trimmed, so a format of "Hold {0}"
                // would give "Hold". A null manager or an empty format leaves _word unset.
                var format = loc.Loc("misc.ui_hold_format", false);
                if (!string.IsNullOrEmpty(format))
                {
                    _word = format.Replace("{0}", "").Trim();
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"HoldPromptStrip: hold word lookup threw: {e.GetType().Name}: {e.Message}");
        }
        // The English word is used when the manager is missing, the format is empty, the lookup
        // throws, or nothing is left once the placeholder is removed. Because _wordResolved is
        // already set, this choice then stays in place.
        if (string.IsNullOrEmpty(_word))
        {
            _word = "Hold";
        }
        return _word;
    }
}
