using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.UI;

namespace AskaEasyKey;

/// <summary>
/// What "every stack of this item" means in the container panel the shortcut was clicked in:
/// the same <c>ItemInfo</c> id, outside the clicked stack. Panels with no item or no
/// <c>info</c> never match.
/// </summary>
public sealed partial class SameTypeStacks
{
    /// <summary>Must come from <see cref="Of"/>.</summary>
    private readonly ItemThumbnailPanel _clickedPanel;

    /// <summary>
    /// Private: Of has already checked the panel, its parent, its item and its info.
    /// </summary>
    private SameTypeStacks(int infoId, string itemName, BaseContainerPanel source, ItemThumbnailPanel clicked)
    {
        InfoId = infoId;
        ItemName = itemName;
        Source = source;
        _clickedPanel = clicked;
        // Identity is compared by native pointer rather than by managed wrapper.
        Clicked = PointerOf(clicked);
    }

    /// <summary>The shared <c>ItemInfo.id</c>, the matching key.</summary>
    internal int InfoId { get; }

    /// <summary>The <c>ItemInfo</c> name; matching never reads it.</summary>
    internal string ItemName { get; }

    internal BaseContainerPanel Source { get; }

    /// <summary>The clicked panel's pointer, so it can be left out of the others.</summary>
    internal nint Clicked { get; }

    /// <summary>The stacks sharing the clicked panel's parent and <c>ItemInfo</c>, or null when the click has no such answer.</summary>
    internal static SameTypeStacks Of(ItemThumbnailPanel clicked)
    {
        if (clicked == null || clicked.parent == null)
        {
            return null;
        }

        var item = clicked.Item;
        if (item == null)
        {
            return null;
        }

        var info = item.info;
        if (info == null)
        {
            return null;
        }

        return new SameTypeStacks(info.id, info.name, clicked.parent, clicked);
    }

    /// <summary>
    /// The same-type panels under the source container, minus the clicked one, in hierarchy order.
    /// </summary>
    internal List<ItemThumbnailPanel> OtherPanels()
    {
        var others = new List<ItemThumbnailPanel>();
        // The default overload skips inactive panels.
        foreach (var panel in Source.GetComponentsInChildren<ItemThumbnailPanel>())
        {
            // The pointer check drops the clicked panel before Matches reads its item.
            if (panel == null || PointerOf(panel) == Clicked || !Matches(panel))
            {
                continue;
            }

            others.Add(panel);
        }

        return others;
    }

    /// <summary>
    /// The same panels with the clicked one first, then the others.
    /// </summary>
    internal List<ItemThumbnailPanel> ClickedFirst()
    {
        var panels = OtherPanels();
        // The clicked panel is always first, even when it would not pass Matches.
        panels.Insert(0, _clickedPanel);
        return panels;
    }

    /// <summary>
    /// What <see cref="ClickedFirst"/>'s stacks hold between them now; a panel that no
    /// longer holds an item counts nothing.
    /// </summary>
    internal int Total()
    {
        var total = 0;
        foreach (var panel in ClickedFirst())
        {
            if (StillHolds(panel, out var item))
            {
                total += item.count;
            }
        }

        return total;
    }

    /// <summary>
    /// Whether <paramref name="panel"/> still holds a stack of this item type now, and that stack.
    /// </summary>
    internal bool StillHolds(ItemThumbnailPanel panel, out Item item)
    {
        item = null;
        if (panel == null || !Matches(panel))
        {
            return false;
        }

        item = panel.Item;
        return true;
    }

    private bool Matches(ItemThumbnailPanel panel)
    {
        var item = panel.Item;
        if (item == null)
        {
            return false;
        }

        var info = item.info;
        // Only the id is compared; two infos with the same name but different ids do not match.
        return info != null && info.id == InfoId;
    }

    /// <summary>Interop pointer of an object reference, or zero for null.</summary>
    internal static nint PointerOf(Il2CppObjectBase obj)
        => obj?.Pointer ?? nint.Zero;
}
