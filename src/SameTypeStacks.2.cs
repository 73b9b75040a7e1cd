using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey.Older;

/// <summary>
/// Every stack of one item kind wherever that panel's own container shows it.
///
/// The gather is defined as the source container, not the windows on screen.
/// </summary>
public sealed partial class SameTypeStacks {

    /// <summary>
    /// Kept as the live object so ClickedFirst can put it at the front; Clicked is only its native
    /// pointer for comparison.
    /// </summary>
    private readonly ItemThumbnailPanel _clickedPanel;

    private SameTypeStacks(int infoId, string itemName, BaseContainerPanel source, ItemThumbnailPanel clicked) {
        InfoId = infoId;
        ItemName = itemName;
        Source = source;
        _clickedPanel = clicked;
        Clicked = PointerOf(clicked);
    }

    internal int InfoId { get; }
    internal string ItemName { get; }
    internal BaseContainerPanel Source { get; }
    internal nint Clicked { get; }

    /// <summary>
    /// Returns null when any link from the clicked panel to its item info is missing, so callers
    /// get nothing to gather rather than a partial set.
    /// </summary>
    internal static SameTypeStacks Of(ItemThumbnailPanel? clicked) {
        if (clicked == null) return null;
        BaseContainerPanel source = clicked.parent;
        if (source == null) return null;
        Item item = clicked.Item;
        if (item == null) return null;
        ItemInfo info = item.info;
        if (info == null) return null;
        return new SameTypeStacks(info.id, info.name, source, clicked);
    }

    /// <summary>The stacks of the same kind that are not the clicked one, in the same container.</summary>
    internal List<ItemThumbnailPanel> OtherPanels() {
        List<ItemThumbnailPanel> found = new();
        foreach (ItemThumbnailPanel panel in Source.GetComponentsInChildren<ItemThumbnailPanel>()) {
            // Panels are compared by native pointer, because two managed wrappers can stand for
            // the same game object and would not match by reference.
            if (panel == null || PointerOf(panel) == Clicked || !Matches(panel)) continue;
            found.Add(panel);
        }
        return found;
    }

    /// <summary>
    /// The clicked stack first, then the rest of them, from a fresh crawl on every call.
    /// </summary>
    internal List<ItemThumbnailPanel> ClickedFirst() {
        List<ItemThumbnailPanel> panels = OtherPanels();
        // The clicked panel is not tested again here, so it leads the list even if it no longer
        // holds a matching item.
        panels.Insert(0, _clickedPanel);
        return panels;
    }

    /// <summary>
    /// What the collected stacks that still hold their item hold together, recounted on every call.
    /// </summary>
    internal int Total() {
        int total = 0;
        foreach (ItemThumbnailPanel panel in ClickedFirst()) {
            // A stack emptied or changed since the crawl adds nothing; with three stacks of 5, 0
            // and 7, Total gives 12.
            if (!StillHolds(panel, out Item item)) continue;
            total += item.count;
        }
        return total;
    }

    private bool Matches(ItemThumbnailPanel panel) {
        Item item = panel.Item;
        if (item == null) return false;
        ItemInfo info = item.info;
        return info != null && info.id == InfoId;
    }

    /// <summary>
    /// A missing object maps to zero, which never equals a live panel's pointer.
    /// </summary>
    internal static nint PointerOf(Il2CppObjectBase? obj) => obj != null ? obj.Pointer : IntPtr.Zero;
}
