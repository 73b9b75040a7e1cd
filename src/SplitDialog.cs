using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey;

/// <summary>
/// The game's own stack split dialog, run for transfer requests against every container.
/// </summary>
/// <remarks>
/// The dialog is opened from the <c>ItemSplitMenu</c> prefab through
/// <c>MenuManager.OpenMenuPrefab</c>, which keeps its header, slider, counter, and Cancel/Ok
/// with no custom UI.
/// One dialog at a time: a request arriving while the previous one is open or has just been
/// opened is dismissed, so its callback can only ever reach its own dialog.
/// </remarks>
internal static class SplitDialog
{
    private const string Prefix = $"[{nameof(SplitDialog)}]";

    /// <summary>
    /// How long after opening a dialog counts as on screen, even when the menu no longer
    /// reports itself active; a request in this window is refused.
    /// </summary>
    private const float OpeningSeconds = 5f;

    private static Menu _dialog;
    private static float _openedAt;

    private static System.Action<int> _onConfirm;

    /// <summary>
    /// These are stored once, and each Open converts the same managed delegates. Owns tells the
    /// dialogs apart.
    /// </summary>
    private static readonly System.Action<ConfirmActionMenu> ConfirmHandler = OnConfirm;
    private static readonly System.Action<ConfirmActionMenu> CancelHandler = OnCancel;

    /// <summary>
    /// Opens the dialog over <paramref name="item"/> with <paramref name="max"/> as the
    /// ceiling; <paramref name="onConfirm"/> gets the count Ok reports.
    /// </summary>
    internal static void Open(Item item, int max, System.Action<int> onConfirm)
    {
        // Cancel and Ok both call Forget, so a refusal only happens while neither has run. For
        // example, a dialog opened at 10 s and closed some other way blocks new requests until 15
        // s.
        if (OnScreen())
        {
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo($"{Prefix} a split dialog is already on screen, so no second one opens.");
            }

            return;
        }

        var menuManager = MenuManager.Instance;
        var prefab = menuManager == null ? null : menuManager.GetPrefab<ItemSplitMenu>();
        if (prefab == null)
        {
            Plugin.Log.LogError($"{Prefix} the ItemSplitMenu prefab is not available; the dialog cannot open.");
            return;
        }

        var parameters = new ItemSplitMenu.ItemSplitMenuParameters
        {
            itemToSplit = item,
            maxTransferCount = max,
            CloseOnConfirm = true,
            OnConfirm = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(ConfirmHandler),
            OnCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(CancelHandler),
        };

        var dialog = menuManager.OpenMenuPrefab(prefab, parameters);
        if (dialog == null)
        {
            Plugin.Log.LogError($"{Prefix} OpenMenuPrefab returned nothing; the dialog did not open.");
            return;
        }

        // State is set only after a successful open. A failed open leaves any earlier state as it
        // was.
        _dialog = dialog;
        _openedAt = Time.unscaledTime;
        _onConfirm = onConfirm;
    }

    /// <summary>Whether a dialog of ours is active or was opened within <see cref="OpeningSeconds"/>.</summary>
    private static bool OnScreen() => _dialog != null && (_dialog.IsActive || Time.unscaledTime - _openedAt < OpeningSeconds);

    /// <summary>
    /// Runs the stored callback with the counter's value, once, and only for the dialog
    /// this class opened.
    /// </summary>
    private static void OnConfirm(ConfirmActionMenu menu)
    {
        if (!Owns(menu))
        {
            return;
        }

        // Taken and cleared before anything else, so the callback can run only once.
        var onConfirm = _onConfirm;
        // Forget runs before the callback, so a dialog opened from inside the callback is neither
        // refused nor wiped.
        Forget();

        try
        {
            var split = menu.TryCast<ItemSplitMenu>();
            var counter = split == null ? null : split.increaseDecreasePanel;
            if (counter == null)
            {
                Plugin.Log.LogError($"{Prefix} the confirmed dialog has no counter; nothing was moved or dropped.");
                return;
            }

            // The count passed on is the counter's value when Ok was pressed.
            onConfirm(counter.Value);
        }
        catch (Exception error)
        {
            // The error is logged rather than rethrown, so it does not propagate past this
            // handler.
            Plugin.Log.LogError($"{Prefix} the confirmed action threw part way, so it may have moved or dropped fewer items than picked: {error}");
        }
    }

    /// <summary>
    /// Forgets the dialog and its callback when our own dialog is cancelled.
    /// </summary>
    private static void OnCancel(ConfirmActionMenu menu)
    {
        if (!Owns(menu))
        {
            return;
        }

        Forget();
    }

    private static bool Owns(ConfirmActionMenu menu)
    {
        // Matched by native pointer, because the menu here is a different wrapper from the stored
        // one.
        return _dialog != null && menu.Pointer == _dialog.Pointer;
    }

    private static void Forget()
    {
        _dialog = null;
        _onConfirm = null;
    }
}
