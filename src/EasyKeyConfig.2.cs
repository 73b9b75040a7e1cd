/*
 * Binds the mod's settings under one section of a BepInEx config file and turns the feature
 * switches into fixed effective flags. Init must run first: it binds each entry, records the
 * on/off switches as reload-only, subscribes to the file's change event, and then computes every
 * ...On flag once as the master switch ANDed with that feature's own switch. The key, modifier,
 * tap window and radius stay exposed as their bound entries. Until MarkLoadComplete is called, the
 * change handler does nothing; after it, editing a reload-only switch only logs an error and
 * leaves the flags as Init set them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace AskaEasyKey.Older;

internal static class EasyKeyConfig
{
    /// <summary>
    /// BepInEx finds a stored value by section and key, so renaming this makes every entry fall
    /// back to its default in existing config files.
    /// </summary>
    private const string Section = "Easy Key";

    // Entries that cannot take effect until the game is restarted.
    private static readonly HashSet<ConfigEntryBase> ReloadOnly = new();

    // Set only when every entry has been read and its field filled. Guards the change notice so it
    // cannot name an entry before it has its value.
    private static bool _loadComplete;

    /// <summary>
    /// Each bound entry stays null until Init assigns it, so reading one earlier throws a
    /// NullReferenceException.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
    internal static ConfigEntry<bool> DropAllModifierEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> InstantMultiPickupEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> TapGatherEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> TapHarvestEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> TapBuildEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> TapDrinkEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> TapFireEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> AutoWorkshopsEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> AutoRotateEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> AutoQuenchEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> TapToolSwapEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> AutoMoveEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> HoldPromptStripEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> ItemMenuEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> EnhancedDialogEnabled { get; private set; } = null!;
    /// <summary>
    /// These five settings are bound with file.Bind directly, not BindReload, so they are not in
    /// ReloadOnly, get no next-launch note in their description, and editing them logs nothing.
    /// </summary>
    internal static ConfigEntry<KeyCode> MenuTriggerKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> MenuTriggerModifier { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> DropAllModifier { get; private set; } = null!;
    internal static ConfigEntry<int> AutoMoveTapWindowMs { get; private set; } = null!;
    internal static ConfigEntry<float> MultiPickupRadius { get; private set; } = null!;

    // Effective values: Enabled gates every sub-option so turning the mod off takes
    // effect at the next game start without rebinding the sub-options.
    internal static bool MasterEnabled { get; private set; }
    /// <summary>
    /// Before Init runs, all of these flags are false, so every feature reads as off.
    /// </summary>
    internal static bool DropAllModifierOn { get; private set; }
    internal static bool InstantMultiPickupOn { get; private set; }
    internal static bool TapGatherOn { get; private set; }
    internal static bool TapHarvestOn { get; private set; }
    internal static bool TapBuildOn { get; private set; }
    internal static bool TapDrinkOn { get; private set; }
    internal static bool TapFireOn { get; private set; }
    internal static bool AutoWorkshopsOn { get; private set; }
    internal static bool AutoRotateOn { get; private set; }
    internal static bool AutoQuenchOn { get; private set; }
    internal static bool TapToolSwapOn { get; private set; }
    internal static bool AutoMoveOn { get; private set; }
    internal static bool HoldPromptStripOn { get; private set; }
    internal static bool ItemMenuOn { get; private set; }
    internal static bool EnhancedDialogOn { get; private set; }

    /// <summary>
    /// Init is meant to run once. A second call would subscribe OnSettingChanged again, and each
    /// reload-only change would then be logged twice.
    /// </summary>
    internal static void Init(ConfigFile file)
    {
        Enabled = BindReload(file, "Enabled", true,
            "Master on/off switch for this mod.");
        DropAllModifierEnabled = BindReload(file, "DropAllModifierEnabled", true,
            "Let DropAllModifier plus the game's drop key on an item drop every stack of that item's type at once.");
        InstantMultiPickupEnabled = BindReload(file, "InstantMultiPickupEnabled", true,
            "Put pick-up-everything-nearby on E as a single press, and retire the single-item pickup.");
        TapGatherEnabled = BindReload(file, "TapGatherEnabled", true,
            "Gather on one press: the first press starts gathering and it continues with the key released, the second press stops it.");
        TapHarvestEnabled = BindReload(file, "TapHarvestEnabled", true,
            "Chop and mine on one press: the first press starts the action and it continues with the key released, the second press stops it.");
        TapBuildEnabled = BindReload(file, "TapBuildEnabled", true,
            "Build and repair at a station on one press: the first press starts hammering and it continues with the key released, the second press stops it.");
        TapDrinkEnabled = BindReload(file, "TapDrinkEnabled", true,
            "Drink from a well or water source on one press: the first press starts drinking and it continues with the key released, the second press stops it, and it stops by itself when thirst is quenched.");
        TapFireEnabled = BindReload(file, "TapFireEnabled", true,
            "Light or put out a fire on one press: the first press starts it and it continues with the key released, the second press stops it, and it ends by itself when the fire catches or goes out.");
        AutoWorkshopsEnabled = BindReload(file, "AutoWorkshopsEnabled", true,
            "Automate the hold work at workshops. At the anvil and the woodworking bench, one press starts the work and it continues with the key released, and a second press stops it.");
        AutoRotateEnabled = BindReload(file, "AutoRotateEnabled", true,
            "Wherever a worked piece must be turned to reach every side, such as the anvil and the woodworking bench, turn it to the next side by itself as each side is finished, using the game's own turn rule, so you never press the rotate key.");
        AutoQuenchEnabled = BindReload(file, "AutoQuenchEnabled", true,
            "At the anvil and woodworking bench, quench the piece by itself once every side is finished, so you never press the quench key.");
        TapToolSwapEnabled = BindReload(file, "TapToolSwapEnabled", true,
            "When a tap needs a different tool, keep the action alive until the tool is in hand so one tap still starts it.");
        AutoMoveEnabled = BindReload(file, "AutoMoveEnabled", true,
            "Double-tap a movement key to walk in that direction until any movement key is pressed or the context changes.");
        HoldPromptStripEnabled = BindReload(file, "HoldPromptStripEnabled", true,
            "Remove the stray 'Hold' word from the prompt of interactions this mod turns into one tap (harvest, gather, build, fire, anvil). The key and label stay; real holds keep their word.");
        ItemMenuEnabled = BindReload(file, "ItemMenuEnabled", true,
            "Open a menu of move and drop actions on an item slot with MenuTriggerKey.");
        EnhancedDialogEnabled = BindReload(file, "EnhancedDialogEnabled", true,
            "In dialogs where you type a name, password or count, start with the field ready to type and its text selected, and confirm with Enter.");
        // The default is LeftControl. The description notes the overlap with crouch and the menu
        // click modifier.
        DropAllModifier = file.Bind(Section, "DropAllModifier", KeyCode.LeftControl,
            "The modifier held while pressing the game's drop key to drop every stack of a type. Held drops all; the plain drop key still drops one. LeftControl also crouches and is a menu click modifier in the game; both firing is harmless.");
        // The value is stored as an integer number of milliseconds, with a default of 300.
        AutoMoveTapWindowMs = file.Bind(Section, "AutoMoveTapWindowMs", 300,
            "How long, in milliseconds, the second tap of a movement key has to arrive to count as a double-tap.");
        MenuTriggerKey = file.Bind(Section, "MenuTriggerKey", KeyCode.Mouse2,
            "The key or mouse button that opens the item menu on the item slot under the cursor. Mouse2 is the middle button. Mouse1, the right button, opens the menu on a quick click in place of the game's stack move, and a held right-click still adds the item to the quickbar. Any other key the game already uses in the inventory, such as the drop key, runs both actions.");
        MenuTriggerModifier = file.Bind(Section, "MenuTriggerModifier", KeyCode.None,
            "A key that must be held with MenuTriggerKey to open the item menu, such as LeftControl. None needs no modifier.");
        // The value is stored as a float in meters, with a default of 25. The description gives 0
        // its meaning.
        MultiPickupRadius = file.Bind(Section, "MultiPickupRadius", 25f,
            "How far, in meters, pick-up-everything-nearby reaches from the item you aim at, measured along the ground. 0 keeps the game's own reach.");

        // A change event can fire while BepInEx is still reading this file, so nothing is acted on
        // until the load is complete; after that, reload-only entries get a notice instead.
        file.SettingChanged += OnSettingChanged;

        // The master value is read first because every flag below ANDs with it. For example,
        // Enabled false with TapGatherEnabled true gives TapGatherOn false. Enabled true with
        // TapGatherEnabled false also gives false. Only both true gives true.
        MasterEnabled = Enabled.Value;
        DropAllModifierOn = MasterEnabled && DropAllModifierEnabled.Value;
        InstantMultiPickupOn = MasterEnabled && InstantMultiPickupEnabled.Value;
        TapGatherOn = MasterEnabled && TapGatherEnabled.Value;
        TapHarvestOn = MasterEnabled && TapHarvestEnabled.Value;
        TapBuildOn = MasterEnabled && TapBuildEnabled.Value;
        TapDrinkOn = MasterEnabled && TapDrinkEnabled.Value;
        TapFireOn = MasterEnabled && TapFireEnabled.Value;
        AutoWorkshopsOn = MasterEnabled && AutoWorkshopsEnabled.Value;
        AutoRotateOn = MasterEnabled && AutoRotateEnabled.Value;
        AutoQuenchOn = MasterEnabled && AutoQuenchEnabled.Value;
        TapToolSwapOn = MasterEnabled && TapToolSwapEnabled.Value;
        AutoMoveOn = MasterEnabled && AutoMoveEnabled.Value;
        HoldPromptStripOn = MasterEnabled && HoldPromptStripEnabled.Value;
        ItemMenuOn = MasterEnabled && ItemMenuEnabled.Value;
        EnhancedDialogOn = MasterEnabled && EnhancedDialogEnabled.Value;
    }

    /// <summary>
    /// This flips the guard that OnSettingChanged checks, and nothing sets it back. It should be
    /// called after Init has filled every field, or a change event could report an entry that has
    /// no value yet.
    /// </summary>
    internal static void MarkLoadComplete() => _loadComplete = true;

    // A setting that only takes effect at the next launch says so in its description, instead of
    // silently appearing to do nothing when edited.
    private static ConfigEntry<T> BindReload<T>(ConfigFile file, string key, T defaultValue,
        string description)
    {
        // The next-launch note is appended to the caller's description, so it appears in the
        // file's comment for each reload-only entry.
        var entry = file.Bind(Section, key, defaultValue,
            description + " Applies on the next launch: a change made while the game is running is ignored.");
        // Membership here is the only thing OnSettingChanged uses to decide whether to warn.
        // Adding the same entry again has no effect because this is a set.
        ReloadOnly.Add(entry);
        return entry;
    }

    /// <summary>
    /// The handler does not revert the change. The entry's Value and the file keep the new setting,
    /// while the ...On flags and MasterEnabled keep what Init computed. For example, switching
    /// Enabled to false mid-game leaves MasterEnabled true and logs an error naming the key
    /// Enabled.
    /// </summary>
    private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        if (!_loadComplete) return;
        // Entries outside ReloadOnly, such as MenuTriggerKey or MultiPickupRadius, return here
        // silently.
        if (!ReloadOnly.Contains(args.ChangedSetting)) return;
        Plugin.Log.LogError($"{args.ChangedSetting.Definition.Key} was changed while the game is running. Easy Key ignores it; it applies on the next launch.");
    }
}
