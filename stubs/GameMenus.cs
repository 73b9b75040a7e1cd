// Stand-in for the game's menus (SandSailorStudio.UI, SSSGame.UI): the menu manager and its stack
// with the back key, confirm dialogs (a text entry dialog and the item count dialog), the chest and
// trader screens that move stacks between two containers, and the load screen with its save rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SandSailorStudio.Inventory;
using SSSGame;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SandSailorStudio.UI
{
    public class CustomActionEventData : Il2CppSystem.Object
    {
        public bool IsTap { get; set; }
    }

    public class MenuParameters : Il2CppSystem.Object;

    public class Menu : MonoBehaviour
    {
        public bool IsActive { get; private set; }

        public void Open(MenuParameters parameters = null)
        {
            MenuManager.Instance.Stack.Remove(this);
            MenuManager.Instance.Stack.Add(this);
            gameObject.SetActive(true);
            IsActive = true;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Activate(parameters);
        }

        protected virtual void Activate(MenuParameters parameters) { }

        public virtual void OnBackPressed() => Close();

        public void Close()
        {
            if (!IsActive) return;
            IsActive = false;
            gameObject.SetActive(false);
            MenuManager.Instance.Stack.Remove(this);
            Game.Say($"{name} closed");
            if (MenuManager.Instance.Stack.Count > 0) return;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    /// <summary>The menu stack: Escape backs out of the top menu; prefabs are cloned open.</summary>
    public class MenuManager : MonoBehaviour
    {
        public enum InputMode { KeyboardMouse, Controller }

        public static MenuManager Instance { get; private set; }
        public static InputMode CurrentInputMode { get; set; }
        internal readonly List<Menu> Stack = new();
        public readonly List<Menu> Prefabs = new();

        private void Awake() => Instance = this;

        public T GetPrefab<T>() where T : Menu => Prefabs.OfType<T>().FirstOrDefault();

        public T OpenMenuPrefab<T>(T prefab, MenuParameters parameters) where T : Menu
        {
            var menu = UnityEngine.Object.Instantiate(prefab.gameObject, transform, false).GetComponent<T>();
            menu.Open(parameters);
            return menu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BackPressTopMenu()
        {
            if (Stack.Count > 0) Stack[^1].OnBackPressed();
        }

        private void LateUpdate()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) BackPressTopMenu();
        }
    }

    public class ConfirmActionMenu : Menu
    {
        public Button ConfirmButton;
        public Button CancelButton;
        protected Il2CppSystem.Action<ConfirmActionMenu> OnConfirm;
        protected Il2CppSystem.Action<ConfirmActionMenu> OnCancel;
        protected bool CloseOnConfirm = true;

        private void Awake()
        {
            ConfirmButton.onClick = new Button.ButtonClickedEvent();
            ConfirmButton.onClick.AddListener(new UnityAction(Confirm));
            if (CancelButton == null) return;
            CancelButton.onClick = new Button.ButtonClickedEvent();
            CancelButton.onClick.AddListener(new UnityAction(OnBackPressed));
        }

        protected override void Activate(MenuParameters parameters) => OnActivate();

        /// <summary>The dialog shows: the selection moves onto its confirm button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnActivate() => EventSystem.current?.SetSelectedGameObject(ConfirmButton.gameObject);

        protected virtual void Confirm()
        {
            OnConfirm?.Invoke(this);
            if (CloseOnConfirm) Close();
        }

        public override void OnBackPressed()
        {
            OnCancel?.Invoke(this);
            Close();
        }
    }

    /// <summary>A click on the field starts editing it.</summary>
    public class InputFieldHelper : MonoBehaviour
    {
        public TMP_InputField inputField;

        public void OnPointerClick(PointerEventData eventData)
        {
            EventSystem.current?.SetSelectedGameObject(inputField.gameObject);
            inputField.ActivateInputField();
        }
    }

    /// <summary>A dialog with a text field: its Confirm takes the typed text and is not pressable while it is empty.</summary>
    public class InputFieldConfirmActionMenu : ConfirmActionMenu
    {
        public InputFieldHelper InputFieldHelper;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnActivate() => base.OnActivate();

        protected override void Confirm()
        {
            Game.Say($"{name} confirmed with '{InputFieldHelper.inputField.text}'");
            base.Confirm();
        }

        private void Update() => ConfirmButton.interactable = InputFieldHelper.inputField.text.Length > 0;
    }

    public class IncreaseDecreasePanel : MonoBehaviour
    {
        public TMP_InputField InputField;
        public int Max = 1;
        public int Value => int.TryParse(InputField.text, out var n) ? Math.Clamp(n, 1, Max) : 1;
    }

    /// <summary>The count dialog over an item, up to a maximum.</summary>
    public class ItemSplitMenu : ConfirmActionMenu
    {
        public class ItemSplitMenuParameters : MenuParameters
        {
            public Item itemToSplit;
            public int maxTransferCount;
            public bool CloseOnConfirm;
            public Il2CppSystem.Action<ConfirmActionMenu> OnConfirm;
            public Il2CppSystem.Action<ConfirmActionMenu> OnCancel;
        }

        public IncreaseDecreasePanel increaseDecreasePanel;

        protected override void Activate(MenuParameters parameters)
        {
            var p = (ItemSplitMenuParameters)parameters;
            increaseDecreasePanel.Max = p.maxTransferCount;
            increaseDecreasePanel.InputField.text = p.maxTransferCount.ToString();
            OnConfirm = p.OnConfirm;
            OnCancel = p.OnCancel;
            CloseOnConfirm = p.CloseOnConfirm;
            Game.Say($"count dialog over {p.itemToSplit.info.name}, up to {p.maxTransferCount}");
            base.Activate(parameters);
        }

        protected override void Confirm()
        {
            Game.Say($"count dialog confirmed with {increaseDecreasePanel.Value}");
            base.Confirm();
        }
    }

    /// <summary>A screen with two container panels: a move takes a stack to the other side.</summary>
    public class TwoSidedScreen : Menu
    {
        public BaseContainerPanel Left;
        public BaseContainerPanel Right;

        public BaseContainerPanel GetDestinationContainer(BaseContainerPanel source, ItemThumbnailPanel slot, bool updatePointers)
            => source == Left ? Right : source == Right ? Left : null;

        public void SwitchContainer(ItemThumbnailPanel slot)
        {
            var item = slot.Item;
            var target = GetDestinationContainer(slot.parent, slot, true)?.Container;
            if (item == null || target == null) return;
            var moved = target.Inventory.AddItems(item, item.count, target, null);
            Game.Say(moved > 0 ? $"moved {item.info.name} x{moved} to the {target.Name}" : $"the {target.Name} refuses {item.info.name}");
        }
    }
}

namespace SandSailorStudio.UI
{
    public class StorageMenu : TwoSidedScreen;
    public class TradeTabPage : TwoSidedScreen;
}

namespace SSSGame.UI
{
    public class SaveSlotPanel : MonoBehaviour
    {
        public string sessionID;
        public SessionData Data;
    }

    /// <summary>The load screen: one toggle row per save; the Load button shows while a save is selected.</summary>
    public class HostTabPage : SandSailorStudio.UI.Menu
    {
        public ToggleGroup savesToggleGroup;
        public Button playButton;

        public SessionData SelectedSessionData => GetComponentsInChildren<Toggle>().Where(t => t.isOn)
            .Select(t => t.GetComponentInParent<SaveSlotPanel>().Data).FirstOrDefault();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(bool value)
        {
            if (value) Open(); else Close();
        }

        private void Awake()
        {
            playButton.onClick = new Button.ButtonClickedEvent();
            playButton.onClick.AddListener(new UnityAction(() => Game.Say($"loading save '{SelectedSessionData.metadata.sessionId}'")));
        }

        private void Update() => playButton.gameObject.SetActive(SelectedSessionData != null);
    }
}
