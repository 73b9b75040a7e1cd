using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace AskaEasyKey.Older
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        public const string PluginGuid = "ixretro.easykey";
        public const string PluginName = "Easy Key";
        public const string PluginVersion = "1.1.0";

        internal static BepInEx.Logging.ManualLogSource Log;

        // True only in Debug builds.
        internal static readonly bool DebugLogging =
#if DEBUG
            true;
#else
            false;
#endif

        public override void Load()
        {
            Log = base.Log;
            AskaShared.Game.ModStrings.Init(Log, "[EasyKey][strings]");
            EasyKeyConfig.Init(Config);

            Log.LogInfo(
                $"{PluginName}: resolved switches - MasterEnabled={EasyKeyConfig.MasterEnabled}, " +
                $"DropAllModifierOn={EasyKeyConfig.DropAllModifierOn}, " +
                $"InstantMultiPickupOn={EasyKeyConfig.InstantMultiPickupOn}, " +
                $"TapGatherOn={EasyKeyConfig.TapGatherOn}, " +
                $"TapHarvestOn={EasyKeyConfig.TapHarvestOn}, " +
                $"TapBuildOn={EasyKeyConfig.TapBuildOn}, " +
                $"TapDrinkOn={EasyKeyConfig.TapDrinkOn}, " +
                $"TapFireOn={EasyKeyConfig.TapFireOn}, " +
                $"AutoWorkshopsOn={EasyKeyConfig.AutoWorkshopsOn}, " +
                $"AutoRotateOn={EasyKeyConfig.AutoRotateOn}, " +
                $"AutoQuenchOn={EasyKeyConfig.AutoQuenchOn}, " +
                $"TapToolSwapOn={EasyKeyConfig.TapToolSwapOn}, " +
                $"AutoMoveOn={EasyKeyConfig.AutoMoveOn}, " +
                $"HoldPromptStripOn={EasyKeyConfig.HoldPromptStripOn}, " +
                $"ItemMenuOn={EasyKeyConfig.ItemMenuOn}, " +
                $"EnhancedDialogOn={EasyKeyConfig.EnhancedDialogOn}.");

            ClassInjector.RegisterTypeInIl2Cpp<EasyKeyTool>();

            if (EasyKeyConfig.MasterEnabled)
            {
                Harmony.CreateAndPatchAll(typeof(CharacterSpawnPatch));
                Harmony.CreateAndPatchAll(typeof(PickupSlots));
                Harmony.CreateAndPatchAll(typeof(PickupRadius));
                Harmony.CreateAndPatchAll(typeof(DropAllStacks));
                Harmony.CreateAndPatchAll(typeof(TapToWorkHarvest));
                Harmony.CreateAndPatchAll(typeof(TapToWorkGather));
                Harmony.CreateAndPatchAll(typeof(TapToWorkBuild));
                Harmony.CreateAndPatchAll(typeof(TapToWorkAnvil));
                Harmony.CreateAndPatchAll(typeof(AnvilHoldInput));
                Harmony.CreateAndPatchAll(typeof(TapToWorkDrink));
                Harmony.CreateAndPatchAll(typeof(TapToWorkFire));
                Harmony.CreateAndPatchAll(typeof(TapToWorkMatchTarget));
                Harmony.CreateAndPatchAll(typeof(AutoMove));
                Harmony.CreateAndPatchAll(typeof(HoldPromptStrip));

                // The item menu's right-click hook is installed only when the menu is on.
                if (EasyKeyConfig.ItemMenuOn)
                {
                    Harmony.CreateAndPatchAll(typeof(ItemMenuRightClick));
                }

                if (EasyKeyConfig.EnhancedDialogOn)
                {
                    Harmony.CreateAndPatchAll(typeof(EntryDialogPatches));
                }
            }
            else
            {
                Log.LogInfo($"{PluginName}: Enabled=false. No patch is installed and nothing in the game is changed.");
            }

            EasyKeyConfig.MarkLoadComplete();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        public override bool Unload()
        {
            Log.LogInfo($"{PluginName}: Unload fired.");
            PickupSlots.RestoreHoldInput();
            ItemMenu.Close();
            return base.Unload();
        }
    }
}
