using HarmonyLib;
using SandSailorStudio.UI;
using SSSGame.UI;

namespace AskaEasyKey.Older;

// Hooks the activation of the name, password and count dialogs, and the menu's back press.
[HarmonyPatch]
public static class EntryDialogPatches
{
    [HarmonyPatch(typeof(InputFieldConfirmActionMenu), nameof(InputFieldConfirmActionMenu.OnActivate))]
    [HarmonyPostfix]
    public static void AfterTextDialogActivate(InputFieldConfirmActionMenu __instance)
    {
        EntryDialog.Guard("Open", () =>
        {
            var helper = __instance.InputFieldHelper;
            // A missing helper passes a null field, which Attach reports without calling the
            // lambda.
            EntryDialog.Attach(__instance, helper == null ? null : helper.inputField,
                () => BeginTextEdit(helper!));
        });
    }

    // The count dialog is a plain confirm dialog underneath and reuses its activation, so it is
    // picked up here.
    [HarmonyPatch(typeof(ConfirmActionMenu), nameof(ConfirmActionMenu.OnActivate))]
    [HarmonyPostfix]
    public static void AfterConfirmDialogActivate(ConfirmActionMenu __instance)
    {
        EntryDialog.Guard("Open", () =>
        {
            // Every confirm dialog passes through here; anything that is not an ItemSplitMenu is
            // left untouched.
            var split = __instance.TryCast<ItemSplitMenu>();
            if (split == null) return;

            var field = split.increaseDecreasePanel == null ? null : split.increaseDecreasePanel.InputField;
            EntryDialog.Attach(split, field, () => BeginSplitEdit(field!));
        });
    }

    // Skips the menu's back press when an Escape has just cancelled a dialog's edit.
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.BackPressTopMenu))]
    [HarmonyPrefix]
    public static bool BeforeBackPressTopMenu()
    {
        return !EntryDialog.EscapeUsed();
    }

    // Opens the text field for editing the way a mouse click on it does.
    private static void BeginTextEdit(InputFieldHelper helper)
    {
        // A synthetic click on the current EventSystem, so the field opens the way it does for the
        // mouse.
        helper.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(
            UnityEngine.EventSystems.EventSystem.current));
    }

    // Selects the count field and activates it for typing.
    private static void BeginSplitEdit(TMPro.TMP_InputField field)
    {
        // Selecting first lets the game's UI navigation agree that the field has focus.
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field.gameObject);
        field.ActivateInputField();
    }
}
