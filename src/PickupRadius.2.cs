using Il2CppInterop.Runtime;
using SSSGame;
using SSSGame.Network;
using HarmonyLib;

namespace AskaEasyKey.Older
{
    /// <summary>
    /// Widens the radius a multi-pickup press considers.
    /// </summary>
    /// <remarks>
    /// The query reads its diameter from <c>NetworkInteractionTable.multiInteractionRange</c>.
    /// It is set wide for the duration of the query and put back right after it.
    /// </remarks>
    [HarmonyPatch]
    public static class PickupRadius
    {
        /// <summary>How many widened queries are logged.</summary>
        private const int LoggedInstances = 3;

        /// <summary>
        /// Counts restored queries and is never reset, so only the first few in a session are
        /// logged.
        /// </summary>
        private static int _queriesWidened;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MultiInteractionProxy), nameof(MultiInteractionProxy.FindAllInteractionsAround))]
        public static void BeforeFind(MultiInteractionProxy __instance, out float __state)
        {
            // NaN marks that nothing was widened. The postfix then leaves the range alone, so a
            // setting of zero or less keeps the game's range.
            __state = float.NaN;

            float radius = EasyKeyConfig.MultiPickupRadius.Value;
            if (radius <= 0f || __instance == null)
            {
                return;
            }

            NetworkInteractionTable table = __instance._interactionTable;
            if (table == null)
            {
                return;
            }

            // The table's range is a diameter.
            __state = table.multiInteractionRange;
            // Example: a radius of 5 m gives a diameter of 10.
            table.multiInteractionRange = radius * 2f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MultiInteractionProxy), nameof(MultiInteractionProxy.FindAllInteractionsAround))]
        public static void AfterFind(MultiInteractionProxy __instance, float __state)
        {
            // Skipped when the prefix changed nothing, so a range it never saved is not
            // overwritten.
            if (float.IsNaN(__state) || __instance == null) return;

            NetworkInteractionTable table = __instance._interactionTable;
            if (table == null) return;

            // Restored before the log, so the widened range is not left in place if logging fails.
            // The log shows the game's own diameter.
            table.multiInteractionRange = __state;

            _queriesWidened++;
            if (_queriesWidened <= LoggedInstances)
            {
                Plugin.Log.LogInfo(
                    $"PickupRadius: found {table.multiInteractionItems?.Count ?? -1} items within " +
                    $"{EasyKeyConfig.MultiPickupRadius.Value} m (game diameter {__state} m). " +
                    $"The game takes at most {table.maxInteractablesCountPerMultiInteraction} per press (#{_queriesWidened}).");
            }
        }
    }
}
