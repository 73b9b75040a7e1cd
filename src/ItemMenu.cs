using HarmonyLib;
using SandSailorStudio.Inventory;
using SandSailorStudio.UI;
using Il2CppInterop.Runtime;
using AskaShared.Game;
using SSSGame;
using SSSGame.UI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

namespace AskaEasyKey;

/// <summary>The item menu on an inventory slot: Move, Move all and Move some when the slot's page has a destination, then Drop, Drop all and Drop some.
/// The "some" entries appear only when more than one item is held. An empty slot offers no menu.</summary>
internal static partial class ItemMenu
{
    private const string Prefix = "[ItemMenu]";

    /// <summary>
    /// State of the one open menu. The slot, item pointer and host are recorded at open, and Close
    /// resets every field together.
    /// </summary>
    private static GameObject _root;
    private static RectTransform _panel;
    private static Camera _camera;
    private static ItemThumbnailPanel _slot;
    private static IntPtr _item;
    private static Menu _host;
    private static bool _hadHost;

    /// <summary>Per frame: close a menu whose slot is gone, open on the trigger key over a slot, close on a click outside the menu.</summary>
    internal static void Tick()
    {
        if (!EasyKeyConfig.ItemMenuOn) return;

        if (_root != null && !StillValid())
        {
            // The slot went away under the open menu - close it rather than act on an item that is no longer there.
            Close();
        }

        // GetKeyDown is true only on the frame of the press, so holding the key opens the menu
        // once.
        if (TriggerPressed())
        {
            var panel = SlotUnderCursor();
            if (panel != null && panel.Item != null)
            {
                Open(panel);
                // Returning here keeps the click-outside test below from closing the menu in the
                // same frame it opened.
                return;
            }
        }

        if (_root != null && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
        {
            // A click anywhere else closes the menu.
            if (!OverPanel()) Close();
        }
    }

    /// <summary>True when the trigger key was pressed this frame with its modifier held. Mouse1 is left to <see cref="ItemMenuRightClick"/>, so the poll
    /// never opens the menu for it.</summary>
    private static bool TriggerPressed()
    {
        var key = EasyKeyConfig.MenuTriggerKey.Value;
        if (key == KeyCode.Mouse1 || !Input.GetKeyDown(key)) return false;
        return ModifierHeld();
    }

    /// <summary>True when the configured modifier is held, or when no modifier is configured.</summary>
    internal static bool ModifierHeld()
    {
        var modifier = EasyKeyConfig.MenuTriggerModifier.Value;
        return modifier == KeyCode.None || Input.GetKey(modifier);
    }

    /// <summary>Opens the menu on a slot that holds an item.</summary>
    internal static void OpenOn(ItemThumbnailPanel slot)
    {
        if (slot != null && slot.Item != null) Open(slot);
    }

    /// <summary>The slot directly under the cursor, or null.</summary>
    private static ItemThumbnailPanel SlotUnderCursor()
    {
        var system = EventSystem.current;
        if (system == null) return null;

        // The raycast covers every raycaster of the current EventSystem. Hits come back front to
        // back, so the first slot found is the topmost one under the cursor.
        var data = new PointerEventData(system) { position = Input.mousePosition };
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        system.RaycastAll(data, hits);
        var walker = hits.GetEnumerator();
        while (walker.MoveNext())
        {
            var go = walker.Current.gameObject;
            if (go == null) continue;
            // A press on our own menu must not open a second menu.
            if (_panel != null && go.transform.IsChildOf(_panel)) return null;
            // GetComponentInParent also matches the hit object itself, so a hit on any child of a
            // slot resolves to that slot.
            var slot = go.GetComponentInParent<ItemThumbnailPanel>();
            if (slot != null) return slot;
        }
        return null;
    }

    private static void Open(ItemThumbnailPanel slot)
    {
        // Only one menu at a time.
        Close();

        var canvas = slot.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            Plugin.Log.LogWarning($"{Prefix} the slot has no Canvas above it; the menu cannot open.");
            return;
        }
        var template = ButtonTemplate();
        if (template == null) return;
        // The catcher hangs off the root canvas so it covers the whole screen even when the slot
        // sits in a nested canvas.
        canvas = canvas.rootCanvas;
        // Overlay canvases map screen points with a null camera; other modes need the canvas
        // camera. OverPanel reuses the same camera, so both must agree.
        _camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

        _slot = slot;
        _item = SameTypeStacks.PointerOf(slot.Item);
        _host = slot.GetComponentInParent<Menu>();
        _hadHost = _host != null;

        // A full-screen click-catcher first, then the panel inside it - later siblings draw on top.
        _root = new GameObject("EasyKeyItemMenu");
        var catcher = _root.AddComponent<RectTransform>();
        catcher.SetParent(canvas.transform, false);
        catcher.anchorMin = Vector2.zero;
        catcher.anchorMax = Vector2.one;
        catcher.offsetMin = Vector2.zero;
        catcher.offsetMax = Vector2.zero;
        catcher.SetAsLastSibling();
        // The clear Image makes the catcher a raycast target. Clicks outside the panel land on it
        // instead of the game UI underneath.
        _root.AddComponent<Image>().color = Color.clear;

        var panelObject = new GameObject("Panel");
        _panel = panelObject.AddComponent<RectTransform>();
        _panel.SetParent(catcher, false);
        _panel.anchorMin = new Vector2(0.5f, 0.5f);
        _panel.anchorMax = new Vector2(0.5f, 0.5f);
        // Pivot at the panel's top-left, so the panel hangs down and right of the cursor.
        _panel.pivot = new Vector2(0f, 1f);
        // The catcher's pivot and the panel's anchors are both at the centre, so the local point
        // can be used as the anchored position directly. At canvas scale 1, a cursor at the screen
        // centre gives (0,0).
        RectTransformUtility.ScreenPointToLocalPointInRectangle(catcher, Input.mousePosition, _camera, out var mouse);
        _panel.anchoredPosition = mouse;
        panelObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
        var layout = panelObject.AddComponent<VerticalLayoutGroup>();
        // The layout neither sizes nor stretches entries, so each keeps its own rect until
        // FitEntries widens it.
        layout.childControlWidth = false;
        layout.childControlHeight = false;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.spacing = 4f;
        layout.padding = new RectOffset(6, 6, 6, 6);
        var sizer = panelObject.AddComponent<ContentSizeFitter>();
        sizer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        sizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The move entries exist only when the slot's page has a destination.
        var movable = MoveHost(slot, out _);
        var stacks = SameTypeStacks.Of(slot);
        // The "some" entries need at least two items, since a count of one leaves nothing to
        // choose.
        var have = stacks == null ? 0 : stacks.Total();
        if (movable)
        {
            AddEntry(template, ModStrings.Get(Strings.MenuMove), Move);
            AddEntry(template, ModStrings.Get(Strings.MenuMoveAll), MoveAll);
            if (have > 1) AddEntry(template, ModStrings.Get(Strings.MenuMoveSome), MoveSome);
        }
        AddEntry(template, ModStrings.Get(Strings.MenuDrop), Drop);
        AddEntry(template, ModStrings.Get(Strings.MenuDropAll), DropAll);
        if (have > 1) AddEntry(template, ModStrings.Get(Strings.MenuDropSome), DropSome);

        // This runs after all entries exist, so every label is measured together.
        FitEntries();
    }

    private static void AddEntry(GameObject template, string label, Action action)
    {
        // With worldPositionStays false, the clone keeps the template's local size and takes its
        // position from the layout.
        var entry = UnityEngine.Object.Instantiate(template, _panel, false);
        entry.SetActive(true);
        // Inactive children are searched too, so a label under an inactive child is still found.
        var text = entry.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.text = label;
        var button = entry.GetComponent<Button>();
        if (button == null)
        {
            Plugin.Log.LogError($"{Prefix} the cloned button has no UnityEngine.UI.Button; components: {Describe(entry)}");
            return;
        }
        // A fresh click event, so the clone carries none of the template's listeners.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(action));
    }

    /// <summary>Gives all entries one font size, the largest the labels had, and one width, wide enough for the widest label.</summary>
    private static void FitEntries()
    {
        var rows = new List<RectTransform>();
        var labels = new List<TMP_Text>();
        var size = 0f;
        for (var i = 0; i < _panel.childCount; i++)
        {
            // Children are read as Transforms. TryCast yields null for a non-RectTransform child,
            // and that row is skipped.
            var row = _panel.GetChild(i).TryCast<RectTransform>();
            var label = row == null ? null : row.GetComponentInChildren<TMP_Text>(true);
            if (label == null) continue;
            // The mesh is forced first so that an auto-sized label reports the font size it
            // actually ended up with.
            label.ForceMeshUpdate();
            size = Mathf.Max(size, label.fontSize);
            rows.Add(row);
            labels.Add(label);
        }
        var width = 0f;
        for (var i = 0; i < rows.Count; i++)
        {
            var label = labels[i];
            // Auto-sizing is switched off, or it would resize the label again and undo the shared
            // size.
            label.enableAutoSizing = false;
            label.fontSize = size;
            // extra is the row's width beyond its label plus the sprite end caps. For example, a
            // row of 160 with a label of 140 and caps of 20 gives extra 40, so a label preferring
            // 150 needs a width of 190.
            var extra = rows[i].rect.width - label.rectTransform.rect.width + EndCaps(rows[i]);
            // The width never drops below any row's current width.
            width = Mathf.Max(width, rows[i].rect.width, label.preferredWidth + extra);
        }
        foreach (var row in rows) row.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }

    /// <summary>The width of the left and right sprite borders of an entry's background image, in the units the image renders at.</summary>
    private static float EndCaps(RectTransform entry)
    {
        var image = entry.GetComponent<Image>();
        // This guard also prevents a division by zero below.
        if (image == null || image.sprite == null || image.multipliedPixelsPerUnit <= 0f) return 0f;
        var border = image.sprite.border;
        // border.x and border.z are the left and right borders in sprite pixels. Borders of 12 and
        // 12 at 2 pixels per unit give 12.
        return (border.x + border.z) / image.multipliedPixelsPerUnit;
    }

    /// <summary>The confirm button of the game's quantity menu prefab, cloned so the entries look like the game's own buttons.</summary>
    private static GameObject ButtonTemplate()
    {
        var prefab = MenuManager.Instance == null ? null : MenuManager.Instance.GetPrefab<ItemSplitMenu>();
        var button = prefab == null ? null : prefab.ConfirmButton;
        if (button == null)
        {
            Plugin.Log.LogError($"{Prefix} the ItemSplitMenu confirm button is not available; the menu cannot open.");
            return null;
        }
        return button.gameObject;
    }

    /// <summary>The move action of the storage or trade page that owns this slot, when that page has a destination for it.</summary>
    private static bool MoveHost(ItemThumbnailPanel slot, out Action<ItemThumbnailPanel> move)
    {
        move = null;
        var storage = slot.GetComponentInParent<StorageMenu>();
        if (storage != null)
        {
            // A page with no destination for this slot offers no move entries.
            if (storage.GetDestinationContainer(slot.parent, slot, updatePointers: true) == null) return false;
            move = storage.SwitchContainer;
            return true;
        }
        var trade = slot.GetComponentInParent<TradeTabPage>();
        if (trade != null)
        {
            if (trade.GetDestinationContainer(slot.parent, slot, updatePointers: true) == null) return false;
            move = trade.SwitchContainer;
            return true;
        }
        return false;
    }

    /// <summary>The container the owning page would move a stack into, or null. A storage destination must accept items.</summary>
    private static ItemContainer MoveTarget(ItemThumbnailPanel slot)
    {
        var storage = slot.GetComponentInParent<StorageMenu>();
        if (storage != null)
        {
            var target = ContainerOf(storage.GetDestinationContainer(slot.parent, slot, updatePointers: true));
            return target != null && target.canAddItems ? target : null;
        }
        var trade = slot.GetComponentInParent<TradeTabPage>();
        return trade == null ? null : ContainerOf(trade.GetDestinationContainer(slot.parent, slot, updatePointers: true));
    }

    private static ItemContainer ContainerOf(BaseContainerPanel panel)
    {
        return panel == null ? null : panel.Container;
    }

    private static void Move()
    {
        // The slot is copied before Close clears _slot. The move action is looked up again because
        // the page may have changed since the menu opened.
        var slot = _slot;
        Close();
        if (slot != null && MoveHost(slot, out var move)) move(slot);
    }

    /// <summary>Moves every stack of the item through the page's move action.</summary>
    private static void MoveAll()
    {
        // This follows the same order as Move: copy the slot, close, then act.
        var slot = _slot;
        Close();
        if (slot != null && MoveHost(slot, out var move)) MoveAllStacks.MoveAll(slot, move);
    }

    /// <summary>Asks how many to move, then moves that many.</summary>
    private static void MoveSome()
    {
        var slot = _slot;
        Close();
        if (slot != null) AskCount(slot, (stacks, count) => MoveSomeItems.MoveSome(stacks, count, MoveTarget));
    }

    /// <summary>Drops the item's stack.</summary>
    private static void Drop()
    {
        var slot = _slot;
        Close();
        if (slot != null) DropAllStacks.DropOne(slot);
    }

    /// <summary>Drops every stack of the item.</summary>
    private static void DropAll()
    {
        var slot = _slot;
        Close();
        if (slot != null) DropAllStacks.DropAll(slot);
    }

    /// <summary>Asks how many to drop, then drops that many.</summary>
    private static void DropSome()
    {
        var slot = _slot;
        Close();
        if (slot != null) AskCount(slot, DropSomeItems.DropSome);
    }

    /// <summary>Opens the quantity dialog, then runs <paramref name="act"/> with the chosen count. Does nothing when no item is held.</summary>
    private static void AskCount(ItemThumbnailPanel slot, Action<SameTypeStacks, int> act)
    {
        var stacks = SameTypeStacks.Of(slot);
        var have = stacks == null ? 0 : stacks.Total();
        // With no items held, no dialog opens.
        if (have < 1) return;
        SplitDialog.Open(slot.Item, have, count => act(stacks, count));
    }

    /// <summary>Whether the open menu may stay: its slot is still there and holds the item it opened on, and the menu that hosted it, if any, is still
    /// there and active.</summary>
    private static bool StillValid()
    {
        if (_slot == null || SameTypeStacks.PointerOf(_slot.Item) != _item) return false;
        return !_hadHost || (_host != null && _host.IsActive);
    }

    private static bool OverPanel()
    {
        // This uses the camera chosen in Open, so screen points map the same way.
        return _panel != null && RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition, _camera);
    }

    /// <summary>Destroys the item menu; safe to call when it is not open.</summary>
    internal static void Close()
    {
        // Destroy is deferred to the end of the frame. The fields are cleared at once, so a menu
        // opened in the same frame starts clean.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _panel = null;
        _slot = null;
        _item = IntPtr.Zero;
        _host = null;
        _hadHost = false;
    }

    /// <summary>Object and component type names under <paramref name="target"/>, for the error log.</summary>
    private static string Describe(GameObject target)
    {
        var names = new List<string>();
        foreach (var component in target.GetComponentsInChildren<Component>(true))
        {
            // This uses the IL2CPP type name of each component, paired with its object name.
            if (component != null) names.Add($"{component.gameObject.name}:{component.GetIl2CppType().Name}");
        }
        return string.Join(", ", names);
    }
}

/// <summary>Opens the item menu on a right-click over a slot when the trigger key is Mouse1, and keeps that click from reaching the game.</summary>
[HarmonyPatch(typeof(ItemThumbnailPanel))]
public static class ItemMenuRightClick
{
    /// <summary>Whether the modifier was held when the press began.</summary>
    private static bool _modifierAtPress;

    /// <summary>On a press, notes the modifier and lets the game go on. On a right-button release with the modifier held at the press or now, opens the menu
    /// and swallows the action.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemThumbnailPanel.OnCustomAction1))]
    public static bool BeforeCustomAction1(ItemThumbnailPanel __instance, CustomActionEventData eventData)
    {
        // Returning true lets the game's own handler run. Any trigger key other than Mouse1 leaves
        // right-click untouched.
        if (!EasyKeyConfig.ItemMenuOn || EasyKeyConfig.MenuTriggerKey.Value != KeyCode.Mouse1 || eventData == null) return true;

        // A non-tap event marks the press. The modifier is remembered here because it may be
        // released before the button comes up.
        if (!eventData.IsTap)
        {
            _modifierAtPress = ItemMenu.ModifierHeld();
            return true;
        }
        // Only a right-button release opens the menu. The modifier counts if it was held at the
        // press or is held now.
        if (!Input.GetMouseButtonUp(1) || (!_modifierAtPress && !ItemMenu.ModifierHeld())) return true;

        // This is reset so the next release needs a fresh press to carry a held modifier.
        _modifierAtPress = false;
        try
        {
            ItemMenu.OpenOn(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[ItemMenu] opening on right-click threw; the stack was not moved: {exception}");
        }
        // Consumed either way, so the click never reaches the game.
        return false;
    }
}
