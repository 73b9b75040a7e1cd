/*
 * Keeps a snapshot of which of this mod's features are in effect, built from BepInEx config
 * entries, and tells subscribers when a feature's effective state flips. Init binds every entry
 * and then runs a first Rebuild, which fills the snapshot without reporting anything. After that
 * it subscribes to the config file's change and reload events, so each edit runs Rebuild again.
 * Rebuild gates each feature by the master switch and copies only the differences into the shared
 * State array. It then logs each change if debug logging is on and raises SwitchChanged for it.
 * Readers use the On properties or IsOn, which are cheap array reads. Init must run first: until
 * then every switch reads as off and the entry properties are null.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;

namespace AskaEasyKey
{
    /// <summary>
    /// One switch in this mod, and where it is turned on and off.
    /// </summary>
    public enum EasyKeySwitch
    {
        /// <summary>
        /// Each member's integer value is its index into State, so the order here is the order of
        /// the snapshot. A new member also needs its own entry bound in Init and a line in Rebuild;
        /// without them it always reads as off.
        /// </summary>
        Master,
        DropAllModifier,
        InstantMultiPickup,
        TapGather,
        TapHarvest,
        TapBuild,
        TapRepair,
        TapDrink,
        TapFire,
        AutoWorkshops,
        AutoRotate,
        AutoQuench,
        TapToolSwap,
        AutoMove,
        HoldPromptStrip,
        ItemMenu,
        EnhancedDialog,
        LoadScreen,
        ResumeButton
    }

    /// <summary>
    /// Every setting this plugin reads, behind one place to ask whether it is on.
    ///
    /// The snapshot is read on every tap and every frame, so the master and feature switches are
    /// kept as plain flags instead of being re-derived from the config entries each time. An edit
    /// to the config file rebuilds the snapshot and, with debug logging on, draws one log line per
    /// switch that actually changed, which is quiet when someone saves the file without editing it.
    /// </summary>
    internal static class EasyKeyConfig
    {
        /// <summary>
        /// Every entry is bound under this one config section, and the same name prefixes each
        /// change line in the log.
        /// </summary>
        private const string Section = "Easy Key";

        /// <summary>
        /// Enum.GetValues returns the members sorted by value. With the default numbering 0 to 18,
        /// position i holds the switch whose value is i, and DescribeSwitches and Rebuild rely on
        /// this to turn an index back into a switch.
        /// </summary>
        private static readonly EasyKeySwitch[] AllSwitches =
            (EasyKeySwitch[])Enum.GetValues(typeof(EasyKeySwitch));

        /// <summary>
        /// Indexed by the switch's integer value and written only by Rebuild. It is all false until
        /// Init runs its first Rebuild.
        /// </summary>
        private static readonly bool[] State = new bool[AllSwitches.Length];

        /// <summary>
        /// Stays false during Init's first Rebuild, so the starting values load into State without
        /// counting as changes, logging or raising SwitchChanged.
        /// </summary>
        private static bool _snapshotBuilt;

        /// <summary>
        /// Raised once for each switch whose effective value changed, only after the whole snapshot
        /// is updated. The bool is the new value with the master switch already applied.
        /// </summary>
        internal static event Action<EasyKeySwitch, bool> SwitchChanged;

        /// <summary>
        /// These hold the raw per-feature setting, not gated by the master switch, and are null
        /// before Init. Feature code reads the On properties instead.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<bool> DropAllModifierEnabled { get; private set; }
        internal static ConfigEntry<bool> InstantMultiPickupEnabled { get; private set; }
        internal static ConfigEntry<bool> TapGatherEnabled { get; private set; }
        internal static ConfigEntry<bool> TapHarvestEnabled { get; private set; }
        internal static ConfigEntry<bool> TapBuildEnabled { get; private set; }
        internal static ConfigEntry<bool> TapRepairEnabled { get; private set; }
        internal static ConfigEntry<bool> TapDrinkEnabled { get; private set; }
        internal static ConfigEntry<bool> TapFireEnabled { get; private set; }
        internal static ConfigEntry<bool> AutoWorkshopsEnabled { get; private set; }
        internal static ConfigEntry<bool> AutoRotateEnabled { get; private set; }
        internal static ConfigEntry<bool> AutoQuenchEnabled { get; private set; }
        internal static ConfigEntry<bool> TapToolSwapEnabled { get; private set; }
        internal static ConfigEntry<bool> AutoMoveEnabled { get; private set; }
        internal static ConfigEntry<bool> HoldPromptStripEnabled { get; private set; }
        internal static ConfigEntry<bool> ItemMenuEnabled { get; private set; }
        internal static ConfigEntry<bool> EnhancedDialogEnabled { get; private set; }
        internal static ConfigEntry<bool> LoadScreenEnabled { get; private set; }
        internal static ConfigEntry<bool> ResumeButtonEnabled { get; private set; }

        /// <summary>
        /// The keys and the tap window are not part of the snapshot, so code reads their Value
        /// directly, and editing them never raises SwitchChanged.
        /// </summary>
        internal static ConfigEntry<KeyCode> MenuTriggerKey { get; private set; }
        internal static ConfigEntry<KeyCode> MenuTriggerModifier { get; private set; }
        internal static ConfigEntry<KeyCode> DropAllModifier { get; private set; }
        internal static ConfigEntry<int> AutoMoveTapWindowMs { get; private set; }

        /// <summary>
        /// The raw Enabled value as of the last Rebuild.
        /// </summary>
        internal static bool MasterEnabled => State[(int)EasyKeySwitch.Master];
        /// <summary>
        /// Each of these returns the feature's own setting ANDed with the master switch. For
        /// example, with Enabled false and TapGatherEnabled true, TapGatherOn is false.
        /// </summary>
        internal static bool DropAllModifierOn => State[(int)EasyKeySwitch.DropAllModifier];
        internal static bool InstantMultiPickupOn => State[(int)EasyKeySwitch.InstantMultiPickup];
        internal static bool TapGatherOn => State[(int)EasyKeySwitch.TapGather];
        internal static bool TapHarvestOn => State[(int)EasyKeySwitch.TapHarvest];
        internal static bool TapBuildOn => State[(int)EasyKeySwitch.TapBuild];
        internal static bool TapRepairOn => State[(int)EasyKeySwitch.TapRepair];
        internal static bool TapDrinkOn => State[(int)EasyKeySwitch.TapDrink];
        internal static bool TapFireOn => State[(int)EasyKeySwitch.TapFire];
        internal static bool AutoWorkshopsOn => State[(int)EasyKeySwitch.AutoWorkshops];
        internal static bool AutoRotateOn => State[(int)EasyKeySwitch.AutoRotate];
        internal static bool AutoQuenchOn => State[(int)EasyKeySwitch.AutoQuench];
        internal static bool TapToolSwapOn => State[(int)EasyKeySwitch.TapToolSwap];
        internal static bool AutoMoveOn => State[(int)EasyKeySwitch.AutoMove];
        internal static bool HoldPromptStripOn => State[(int)EasyKeySwitch.HoldPromptStrip];
        internal static bool ItemMenuOn => State[(int)EasyKeySwitch.ItemMenu];
        internal static bool EnhancedDialogOn => State[(int)EasyKeySwitch.EnhancedDialog];
        internal static bool LoadScreenOn => State[(int)EasyKeySwitch.LoadScreen];
        internal static bool ResumeButtonOn => State[(int)EasyKeySwitch.ResumeButton];

        /// <summary>
        /// Has the same effect as the named properties, for code that holds the switch as a value.
        /// </summary>
        internal static bool IsOn(EasyKeySwitch which) => State[(int)which];

        /// <summary>
        /// Like the keys, this is read live and left out of the snapshot. Per its description, 0
        /// means the game's own reach is kept.
        /// </summary>
        internal static ConfigEntry<float> MultiPickupRadius { get; private set; }

        /// <summary>
        /// Binds the config entries, builds the snapshot, and starts watching the file.
        /// </summary>
        internal static void Init(ConfigFile file)
        {
            // BepInEx's Bind creates the entry with the given default, or loads the value already
            // saved under this section and key. The description text is written into the config
            // file.
            Enabled = file.Bind(Section, "Enabled", true,
                "Master on/off switch for this mod.");
            DropAllModifierEnabled = file.Bind(Section, "DropAllModifierEnabled", true,
                "Let DropAllModifier plus the game's drop key on an item drop every stack of that " +
                "item's type at once.");
            InstantMultiPickupEnabled = file.Bind(Section, "InstantMultiPickupEnabled", true,
                "Put pick-up-everything-nearby on E as a single press, and retire the single-item pickup.");
            TapGatherEnabled = file.Bind(Section, "TapGatherEnabled", true,
                "Gather on one press: the first press starts gathering and it continues with the key " +
                "released, the second press stops it.");
            TapHarvestEnabled = file.Bind(Section, "TapHarvestEnabled", true,
                "Chop and mine on one press: the first press starts the action and it continues with " +
                "the key released, the second press stops it.");
            TapBuildEnabled = file.Bind(Section, "TapBuildEnabled", true,
                "Build on one press: the first press starts hammering and it continues with the key " +
                "released, the second press stops it.");
            TapRepairEnabled = file.Bind(Section, "TapRepairEnabled", true,
                "Repair a damaged structure or boat on one press: the first press starts repairing and " +
                "it continues with the key released, the second press stops it. Rebuild and salvage are " +
                "unchanged.");
            TapDrinkEnabled = file.Bind(Section, "TapDrinkEnabled", true,
                "Drink from a well or water source on one press: the first press starts drinking and it " +
                "continues with the key released, the second press stops it, and it stops by itself when " +
                "thirst is quenched.");
            TapFireEnabled = file.Bind(Section, "TapFireEnabled", true,
                "Light or put out a fire on one press: the first press starts it and it continues with " +
                "the key released, the second press stops it, and it ends by itself when the fire " +
                "catches or goes out.");
            AutoWorkshopsEnabled = file.Bind(Section, "AutoWorkshopsEnabled", true,
                "Automate the hold work at workshops. At the anvil and the woodworking bench, one " +
                "press starts the work and it continues with the key released, and a second press " +
                "stops it.");
            AutoRotateEnabled = file.Bind(Section, "AutoRotateEnabled", true,
                "Wherever a worked piece must be turned to reach every side, such as the anvil and " +
                "the woodworking bench, turn it to the next side by itself as each side is finished, " +
                "using the game's own turn rule, so you never press the rotate key.");
            AutoQuenchEnabled = file.Bind(Section, "AutoQuenchEnabled", true,
                "At the anvil and woodworking bench, quench the piece by itself once every side is " +
                "finished, so you never press the quench key.");
            TapToolSwapEnabled = file.Bind(Section, "TapToolSwapEnabled", true,
                "When a tap needs a different tool, keep the action alive until the tool is in hand so " +
                "one tap still starts it.");
            AutoMoveEnabled = file.Bind(Section, "AutoMoveEnabled", true,
                "Double-tap a movement key to walk in that direction until any movement key is pressed " +
                "or the context changes.");
            HoldPromptStripEnabled = file.Bind(Section, "HoldPromptStripEnabled", true,
                "Remove the stray 'Hold' word from the prompt of interactions this mod turns into " +
                "one tap (harvest, gather, build, repair, fire, anvil). The key and label stay; " +
                "real holds keep their word.");
            ItemMenuEnabled = file.Bind(Section, "ItemMenuEnabled", true,
                "Open a menu of move and drop actions on an item slot with MenuTriggerKey.");
            EnhancedDialogEnabled = file.Bind(Section, "EnhancedDialogEnabled", true,
                "In dialogs where you type a name, password or count, start with the field ready to " +
                "type and its text selected, and confirm with Enter.");
            LoadScreenEnabled = file.Bind(Section, "LoadScreenEnabled", true,
                "On the load screen, a click, Space or controller confirm on the selected save keeps " +
                "it selected, so the Load button stays, and a double-click on a save starts it.");
            ResumeButtonEnabled = file.Bind(Section, "ResumeButtonEnabled", true,
                "Show a Resume button at the top of the title screen's buttons that starts your most " +
                "recent save at once, with no load screen. A change takes effect the next time the " +
                "title screen shows.");

            // Held together with the game's drop key. Its value is read when the drop happens, not
            // taken from the snapshot.
            DropAllModifier = file.Bind(Section, "DropAllModifier", KeyCode.LeftControl,
                "The modifier held while pressing the game's drop key to drop every stack of a type. " +
                "Held drops all; the plain drop key still drops one. LeftControl also crouches and is a " +
                "menu click modifier in the game; both firing is harmless.");
            // A whole number of milliseconds with a default of 300. How the window is measured
            // happens where the value is read.
            AutoMoveTapWindowMs = file.Bind(Section, "AutoMoveTapWindowMs", 300,
                "How long, in milliseconds, the second tap of a movement key has to arrive to count " +
                "as a double-tap.");
            // Defaults to the middle mouse button. A modifier of KeyCode.None, set below, means no
            // extra key has to be held.
            MenuTriggerKey = file.Bind(Section, "MenuTriggerKey", KeyCode.Mouse2,
                "The key or mouse button that opens the item menu on the item slot under the cursor. " +
                "Mouse2 is the middle button. Mouse1, the right button, opens the menu on a quick " +
                "click in place of the game's stack move, and a held right-click still adds the item " +
                "to the quickbar. Any other key the game already uses in the inventory, such as the " +
                "drop key, runs both actions.");
            MenuTriggerModifier = file.Bind(Section, "MenuTriggerModifier", KeyCode.None,
                "A key that must be held with MenuTriggerKey to open the item menu, such as " +
                "LeftControl. None needs no modifier.");
            // A float in meters with a default of 25.
            MultiPickupRadius = file.Bind(Section, "MultiPickupRadius", 25.0f,
                "How far, in meters, pick-up-everything-nearby reaches from the item you aim at, " +
                "measured along the ground. 0 keeps the game's own reach.");

            // Rebuild reads every entry's Value, so it must come after all the Bind calls. The
            // flag is set only afterwards, so this first pass reports nothing.
            Rebuild();
            _snapshotBuilt = true;

            // Subscribing after the first build means every event finds a complete snapshot. An
            // edited value and a reloaded file both lead to the same full Rebuild.
            file.SettingChanged += OnSettingChanged;
            file.ConfigReloaded += OnConfigReloaded;
        }

        /// <summary>
        /// The current switches as one line, for the startup log.
        /// </summary>
        internal static string DescribeSwitches()
        {
            // Builds one "Name=value" pair per switch in enum order. The result looks like
            // "Master=True, DropAllModifier=True, ..." because bool formats as True or False.
            var parts = new string[AllSwitches.Length];
            for (int i = 0; i < AllSwitches.Length; i++)
                parts[i] = $"{AllSwitches[i]}={State[i]}";
            return string.Join(", ", parts);
        }

        /// <summary>
        /// The event arguments are ignored and the whole snapshot is recomputed. A change to a key
        /// or number entry therefore finds no differing switch and stays silent.
        /// </summary>
        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            Rebuild();
        }

        private static void OnConfigReloaded(object sender, EventArgs args)
        {
            Rebuild();
        }

        /// <summary>
        /// Recomputes the switches and logs each one that changed. The master switch is applied on
        /// top of the rest, so flipping it off is seen as every feature going off at once.
        /// </summary>
        private static void Rebuild()
        {
            // The master value is read once, so every feature in this pass is gated against the
            // same value.
            bool master = Enabled.Value;
            // The new values are gathered apart from State, and State is touched only in the loop
            // below, one entry per difference.
            var next = new bool[AllSwitches.Length];
            next[(int)EasyKeySwitch.Master] = master;
            next[(int)EasyKeySwitch.DropAllModifier] = master && DropAllModifierEnabled.Value;
            next[(int)EasyKeySwitch.InstantMultiPickup] = master && InstantMultiPickupEnabled.Value;
            next[(int)EasyKeySwitch.TapGather] = master && TapGatherEnabled.Value;
            next[(int)EasyKeySwitch.TapHarvest] = master && TapHarvestEnabled.Value;
            next[(int)EasyKeySwitch.TapBuild] = master && TapBuildEnabled.Value;
            next[(int)EasyKeySwitch.TapRepair] = master && TapRepairEnabled.Value;
            next[(int)EasyKeySwitch.TapDrink] = master && TapDrinkEnabled.Value;
            next[(int)EasyKeySwitch.TapFire] = master && TapFireEnabled.Value;
            next[(int)EasyKeySwitch.AutoWorkshops] = master && AutoWorkshopsEnabled.Value;
            next[(int)EasyKeySwitch.AutoRotate] = master && AutoRotateEnabled.Value;
            next[(int)EasyKeySwitch.AutoQuench] = master && AutoQuenchEnabled.Value;
            next[(int)EasyKeySwitch.TapToolSwap] = master && TapToolSwapEnabled.Value;
            next[(int)EasyKeySwitch.AutoMove] = master && AutoMoveEnabled.Value;
            next[(int)EasyKeySwitch.HoldPromptStrip] = master && HoldPromptStripEnabled.Value;
            next[(int)EasyKeySwitch.ItemMenu] = master && ItemMenuEnabled.Value;
            next[(int)EasyKeySwitch.EnhancedDialog] = master && EnhancedDialogEnabled.Value;
            next[(int)EasyKeySwitch.LoadScreen] = master && LoadScreenEnabled.Value;
            next[(int)EasyKeySwitch.ResumeButton] = master && ResumeButtonEnabled.Value;

            // Allocated only when the first difference is recorded. It stays null when nothing
            // changed or during Init's first pass, which then returns early.
            List<EasyKeySwitch> changed = null;
            for (int i = 0; i < next.Length; i++)
            {
                // Switches that did not change are skipped, so saving the file unedited produces
                // no log line and no event.
                if (State[i] == next[i])
                    continue;
                State[i] = next[i];
                // During Init's build, State still takes the new value but the change is not
                // collected.
                if (_snapshotBuilt)
                    (changed ??= new List<EasyKeySwitch>()).Add(AllSwitches[i]);
            }
            // Here the snapshot is fully updated. Suppose every feature is set on and Enabled is
            // then turned off: all 19 entries differ, and they are reported with Master first,
            // because it has index 0.
            if (changed == null)
                return;

            // Every subscriber is told after the whole snapshot is rebuilt, so none of them reads a
            // half-updated set of switches while another switch is still being applied.
            foreach (EasyKeySwitch which in changed)
            {
                // State already holds the new value here, so this equals the value computed into
                // next for this switch.
                bool on = State[(int)which];
                // Change lines are written only when the plugin's debug logging is on. The event
                // below is raised either way.
                if (Plugin.DebugLogging)
                    Plugin.Log.LogInfo($"{Section}: {which} is now {(on ? "on" : "off")}.");
                // Subscribers hear about changes one switch at a time, in enum order. Each
                // receives the switch and its new effective value.
                SwitchChanged?.Invoke(which, on);
            }
        }
    }
}
