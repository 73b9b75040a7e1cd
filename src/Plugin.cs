using AskaShared.Game;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SSSGame;
using UnityEngine.InputSystem;

namespace AskaEasyKey;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "ixretro.easykey";
    public const string PluginName = "Easy Key";
    public const string PluginVersion = "1.3.0";

    internal static ManualLogSource Log;
    // True only in Debug builds.
    internal static readonly bool DebugLogging =
#if DEBUG
        true;
#else
        false;
#endif

    public override void Load()
    {
        // Assigned first, since the string, config and switch set-up below log through it.
        Log = base.Log;
        ModStrings.Init(Log, "[EasyKey][strings]");

        EasyKeyConfig.Init(Config);
        Log.LogInfo($"{PluginName}: resolved switches - {EasyKeyConfig.DescribeSwitches()}.");

        // Injected before LocalPlayerTool.Register, which is handed typeof(EasyKeyTool) as a
        // component type and needs it known to IL2CPP.
        ClassInjector.RegisterTypeInIl2Cpp<EasyKeyTool>();
        ClassInjector.RegisterTypeInIl2Cpp<LoadScreenTicker>();
        ClassInjector.RegisterTypeInIl2Cpp<ResumeButtonColumn>();

        EasyKeyConfig.SwitchChanged += OnSwitchChanged;

        // The patches below are applied whether or not Enabled is true.
        if (!EasyKeyConfig.MasterEnabled)
        {
            Log.LogInfo(
                $"{PluginName}: Enabled=false. Every patch passes through to the game and nothing "
                + "in it is changed until Enabled is turned on.");
        }

        LocalPlayerTool.Register(
            Log, "EasyKey_Tool", UnityEngine.Vector3.zero, new[] { typeof(EasyKeyTool) });

        Harmony.CreateAndPatchAll(typeof(PickupSlots));
        Harmony.CreateAndPatchAll(typeof(PickupRadius));
        Harmony.CreateAndPatchAll(typeof(DropAllStacks));
        Harmony.CreateAndPatchAll(typeof(TapToWorkHarvest));
        Harmony.CreateAndPatchAll(typeof(TapToWorkGather));
        Harmony.CreateAndPatchAll(typeof(TapToWorkBuild));
        Harmony.CreateAndPatchAll(typeof(TapToWorkRepair));
        Harmony.CreateAndPatchAll(typeof(TapToWorkAnvil));
        Harmony.CreateAndPatchAll(typeof(AnvilHoldInput));
        Harmony.CreateAndPatchAll(typeof(TapToWorkDrink));
        Harmony.CreateAndPatchAll(typeof(TapToWorkFire));
        Harmony.CreateAndPatchAll(typeof(TapToWorkMatchTarget));
        Harmony.CreateAndPatchAll(typeof(AutoMove));
        Harmony.CreateAndPatchAll(typeof(HoldPromptStrip));
        Harmony.CreateAndPatchAll(typeof(ItemMenuRightClick));
        Harmony.CreateAndPatchAll(typeof(EntryDialogPatches));
        Harmony.CreateAndPatchAll(typeof(LoadScreen));
        Harmony.CreateAndPatchAll(typeof(ResumeButton));

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private static void OnSwitchChanged(EasyKeySwitch which, bool on)
    {
        // Only turning a switch off needs cleanup here: an open item menu is closed, and a pending
        // load screen is dropped.
        if (on)
            return;
        if (which == EasyKeySwitch.ItemMenu)
        {
            ItemMenu.Close();
            return;
        }
        if (which == EasyKeySwitch.LoadScreen)
            LoadScreen.ClearPending();
    }

    public override bool Unload()
    {
        if (DebugLogging)
        {
            Log.LogInfo($"{PluginName}: Unload fired.");
        }
        // Puts the hold flag back on the game's config asset and closes the item menu before the
        // base unload runs.
        PickupSlots.RestoreHoldInput();
        ItemMenu.Close();
        return base.Unload();
    }
}
