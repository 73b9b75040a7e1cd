// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Type), which Lib.Harmony lacks: a static
// extension that hands on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
