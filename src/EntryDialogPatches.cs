using HarmonyLib;
using SandSailorStudio.UI;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace AskaEasyKey
{
    /// <summary>
    /// Hooks where entry dialogs open, and the back press that an Escape on their field already used
    /// (see <see cref="EntryDialog.EscapeUsed"/>).
    ///
    /// Each hook runs under <see cref="EntryDialog.Guard"/>, so anything that throws is logged and
    /// the dialog keeps the game's behaviour.
    /// </summary>
    [HarmonyPatch]
    public static class EntryDialogPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InputFieldConfirmActionMenu), nameof(InputFieldConfirmActionMenu.OnActivate))]
        public static void AfterTextDialogActivate(InputFieldConfirmActionMenu __instance)
        {
            // Checked at each activation, so turning the switch off leaves the next dialog opened
            // with the game's behaviour.
            if (!EasyKeyConfig.EnhancedDialogOn)
                return;
            EntryDialog.Guard("Open", () =>
            {
                InputFieldHelper helper = __instance.InputFieldHelper;
                // A missing helper gives a null field, which Attach reports and leaves alone. So
                // BeginTextEdit only runs once the helper is known to be present.
                EntryDialog.Attach(__instance,
                    helper == null ? null : helper.inputField,
                    () => BeginTextEdit(helper));
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ConfirmActionMenu), nameof(ConfirmActionMenu.OnActivate))]
        public static void AfterConfirmDialogActivate(ConfirmActionMenu __instance)
        {
            if (!EasyKeyConfig.EnhancedDialogOn)
                return;
            EntryDialog.Guard("Open", () =>
            {
                // The split panel is a subclass of the same dialog, and its field is numeric.
                var split = __instance.TryCast<ItemSplitMenu>();
                // Every other ConfirmActionMenu is left to the game.
                if (split == null)
                    return;
                TMP_InputField field = split.increaseDecreasePanel == null
                    ? null
                    : split.increaseDecreasePanel.InputField;
                EntryDialog.Attach(split, field, () => BeginSplitEdit(field));
            });
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.BackPressTopMenu))]
        public static bool BeforeBackPressTopMenu()
        {
            // Returning false skips the game's back press. That happens only with the feature on
            // and an Escape that already cancelled a field edit on this frame or the previous one.
            return !EasyKeyConfig.EnhancedDialogOn || !EntryDialog.EscapeUsed();
        }

        /// <summary>
        /// Starts editing the text field the way a click on it would.
        /// </summary>
        private static void BeginTextEdit(InputFieldHelper helper)
        {
            // A synthetic click with no position, sent to the helper as if the field had been
            // clicked.
            helper.OnPointerClick(new PointerEventData(EventSystem.current));
        }

        /// <summary>
        /// Selects the numeric field and starts editing it.
        /// </summary>
        private static void BeginSplitEdit(TMP_InputField field)
        {
            // Runs inside Guard, so a missing EventSystem or field is logged rather than thrown to
            // the game.
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
        }
    }
}
