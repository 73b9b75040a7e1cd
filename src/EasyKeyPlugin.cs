/*
 * Two features live here, one cleaning interaction prompts and one adding an item popup.
 * HoldPromptStrip hooks five interaction session types so that, right after the game sets up or
 * refreshes the interaction widget, it removes the localized "hold" word from the key label of
 * every slot that requires holding. ItemMenu is a single popup held in static fields: Tick opens
 * it when the trigger key and modifier are pressed over an item thumbnail, and it closes when
 * StillValid fails or on a mouse click outside the panel. Open fills the static state and Close
 * resets it, so each action copies the slot before calling Close. Move entries need a storage or
 * trade page with a destination container, and the "some" entries need more than one item of the
 * type; those ask for a count through SplitDialog.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AskaEasyKey.Older;

[HarmonyPatch]
public static class HoldPromptStrip
{
    /// <summary>
    /// Holds the word once it has been looked up. _wordResolved is set before the lookup runs, so a
    /// lookup that throws or finds nothing is never retried and the "Hold" fallback stays for the
    /// rest of the session.
    /// </summary>
    static string? _word;
    static bool _wordResolved;

    /// <summary>
    /// Every postfix below forwards to Strip after the game's own method has run. Because both
    /// SetupWidget and RefreshWidgetData are hooked, labels the game rewrites on refresh are
    /// stripped again each time.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), nameof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession.RefreshWidgetData))]
    public static void HarvestRefresh(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession), nameof(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession.SetupWidget))]
    public static void HarvestSetup(SSSGame.PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), nameof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession.RefreshWidgetData))]
    public static void GatherRefresh(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession), nameof(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession.SetupWidget))]
    public static void GatherSetup(SSSGame.PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession), nameof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession.RefreshWidgetData))]
    public static void BuildRefresh(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession), nameof(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession.SetupWidget))]
    public static void BuildSetup(SSSGame.PlayerBuildInteractionConfig.PlayerBuildInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession), nameof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession.RefreshWidgetData))]
    public static void FireRefresh(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession), nameof(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession.SetupWidget))]
    public static void FireSetup(SSSGame.PlayerFireInteractionConfig.PlayerFireInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), nameof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession.RefreshWidgetData))]
    public static void AnvilRefresh(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession), nameof(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession.SetupWidget))]
    public static void AnvilSetup(SSSGame.PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession __instance, IInteractionWidgetProvider interactWidget) => Strip(__instance, interactWidget);

    /// <summary>
    /// Uses the session, cast to IInteractionWidgetUser, as the key into the widget's _interactions
    /// table. Each value of the inner dictionary is a pair of slots, and both are stripped. Any
    /// exception is logged as a warning, so it never propagates into the patched game method.
    /// </summary>
    static void Strip(Il2CppObjectBase session, IInteractionWidgetProvider provider)
    {
        // Read on every call, so toggling the setting takes effect at the next setup or refresh.
        if (!EasyKeyConfig.HoldPromptStripOn) return;
        try
        {
            var user = session?.TryCast<IInteractionWidgetUser>();
            var widget = provider?.TryCast<InteractWidget>();
            if (user == null || widget == null) return;
            var dict = widget._interactions;
            // Checked before indexing because indexing a dictionary with a missing key throws.
            if (dict == null || !dict.ContainsKey(user)) return;
            var inner = dict[user];
            if (inner == null) return;
            var enumerator = inner.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var tuple = enumerator.Current.Value;
                StripSlot(tuple.Item1);
                StripSlot(tuple.Item2);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"HoldPromptStrip: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Only slots flagged _requiresHold are touched, and the match is ordinal, so it is
    /// case-sensitive. For example, "Hold E" with the word "Hold" becomes " E". Runs of whitespace
    /// then collapse to one space, and Trim leaves "E".
    /// </summary>
    static void StripSlot(InteractSlot slot)
    {
        if (slot == null || !slot._requiresHold) return;
        var tmp = slot.keyText;
        if (tmp == null) return;
        var text = tmp.text;
        if (string.IsNullOrEmpty(text)) return;
        var word = HoldWord();
        if (string.IsNullOrEmpty(word) || text.IndexOf(word, StringComparison.Ordinal) < 0) return;
        var stripped = System.Text.RegularExpressions.Regex.Replace(text.Replace(word, ""), @"\s+", " ").Trim();
        // Skips the write when nothing changed, so the label is not reassigned on every refresh.
        if (stripped != text) tmp.text = stripped;
    }

    /// <summary>
    /// Reads the localized "misc.ui_hold_format" string, removes the "{0}" placeholder and trims
    /// the rest. For example, a format "Hold {0}" yields "Hold". If LocalizationManager is null on
    /// the first call, the fallback is cached and used from then on.
    /// </summary>
    static string HoldWord()
    {
        // The null-forgiving operator holds because, after the first call, _word is always
        // non-empty.
        if (_wordResolved) return _word!;
        _wordResolved = true;
        try
        {
            var loc = LocalizationManager.Instance;
            if (loc != null)
            {
                var fmt = loc.Loc("misc.ui_hold_format", false);
                if (!string.IsNullOrEmpty(fmt)) _word = fmt.Replace("{0}", "").Trim();
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"HoldPromptStrip: hold word lookup threw: {e.GetType().Name}: {e.Message}"); }
        if (string.IsNullOrEmpty(_word)) _word = "Hold";
        return _word;
    }
}

static partial class ItemMenu
{
    /// <summary>
    /// Tag put in front of every log message from this menu.
    /// </summary>
    const string Prefix = "[ItemMenu]";

    /// <summary>
    /// Full-canvas click catcher that owns the panel. Destroying it removes the whole menu.
    /// </summary>
    static GameObject? _root;
    static RectTransform? _panel;
    /// <summary>
    /// Stays null for Screen Space Overlay canvases, which is what RectTransformUtility expects for
    /// them.
    /// </summary>
    static Camera? _camera;
    static ItemThumbnailPanel? _slot;
    /// <summary>
    /// Raw pointer of the item in the slot when the menu opened. Close resets it to zero.
    /// </summary>
    static nint _item;
    static Menu? _host;
    static bool _hadHost;

    /// <summary>
    /// The stale-menu check comes first so an invalid menu closes before anything else. Opening
    /// returns early, so the click test below cannot close the menu on the same frame. This must
    /// run every frame, because GetKeyDown only reports the frame a key went down.
    /// </summary>
    internal static void Tick()
    {
        if (!EasyKeyConfig.ItemMenuOn) return;
        if (_root != null && !StillValid()) Close();
        if (TriggerPressed())
        {
            var hit = SlotUnderCursor();
            if (hit != null && hit.Item != null) { Open(hit); return; }
        }
        if (_root != null && (UnityEngine.Input.GetMouseButtonDown(0) || UnityEngine.Input.GetMouseButtonDown(1)) && !OverPanel()) Close();
    }

    static bool TriggerPressed()
    {
        var key = EasyKeyConfig.MenuTriggerKey.Value;
        // A Mouse1 binding never opens the menu through this path. With that setting the menu
        // opens only through OpenOn.
        if (key == KeyCode.Mouse1 || !UnityEngine.Input.GetKeyDown(key)) return false;
        return ModifierHeld();
    }

    internal static bool ModifierHeld()
    {
        var mod = EasyKeyConfig.MenuTriggerModifier.Value;
        // KeyCode.None means no modifier is needed. GetKey checks whether the key is held, not
        // whether it was just pressed.
        return mod == KeyCode.None || UnityEngine.Input.GetKey(mod);
    }

    internal static void OpenOn(ItemThumbnailPanel slot)
    {
        if (slot != null && slot.Item != null) Open(slot);
    }

    /// <summary>
    /// Raycasts all UI under the mouse and walks the hits in the order EventSystem returns them. If
    /// a hit inside the open panel comes before any slot, it returns null, so clicking the menu
    /// never opens a new menu for a slot behind it.
    /// </summary>
    static ItemThumbnailPanel? SlotUnderCursor()
    {
        var es = EventSystem.current;
        if (es == null) return null;
        var data = new PointerEventData(es) { position = UnityEngine.Input.mousePosition };
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        es.RaycastAll(data, hits);
        var enumerator = hits.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var target = enumerator.Current.gameObject;
            if (target == null) continue;
            if (_panel != null && target.transform.IsChildOf(_panel)) return null;
            var slot = target.GetComponentInParent<ItemThumbnailPanel>();
            if (slot != null) return slot;
        }
        return null;
    }

    /// <summary>
    /// Close comes first, so at most one menu exists. A missing canvas or button template aborts
    /// before any state is set. Switching to rootCanvas lets the catcher cover the whole screen.
    /// </summary>
    static void Open(ItemThumbnailPanel slot)
    {
        Close();

        var canvas = slot.GetComponentInParent<Canvas>();
        if (canvas == null) { Plugin.Log.LogWarning($"{Prefix} the slot has no Canvas above it; the menu cannot open."); return; }
        var template = ButtonTemplate();
        if (template == null) return;
        canvas = canvas.rootCanvas;
        _camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        _slot = slot;
        _item = SameTypeStacks.PointerOf(slot.Item);
        _host = slot.GetComponentInParent<Menu>();
        _hadHost = _host != null;

        // Stretches over the root canvas and is moved to last sibling, so it draws on top. Its
        // clear Image is a raycast target, so clicks outside the panel land on it and not on the
        // game UI beneath.
        _root = new GameObject("EasyKeyItemMenu");
        var rootRect = _root.AddComponent<RectTransform>();
        rootRect.SetParent(canvas.transform, false);
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;
        rootRect.SetAsLastSibling();
        _root.AddComponent<Image>().color = Color.clear;

        var panelGo = new GameObject("Panel");
        _panel = panelGo.AddComponent<RectTransform>();
        _panel.SetParent(rootRect, false);
        // With centre anchors and a top-left pivot, the panel's top-left corner sits at the
        // cursor. The local point is measured from the root's centre pivot, which matches these
        // anchors.
        _panel.anchorMin = new Vector2(0.5f, 0.5f);
        _panel.anchorMax = new Vector2(0.5f, 0.5f);
        _panel.pivot = new Vector2(0f, 1f);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, UnityEngine.Input.mousePosition, _camera, out var local);
        _panel.anchoredPosition = local;

        panelGo.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
        // The layout leaves child sizes alone, so each cloned button keeps its own rect until
        // FitEntries sets the widths. The fitter then sizes the panel to its content.
        var layout = panelGo.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = false;
        layout.childControlHeight = false;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.spacing = 4f;
        layout.padding = new RectOffset(6, 6, 6, 6);
        var fitter = panelGo.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Example: a slot in a storage menu whose item type totals one shows only Move, Move All,
        // Drop and Drop All.
        bool sameHost = MoveHost(slot, out _);
        var stacks = SameTypeStacks.Of(slot);
        int count = stacks == null ? 0 : stacks.Total();
        if (sameHost)
        {
            AddEntry(template, AskaShared.Game.ModStrings.Get(Strings.MenuMove), Move);
            AddEntry(template, AskaShared.Game.ModStrings.Get(Strings.MenuMoveAll), MoveAll);
            if (count > 1) AddEntry(template, AskaShared.Game.ModStrings.Get(Strings.MenuMoveSome), MoveSome);
        }
        AddEntry(template, AskaShared.Game.ModStrings.Get(Strings.MenuDrop), Drop);
        AddEntry(template, AskaShared.Game.ModStrings.Get(Strings.MenuDropAll), DropAll);
        if (count > 1) AddEntry(template, AskaShared.Game.ModStrings.Get(Strings.MenuDropSome), DropSome);
        FitEntries();
    }

    /// <summary>
    /// Clones the template under the panel and activates the clone in case the template is
    /// inactive. onClick is replaced with a fresh event, which drops the listeners copied from the
    /// template. The managed Action is then converted to an Il2Cpp UnityAction.
    /// </summary>
    static void AddEntry(GameObject template, string label, Action action)
    {
        var go = UnityEngine.Object.Instantiate(template, _panel, false);
        go.SetActive(true);
        var text = go.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.text = label;
        var button = go.GetComponent<UnityEngine.UI.Button>();
        if (button == null) { Plugin.Log.LogError($"{Prefix} the cloned button has no UnityEngine.UI.Button; components: {Describe(go)}"); return; }
        button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action));
    }

    /// <summary>
    /// The first pass forces a mesh update so auto-sized labels report their font size, then takes
    /// the largest. The second pass turns auto-sizing off and applies that size to every label. For
    /// each entry it adds the non-text width and the sprite caps to the text's preferred width.
    /// Example: entry 160, text rect 140, caps 10 and preferred 150 give 150 + 20 + 10 = 180. Every
    /// entry is then set to the widest result.
    /// </summary>
    static void FitEntries()
    {
        var entries = new List<RectTransform>();
        var texts = new List<TMP_Text>();
        float size = 0f;
        for (int i = 0; i < _panel!.childCount; i++)
        {
            var entry = _panel.GetChild(i).TryCast<RectTransform>();
            var text = entry == null ? null : entry.GetComponentInChildren<TMP_Text>(true);
            if (text == null) continue;
            text.ForceMeshUpdate(false, false);
            size = Mathf.Max(size, text.fontSize);
            entries.Add(entry!);
            texts.Add(text);
        }
        float width = 0f;
        for (int i = 0; i < entries.Count; i++)
        {
            var text = texts[i];
            text.enableAutoSizing = false;
            text.fontSize = size;
            float caps = entries[i].rect.width - text.rectTransform.rect.width + EndCaps(entries[i]);
            width = Mathf.Max(width, Mathf.Max(entries[i].rect.width, text.preferredWidth + caps));
        }
        foreach (var entry in entries) entry.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }

    /// <summary>
    /// Adds the left (x) and right (z) sprite borders and converts them from pixels to UI units.
    /// Example: borders of 12 and 12 at 2 pixels per unit give 12. Returns 0 when there is no
    /// sprite or the scale is not positive.
    /// </summary>
    static float EndCaps(RectTransform entry)
    {
        var image = entry.GetComponent<Image>();
        if (image == null || image.sprite == null || image.multipliedPixelsPerUnit <= 0f) return 0f;
        var b = image.sprite.border;
        return (b.x + b.z) / image.multipliedPixelsPerUnit;
    }

    /// <summary>
    /// Borrows the confirm button from the ItemSplitMenu prefab as the look for every entry. If it
    /// is unavailable, the error is logged and Open aborts.
    /// </summary>
    static GameObject? ButtonTemplate()
    {
        var manager = MenuManager.Instance;
        var menu = manager == null ? null : manager.GetPrefab<ItemSplitMenu>();
        var button = menu == null ? null : menu.ConfirmButton;
        if (button == null) { Plugin.Log.LogError($"{Prefix} the ItemSplitMenu confirm button is not available; the menu cannot open."); return null; }
        return button.gameObject;
    }

    /// <summary>
    /// A storage menu is checked before a trade page. The result is true, with that page's
    /// SwitchContainer as the move, only when a destination container exists for the slot.
    /// </summary>
    static bool MoveHost(ItemThumbnailPanel slot, out Action<ItemThumbnailPanel>? move)
    {
        move = null;
        var storage = slot.GetComponentInParent<StorageMenu>();
        if (storage != null)
        {
            if (storage.GetDestinationContainer(slot.parent, slot, true) == null) return false;
            move = storage.SwitchContainer;
            return true;
        }
        var trade = slot.GetComponentInParent<TradeTabPage>();
        if (trade != null)
        {
            if (trade.GetDestinationContainer(slot.parent, slot, true) == null) return false;
            move = trade.SwitchContainer;
            return true;
        }
        return false;
    }

    /// <summary>
    /// For storage, the destination must accept items (canAddItems), otherwise the result is null.
    /// </summary>
    static ItemContainer? MoveTarget(ItemThumbnailPanel slot)
    {
        var storage = slot.GetComponentInParent<StorageMenu>();
        if (storage != null) { var c = ContainerOf(storage.GetDestinationContainer(slot.parent, slot, true)); return c != null && c.canAddItems ? c : null; }
        var trade = slot.GetComponentInParent<TradeTabPage>();
        if (trade != null) return ContainerOf(trade.GetDestinationContainer(slot.parent, slot, true));
        return null;
    }

    static ItemContainer? ContainerOf(BaseContainerPanel? panel) =>
        panel == null ? null : panel.Container;

    /// <summary>
    /// Each action copies _slot before Close clears it. The move actions call MoveHost again at
    /// click time, so they use the destination as it is at that moment.
    /// </summary>
    static void Move() { var slot = _slot; Close(); if (slot != null && MoveHost(slot, out var move)) move!(slot); }
    static void MoveAll() { var slot = _slot; Close(); if (slot != null && MoveHost(slot, out var move)) MoveAllStacks.MoveAll(slot, move!); }
    static void MoveSome() { var slot = _slot; Close(); if (slot != null) AskCount(slot, (stacks, count) => MoveSomeItems.MoveSome(stacks, count, MoveTarget)); }
    static void Drop() { var slot = _slot; Close(); if (slot != null) DropAllStacks.DropOne(slot); }
    static void DropAll() { var slot = _slot; Close(); if (slot != null) DropAllStacks.DropAll(slot); }
    static void DropSome() { var slot = _slot; Close(); if (slot != null) AskCount(slot, DropSomeItems.DropSome); }

    /// <summary>
    /// Counts the items across all stacks of the same type and does nothing when the total is zero.
    /// The dialog callback applies the chosen count to the stacks captured here.
    /// </summary>
    static void AskCount(ItemThumbnailPanel slot, Action<SameTypeStacks, int> act)
    {
        var stacks = SameTypeStacks.Of(slot);
        int total = stacks == null ? 0 : stacks.Total();
        if (total < 1) return;
        SplitDialog.Open(slot.Item!, total, count => act(stacks!, count));
    }

    /// <summary>
    /// Uses the camera recorded at open, so the hit test agrees with how the panel was placed.
    /// </summary>
    static bool OverPanel() => _panel != null && RectTransformUtility.RectangleContainsScreenPoint(_panel, UnityEngine.Input.mousePosition, _camera);

    /// <summary>
    /// Destroy takes effect at the end of the frame. Calling this with no open menu only resets the
    /// fields.
    /// </summary>
    internal static void Close()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _panel = null;
        _slot = null;
        _item = IntPtr.Zero;
        _host = null;
        _hadHost = false;
    }

    /// <summary>
    /// Builds the error-log text as name:type pairs for every component on the object and its
    /// children, inactive ones included.
    /// </summary>
    static string Describe(GameObject target)
    {
        var names = new List<string>();
        var components = target.GetComponentsInChildren<Component>(true);
        for (int i = 0; i < components.Length; i++)
        {
            var c = components[i];
            if (c != null) names.Add(c.gameObject.name + ":" + c.GetIl2CppType().Name);
        }
        return string.Join(", ", names);
    }
}
