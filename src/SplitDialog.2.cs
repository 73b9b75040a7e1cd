using System;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SandSailorStudio.UI;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey.Older;

/// <summary>
/// The game's quantity dialog, opened over an item with a chosen maximum; the count
/// picked is handed on when it is confirmed.
///
/// The prefab is the game's own, reached through MenuManager.GetPrefab and opened
/// with OpenMenuPrefab. Nothing here invents a second copy of the dialog.
/// </summary>
internal static class SplitDialog {

    private const string Prefix = "[SplitDialog]";

    /// <summary>
    /// How long after opening a spawned menu still counts as the dialog being up.
    /// </summary>
    private const float OpeningSeconds = 5f;

    /// <summary>The menu this owns, so a second press cannot open on top of it.</summary>
    private static Menu? _dialog;
    private static float _openedAt;
    private static Action<int>? _onConfirm;

    /// <summary>
    /// Held in static fields so the managed delegates stay reachable for as long as the converted
    /// game actions may call them.
    /// </summary>
    private static readonly Action<ConfirmActionMenu> ConfirmHandler = OnConfirm;
    private static readonly Action<ConfirmActionMenu> CancelHandler = OnCancel;

    internal static void Open(Item item, int max, Action<int> onConfirm) {
        // Only one dialog at a time; a press while one is up is dropped with a log line, and the
        // first callback stays in place.
        if (OnScreen()) {
            Plugin.Log.LogInfo($"{Prefix} a split dialog is already on screen, so no second one opens.");
            return;
        }
        MenuManager? menuManager = MenuManager.Instance;
        ItemSplitMenu? prefab = menuManager == null ? null : menuManager.GetPrefab<ItemSplitMenu>();
        if (prefab == null) {
            Plugin.Log.LogError($"{Prefix} the ItemSplitMenu prefab is not available; the dialog cannot open.");
            return;
        }
        ItemSplitMenu.ItemSplitMenuParameters parameters = new() {
            itemToSplit = item,
            maxTransferCount = max,
            CloseOnConfirm = true,
            OnConfirm = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(ConfirmHandler),
            OnCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(CancelHandler),
        };
        // OpenMenuPrefab returns the spawned copy, which the confirm and cancel handlers later
        // compare against.
        Menu? spawned = menuManager!.OpenMenuPrefab(prefab, parameters);
        if (spawned == null) {
            Plugin.Log.LogError($"{Prefix} OpenMenuPrefab returned nothing; the dialog did not open.");
            return;
        }
        _dialog = spawned;
        // Unscaled time keeps the grace window running while the game is paused.
        _openedAt = Time.unscaledTime;
        _onConfirm = onConfirm;
    }

    /// <summary>
    /// Counts as up while active, or for the first five seconds after opening, before the spawned
    /// menu may report itself active.
    /// </summary>
    private static bool OnScreen() => _dialog != null && (_dialog.IsActive || Time.unscaledTime - _openedAt < OpeningSeconds);

    private static void OnConfirm(ConfirmActionMenu menu) {
        // A confirm from any other menu using these handlers is ignored.
        if (!Owns(menu)) return;
        Action<int>? onConfirm = _onConfirm;
        // Cleared before the callback runs, so a callback that opens a new dialog is not blocked,
        // and a throw still leaves the state clear.
        Forget();
        try {
            ItemSplitMenu? split = menu.TryCast<ItemSplitMenu>();
            IncreaseDecreasePanel? counter = split == null ? null : split.increaseDecreasePanel;
            if (counter == null) {
                Plugin.Log.LogError($"{Prefix} the confirmed dialog has no counter; nothing was moved or dropped.");
                return;
            }
            onConfirm!.Invoke(counter!.Value);
        } catch (Exception e) {
            Plugin.Log.LogError($"{Prefix} the confirmed action threw part way, so it may have moved or dropped fewer items than picked: {e}");
        }
    }

    private static void OnCancel(ConfirmActionMenu menu) {
        if (!Owns(menu)) return;
        Forget();
    }

    /// <summary>
    /// Identity is by native pointer, since the menu passed back is a different wrapper from the
    /// one stored.
    /// </summary>
    private static bool Owns(ConfirmActionMenu menu) => _dialog != null && menu.Pointer == _dialog!.Pointer;

    private static void Forget() {
        _dialog = null;
        _onConfirm = null;
    }
}
