// The host's world: the scene the game loads (trees, a bush, a well, a campfire, a build site, a
// damaged wall, two anvils, loose items, chests, a trader), its screens, the local player, and the
// script commands that look at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.Controllers;
using SSSGame.Localization;
using SSSGame.UI;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host;

public sealed class GameWorld(string gameDir)
{
    private readonly Dictionary<string, Menu> _screens = new();
    private readonly Dictionary<string, ItemContainer> _containers = new();
    private readonly ItemInfo _wood = new() { id = 11, name = "wood", maxStack = 20 };
    private readonly ItemInfo _stone = new() { id = 12, name = "stone", maxStack = 20 };
    private readonly ItemInfo _axe = new() { id = 21, name = "axe", maxStack = 1 };
    private readonly ItemInfo _hammer = new() { id = 22, name = "hammer", maxStack = 1 };
    private CharacterInventory _inventory;
    private PlayerCharacter _player;
    private Character _remote;
    private Transform _ui;
    private MenuManager _menus;

    public void Build()
    {
        LocalizationManager.Instance = new LocalizationManager();
        _ = new PlayerMultiInteractionConfig { name = "PlayerMultiInteractionConfig" };
        MultiInteractionProxy.Config = (PlayerMultiInteractionConfig)Resources.FindObjectsOfTypeAll(new Il2CppSystem.Type(typeof(PlayerMultiInteractionConfig)))[0];

        Work<HarvestInteraction>("tree", new Vector3(5, 0, 0), 6, _axe).matchTargetPos = Find("tree").transform;
        Work<HarvestInteraction>("rock", new Vector3(6, 0, 0), 6, _axe).Reachable = false;
        Work<GatherInteraction>("berry bush", new Vector3(7, 0, 0), 5, null);
        Work<GatherInteraction>("well", new Vector3(8, 0, 0), 1, null).AllowsUseMode = true;
        Work<FireInteraction>("campfire", new Vector3(9, 0, 0), 4, null);
        Work<BuildInteraction>("build site", new Vector3(10, 0, 0), 4, _hammer);
        Work<BuildInteraction>("damaged wall", new Vector3(11, 0, 0), 3, _hammer).Damaged = true;
        var trough = Thing("trough", new Vector3(12, 0, 1)).AddComponent<TroughInteraction>();
        Anvil("anvil", new Vector3(12, 0, 0), AnvilInteraction.DieRotationAxis.X, trough, 1024, 1029);
        Anvil("anvil2", new Vector3(13, 0, 0), AnvilInteraction.DieRotationAxis.XZ, null, 1024, 1026, 1029);

        foreach (var (name, distance) in new[] { ("log", 0f), ("pebble", 1f), ("stick", 5f), ("branch", 20f), ("resin", 40f) })
            Loose(name, new Vector3(0, 0, 100 + distance));
        // A pickup whose order the game itself changed.
        Loose("acorn", new Vector3(0, 0, 300), InteractionOrder.SECONDARY);

        BuildUi();
    }

    private readonly NetworkInteractionTable _table = new();

    private void Loose(string name, Vector3 at, InteractionOrder pickupOrder = InteractionOrder.PRIMARY)
    {
        var go = Thing("loose " + name, at, false);
        var pickup = go.AddComponent<PickupInteraction>();
        pickup.Info = new ItemInfo { id = 30, name = name };
        pickup.order = pickupOrder;
        go.AddComponent<MultiInteractionProxy>()._interactionTable = _table;
        go.GetComponent<MultiInteractionProxy>().order = InteractionOrder.TERTIARY;
        go.SetActive(true);
    }

    private GameObject Thing(string name, Vector3 at, bool active = true)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.transform.position = at;
        return go;
    }

    /// <summary>
    /// Looks up an active object by its exact name in World.Objects and throws an ArgumentException
    /// when none matches, unlike Unity's GameObject.Find, which returns null. A name containing '/'
    /// is matched here as plain text, whereas Unity reads it as a path through the hierarchy.
    /// </summary>
    private static GameObject Find(string name) => World.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy)
        ?? throw new ArgumentException($"nothing named '{name}'");

    private T Work<T>(string name, Vector3 at, int work, ItemInfo tool) where T : WorkInteraction, new()
    {
        var target = Thing(name, at).AddComponent<T>();
        target.Work = work;
        target.Tool = tool;
        return target;
    }

    private void Anvil(string name, Vector3 at, AnvilInteraction.DieRotationAxis axis, TroughInteraction trough, params int[] faces)
    {
        var anvil = Work<AnvilInteraction>(name, at, 0, _hammer);
        anvil.allowedRotationAxis = axis;
        anvil.troughInteraction = trough;
        anvil.dieHandleTransform = Thing(name + " die", at).transform;
        anvil._hotItem = new HotItem();
        foreach (var face in faces) anvil._hotItem.Faces[face] = 2f;
    }

    /// <summary>The local player (or another player's character) enters the world.</summary>
    public void Spawn(bool remote)
    {
        if (remote)
        {
            _remote ??= new GameObject("Remote Player").AddComponent<Character>();
            _remote.Player = true;
            _remote.LocalAuthorityMask = 2;
            _remote.Spawned();
            return;
        }
        if (_player == null)
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            _player = go.AddComponent<PlayerCharacter>();
            _player.Player = true;
            _inventory = go.AddComponent<CharacterInventory>();
            var agent = go.AddComponent<PlayerInteractionAgent>();
            go.AddComponent<PlayerDrive>()._playerInteractionAgent = agent;
            go.SetActive(true);
            var bag = _containers["inventory"] = _inventory.Container;
            bag.Slots = 12;
            bag.Add(new Item { info = _wood, count = 20 });
            bag.Add(new Item { info = _wood, count = 15 });
            bag.Add(new Item { info = _stone, count = 10 });
            bag.Add(new Item { info = _wood, count = 5 });
            bag.Add(new EquipmentItem { info = _axe, count = 1 });
            bag.Add(new EquipmentItem { info = _hammer, count = 1 });
            agent.GetEquipmentManager().equipPoints[0]._item = _inventory.Tool(_axe);
            foreach (var (key, menu) in _screens) if (menu is TwoSidedScreen s) s.Left.Bind(bag); else if (key == "inventory") menu.GetComponentInChildren<BaseContainerPanel>(true).Bind(bag);
        }
        _player.Spawned();
    }

    private void BuildUi()
    {
        var canvas = new GameObject("UI");
        canvas.AddComponent<RectTransform>();
        var root = (RectTransform)canvas.transform;
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.zero; root.pivot = Vector2.zero;
        root.sizeDelta = new Vector2(Screen.width, Screen.height);
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<EventSystem>();
        _ui = root;
        _menus = Full("Menus", root).gameObject.AddComponent<MenuManager>();
        Full("InteractWidget", root).gameObject.AddComponent<InteractWidget>();

        _containers["chest"] = new ItemContainer { Name = "chest", Slots = 4 };
        _containers["small chest"] = new ItemContainer { Name = "small chest", Slots = 1 };
        _containers["trader"] = new ItemContainer { Name = "trader", Slots = 4 };
        _containers["trader"].Add(new Item { info = _stone, count = 5 });

        var inventory = AddScreen<Menu>("inventory");
        Panel(inventory.transform, "inventory", 100);
        foreach (var name in new[] { "chest", "small chest", "trader" })
        {
            TwoSidedScreen screen = name == "trader" ? AddScreen<TradeTabPage>(name) : AddScreen<StorageMenu>(name);
            screen.Left = Panel(screen.transform, "inventory", 100);
            screen.Right = Panel(screen.transform, name, 300);
            screen.Right.Bind(_containers[name]);
        }

        // The item count dialog, handed out as a prefab.
        var split = Full("ItemSplitMenu", _menus.transform).gameObject;
        split.SetActive(false);
        var splitMenu = split.AddComponent<ItemSplitMenu>();
        splitMenu.ConfirmButton = Button("ConfirmButton", split.transform, "Ok", new Vector2(800, 400));
        splitMenu.CancelButton = Button("CancelButton", split.transform, "Cancel", new Vector2(1000, 400));
        var counter = Rect("Counter", split.transform, new Vector2(900, 500), new Vector2(160, 40)).gameObject;
        splitMenu.increaseDecreasePanel = counter.AddComponent<IncreaseDecreasePanel>();
        counter.AddComponent<Image>();
        splitMenu.increaseDecreasePanel.InputField = counter.AddComponent<TMP_InputField>();
        _menus.Prefabs.Add(splitMenu);

        // A rename dialog over a pause menu.
        AddScreen<Menu>("pause");
        var rename = AddScreen<InputFieldConfirmActionMenu>("rename");
        rename.ConfirmButton = Button("ConfirmButton", rename.transform, "Confirm", new Vector2(800, 400));
        rename.CancelButton = Button("CancelButton", rename.transform, "Cancel", new Vector2(1000, 400));
        var field = Rect("NameField", rename.transform, new Vector2(900, 500), new Vector2(300, 40)).gameObject;
        field.AddComponent<Image>();
        rename.InputFieldHelper = field.AddComponent<InputFieldHelper>();
        rename.InputFieldHelper.inputField = field.AddComponent<TMP_InputField>();
        rename.InputFieldHelper.inputField.text = "New Settlement";

        BuildLoadScreen();
        BuildTitle();
    }

    /// <summary>A few saves under the game folder, unless it has its own.</summary>
    private void WriteSaves(string root)
    {
        if (Directory.Exists(root)) return;
        void Save(string id, string lines, string alias = null)
        {
            Directory.CreateDirectory(Path.Combine(root, id));
            File.WriteAllText(Path.Combine(root, id, "session.txt"), lines.Replace(';', '\n'));
            if (alias != null) File.WriteAllText(Path.Combine(root, id, "alias"), alias);
        }
        Save("riverside", "name = Riverside;saved = 2026-03-01", "  Camp by the river\r\nold name\n");
        Save("hilltop", "name = Hilltop;saved = 2026-02-01");
        Save("riverside-backup", "name = Riverside;saved = 2026-04-01;backup = 1");
        Save("campaign", "name = The Saga;saved = 2026-05-01;campaign = 3,1");
        Save("friends", "name = Friends;saved = 2026-06-01;owner = false");
        Save("broken", "name = Broken;saved = 2026-07-01;corrupted = true");
    }

    private StorageManager Storage()
    {
        var root = Path.Combine(gameDir, "Saves");
        WriteSaves(root);
        return new StorageManager(root);
    }

    private void BuildLoadScreen()
    {
        var page = AddScreen<HostTabPage>("load");
        page.savesToggleGroup = page.gameObject.AddComponent<ToggleGroup>();
        page.playButton = Button("LoadButton", page.transform, "Load", new Vector2(960, 100));
    }

    /// <summary>The load screen lists every save as a toggle row.</summary>
    private void FillLoadScreen(HostTabPage page)
    {
        if (page.GetComponentsInChildren<SaveSlotPanel>(true).Count > 0) return;
        var sessions = Storage().ReadAllSessions().Result;
        for (var i = 0; i < sessions.Count; i++)
        {
            var row = Rect("save " + sessions[i].metadata.sessionId, page.transform, new Vector2(960, 900 - i * 60), new Vector2(600, 50));
            row.gameObject.AddComponent<Image>();
            var panel = row.gameObject.AddComponent<SaveSlotPanel>();
            panel.sessionID = sessions[i].metadata.sessionId;
            panel.Data = sessions[i];
            row.gameObject.AddComponent<Toggle>().group = page.savesToggleGroup;
        }
    }

    /// <summary>The title screen's buttons: a vertical column of Play, Settings and Quit in a panel.</summary>
    private void BuildTitle()
    {
        var title = Full("title", _ui).gameObject;
        title.SetActive(false);
        var menu = title.AddComponent<MainMenu>();
        menu._storageManager = Storage();
        menu.buttonsParent = Full("Buttons", title.transform).gameObject;
        var panel = Rect("ButtonsPanel", menu.buttonsParent.transform, new Vector2(300, 540), new Vector2(400, 200));
        var column = Full("MainButtonGroup", panel);
        var layout = column.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 10;
        foreach (var (name, key) in new[] { ("ButtonPlay", "common.play"), ("ButtonSettings", "common.settings"), ("ButtonQuit", "common.quit") })
        {
            var button = Button(name, column, "", Vector2.zero);
            button.gameObject.GetComponentInChildren<TextMeshProUGUI>(true).gameObject.AddComponent<LocalizedText>().SetLocalizationKey(key);
            var label = LocalizationManager.Instance.Loc(key);
            button.onClick.AddListener(new UnityEngine.Events.UnityAction((Action)(() => Game.Say($"{label} pressed"))));
        }
    }

    private T AddScreen<T>(string name) where T : Menu, new()
    {
        var go = Full(name, _menus.transform).gameObject;
        go.SetActive(false);
        var menu = go.AddComponent<T>();
        _screens[name] = menu;
        return menu;
    }

    private static RectTransform Full(string name, Transform parent)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
        return rect;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 center, Vector2 size)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.anchoredPosition = center;
        rect.sizeDelta = size;
        return rect;
    }

    private static Button Button(string name, Transform parent, string label, Vector2 center)
    {
        var rect = Rect(name, parent, center, new Vector2(160, 40));
        rect.gameObject.AddComponent<Image>();
        var text = Rect("Label", rect, Vector2.zero, new Vector2(140, 30));
        text.anchorMin = text.anchorMax = new Vector2(0.5f, 0.5f);
        text.gameObject.AddComponent<TextMeshProUGUI>().text = label;
        text.gameObject.GetComponent<TextMeshProUGUI>().raycastTarget = false;
        return rect.gameObject.AddComponent<Button>();
    }

    private static BaseContainerPanel Panel(Transform screen, string name, float fromTop)
    {
        var rect = new GameObject(name + " panel").AddComponent<RectTransform>();
        rect.SetParent(screen, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(100, -fromTop);
        rect.sizeDelta = new Vector2(900, ItemThumbnailPanel.Size);
        return rect.gameObject.AddComponent<BaseContainerPanel>();
    }

    /// <summary>The cursor onto a UI object, by its name or by the label it shows.</summary>
    public void Point(string name)
    {
        var target = World.Objects.Where(o => o.activeInHierarchy && o.transform is RectTransform)
                         .LastOrDefault(o => o.name == name)
                     ?? World.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<TMP_Text>())
                         .LastOrDefault(t => t != null && t.text == name)?.transform.parent.gameObject
                     ?? throw new ArgumentException($"no UI object or label '{name}' shows");
        var center = ((RectTransform)target.transform).ScreenRect().center;
        World.MoveMouse(center.x, center.y);
    }

    public void Face(string name) => PlayerInteractionAgent.Local.Face(name == "nothing" ? null : Find(name));

    public void Open(string name)
    {
        if (name == "title")
        {
            Find("UI").transform.Find("title").gameObject.SetActive(true);
            return;
        }
        if (name == "load")
        {
            var page = (HostTabPage)_screens["load"];
            FillLoadScreen(page);
            page.Show(true);
            return;
        }
        if (name == "rename") _screens["pause"].Open();
        if (!_screens.TryGetValue(name, out var menu)) throw new ArgumentException($"no screen '{name}'");
        menu.Open();
    }

    public void Hand(string name) => EquipmentManager.Local.equipPoints[0]._item = _inventory.Tool(name == "axe" ? _axe : _hammer);

    public void Flag(string flag)
    {
        switch (flag)
        {
            case var water when water.StartsWith("water "):
                _player.GetPlayerSurvival()._waterVAttr.value = 100f * float.Parse(water[6..], System.Globalization.CultureInfo.InvariantCulture);
                break;
            case "busy": _inventory.Busy = true; break;
            case "refuse-drops": _inventory.RefuseDrops = true; break;
            case "stall-equip": EquipmentManager.Local.EquipFrames = -1; break;
            case "controller": MenuManager.CurrentInputMode = MenuManager.InputMode.Controller; break;
            case var scatter when scatter.StartsWith("scatter "):
                for (var i = int.Parse(scatter[8..]); i > 0; i--) Loose($"twig {i}", new Vector3(500 + i * 50, 0, 0));
                break;
            default: throw new ArgumentException($"unknown game flag '{flag}'");
        }
        Console.WriteLine($"[host] game: {flag}");
    }

    private static string Title()
    {
        var panel = (RectTransform)Find("ButtonsPanel").transform;
        var rows = panel.GetChild(0).Children.Where(c => c.gameObject.activeSelf)
            .Select(c => $"{c.gameObject.name} '{c.gameObject.GetComponentInChildren<TMP_Text>()?.text}'");
        return $"{string.Join(" | ", rows)}; panel {panel.sizeDelta.y:0} high";
    }

    /// <summary>The save rows, the selected one in brackets, and whether the Load button shows.</summary>
    private string LoadScreen()
    {
        var page = (HostTabPage)_screens["load"];
        var rows = page.GetComponentsInChildren<SaveSlotPanel>(true).Select(p => p.GetComponent<Toggle>().isOn ? $"[{p.sessionID}]" : p.sessionID);
        return $"{string.Join(", ", rows)}; Load button {(page.playButton.gameObject.activeSelf ? "shown" : "hidden")}";
    }

    public void Show(string what)
    {
        string text = what switch
        {
            "ground" => string.Join(", ", Game.Ground),
            "prompts" => string.Join(" | ", InteractWidget.Instance?.Prompts() ?? Enumerable.Empty<string>()),
            "position" => _player.transform.position.ToString(),
            "hand" => Game.Hand?.info.name ?? "nothing",
            "range" => $"{_table.multiInteractionRange} m",
            "actions" => string.Join(", ", new[] { Game.Interact, Game.Rotate, Game.Quench }.Select(a => $"{a}={a.IsPressed()}")),
            "water" => $"{_player.GetPlayerSurvival().GetNormalizedWater():0.00}",
            "selected" => EventSystem.current.currentSelectedGameObject?.name ?? "nothing",
            "menu" => World.Objects.FirstOrDefault(o => o.name == "EasyKeyItemMenu" && o.activeInHierarchy) is { } menu
                ? string.Join(" | ", menu.GetComponentsInChildren<TMP_Text>().Select(t => t.text)) + $" at {((RectTransform)menu.transform.GetChild(0)).ScreenRect()}"
                : "closed",
            "selection" => $"{_inventory.SelectedCount} selected",
            "screens" => string.Join(", ", World.Objects.Where(o => o.activeInHierarchy && o.GetComponent<Menu>() is { IsActive: true }).Select(o => o.name)),
            "title" => Title(),
            "load" => LoadScreen(),
            "config" => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "ixretro.easykey.cfg")),
            "tools" => string.Join(", ", World.Objects.Where(o => o.name == "EasyKey_Tool").Select(o => $"{o.name} on {o.transform.parent.gameObject.name}")),
            _ when _containers.TryGetValue(what, out var c) => Item.List(c.Items),
            _ when what.StartsWith("field") => $"'{World.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<TMP_InputField>()).First(f => f != null).text}'",
            _ => throw new ArgumentException($"nothing to show as '{what}'"),
        };
        Console.WriteLine($"[show] {what}: {text}");
    }
}
