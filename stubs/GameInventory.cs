// Stand-in for the game's inventory (SandSailorStudio.Inventory): items, containers, the
// character's inventory with its selection and drop, the container screens' item slots and the
// game's drop key and right-click on a slot. Each call changes the state it names.
using System;
using System.Collections.Generic;
using System.Linq;
using SandSailorStudio.UI;
using Stubs;
using UnityEngine;

namespace SandSailorStudio.Inventory
{
    public class ItemInfo : UnityEngine.Object
    {
        public int id;
        public int maxStack = 99;
    }

    public class Item : Il2CppSystem.Object
    {
        public ItemInfo info;
        public int count;
        public int Slot;
        public ItemContainer Container { get; internal set; }
        public override string ToString() => $"{info.name} x{count}";

        /// <summary>The stacks in slot order.</summary>
        public static string List(IEnumerable<Item> items) => string.Join(", ", items.OrderBy(i => i.Slot).Select(i => i.ToString()));
    }

    public class EquipmentItem : Item
    {
        public bool IsEquipped() => Game.Hand == this;
    }

    /// <summary>The container's own store: adding merges into stacks of the same kind, then fills free slots.</summary>
    public class ContainerInventory(ItemContainer owner) : Il2CppSystem.Object
    {
        /// <summary>Moves up to <paramref name="count"/> of <paramref name="item"/> into <paramref name="target"/>; the number moved.</summary>
        public int AddItems(Item item, int count, ItemContainer target, Il2CppSystem.Object source)
        {
            if (target != owner || !target.canAddItems || item == null || count <= 0) return 0;
            var room = target.Room(item.info);
            var moved = Math.Min(Math.Min(count, item.count), room);
            if (moved <= 0) return 0;
            var from = item.Container;
            item.count -= moved;
            if (item.count == 0) from?.Items.Remove(item);
            target.Put(item.info, moved);
            from?.Changed();
            return moved;
        }
    }

    public class ItemContainer : Il2CppSystem.Object
    {
        public readonly List<Item> Items = new();
        public string Name;
        public int Slots = 8;
        public bool canAddItems = true;
        public ContainerInventory Inventory { get; }
        public event Action OnChanged;

        public ItemContainer() => Inventory = new ContainerInventory(this);

        public int Room(ItemInfo info)
        {
            var room = Items.Where(i => i.info == info).Sum(i => info.maxStack - i.count);
            return room + (Slots - Items.Count) * info.maxStack;
        }

        /// <summary>Lays <paramref name="count"/> of <paramref name="info"/> into stacks here.</summary>
        public void Put(ItemInfo info, int count)
        {
            foreach (var stack in Items.Where(i => i.info == info))
            {
                var take = Math.Min(count, info.maxStack - stack.count);
                stack.count += take;
                count -= take;
            }
            while (count > 0 && Items.Count < Slots)
            {
                var take = Math.Min(count, info.maxStack);
                Add(new Item { info = info, count = take });
                count -= take;
            }
            Changed();
        }

        public void Add(Item item)
        {
            item.Slot = Enumerable.Range(0, Slots).First(i => Items.All(other => other.Slot != i));
            item.Container = this;
            Items.Add(item);
        }

        /// <summary>Takes the whole stack out, as a move of the item object does.</summary>
        public void Remove(Item item)
        {
            Items.Remove(item);
            item.Container = null;
            Changed();
        }

        internal void Changed() => OnChanged?.Invoke();
    }

    /// <summary>The panel of one container on a screen: one slot per stack.</summary>
    public class BaseContainerPanel : MonoBehaviour
    {
        public ItemContainer Container { get; private set; }

        public void Bind(ItemContainer container)
        {
            Container = container;
            container.OnChanged += Rebuild;
            Rebuild();
        }

        public void Rebuild()
        {
            var slots = GetComponentsInChildren<ItemThumbnailPanel>(true);
            for (var i = 0; i < Container.Slots; i++)
            {
                var slot = i < slots.Count ? slots[i] : ItemThumbnailPanel.Create(this, i);
                slot.Item = Container.Items.FirstOrDefault(item => item.Slot == i);
            }
        }
    }

    /// <summary>One slot; the game's drop key over it drops its stack, a right-click moves it.</summary>
    public class ItemThumbnailPanel : MonoBehaviour
    {
        public const float Size = 80f;

        public BaseContainerPanel parent { get; private set; }
        public Item Item { get; internal set; }

        internal static ItemThumbnailPanel Create(BaseContainerPanel owner, int index)
        {
            var go = new GameObject($"{owner.Container.Name} slot {index}");
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(owner.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.sizeDelta = new Vector2(Size, Size);
            rect.anchoredPosition = new Vector2(index * (Size + 10), 0);
            go.AddComponent<UnityEngine.UI.Image>();
            var slot = go.AddComponent<ItemThumbnailPanel>();
            slot.parent = owner;
            return slot;
        }

        /// <summary>The game's drop of this slot's stack: it leaves its container and lies on the ground.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CommandDropItem()
        {
            var item = Item;
            if (item == null || item.Container == null) return;
            item.Container.Remove(item);
            Game.Ground.Add(item);
            Game.Say($"dropped {item} on the ground");
        }

        /// <summary>Right-click: a press, then a tap on the release, where the stack moves to the other side.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnCustomAction1(CustomActionEventData eventData)
        {
            if (!eventData.IsTap || Item == null) return;
            var screen = (Component)GetComponentInParent<StorageMenu>() ?? GetComponentInParent<TradeTabPage>();
            if (screen is StorageMenu storage) storage.SwitchContainer(this);
            else if (screen is TradeTabPage trade) trade.SwitchContainer(this);
        }

        private void Update()
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, Input.mousePosition, null)) return;
            if (Input.GetKeyDown(Game.DropKey)) CommandDropItem();
            if (Input.GetMouseButtonDown(1)) OnCustomAction1(new CustomActionEventData { IsTap = false });
            if (Input.GetMouseButtonUp(1)) OnCustomAction1(new CustomActionEventData { IsTap = true });
        }
    }

    /// <summary>The character's inventory: a selection of items to drop.</summary>
    public class CharacterInventory : MonoBehaviour
    {
        private readonly List<(Item Item, int Count)> _selected = new();
        public ItemContainer Container = new() { Name = "inventory" };
        public bool Busy;
        public bool RefuseDrops;

        public bool IsReady() => !Busy;

        /// <summary>The tool of this kind that the player carries.</summary>
        public EquipmentItem Tool(ItemInfo info) => Container.Items.OfType<EquipmentItem>().FirstOrDefault(i => i.info == info);

        public bool SelectItem(Item item, int count)
        {
            _selected.Add((item, count));
            return true;
        }

        public void DeselectAll() => _selected.Clear();

        public int SelectedCount => _selected.Count;

        public bool DropSelectedItems(bool all)
        {
            if (RefuseDrops || _selected.Count == 0) return false;
            foreach (var (item, count) in _selected)
            {
                var take = Math.Min(count, item.count);
                item.count -= take;
                if (item.count == 0) item.Container?.Remove(item);
                Game.Ground.Add(new Item { info = item.info, count = take });
                Game.Say($"dropped {item.info.name} x{take} on the ground");
            }
            _selected.Clear();
            Container.Changed();
            return true;
        }
    }
}
