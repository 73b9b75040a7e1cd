// Stand-in for UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events, UnityEngine.InputSystem
// and TMPro: events and delegates, buttons, toggles, images, the vertical layout and size fitter,
// raycasts, clicks and selection, text and input fields. Only what src/ and the stand-in game use.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public class UnityAction(Delegate target) : Il2CppSystem.Delegate(target)
    {
        public void Invoke() => Target.DynamicInvoke();
    }

    public class UnityAction<T0>(Delegate target) : Il2CppSystem.Delegate(target)
    {
        public void Invoke(T0 arg) => Target.DynamicInvoke(arg);
    }

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToList()) l.Invoke(); }
    }

    public class UnityEvent<T0> : Il2CppSystem.Object
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToList()) l.Invoke(arg); }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A game action on one key: started on the press, canceled on the release.</summary>
    public class InputAction(string name, KeyCode key) : Il2CppSystem.Object
    {
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }

        public KeyCode Key { get; } = key;
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> canceled;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsPressed() => Input.GetKey(Key);

        /// <summary>Called by the game each frame to raise started/canceled for its key.</summary>
        public void Poll()
        {
            if (Input.GetKeyDown(Key)) started?.Invoke(new CallbackContext { action = this });
            if (Input.GetKeyUp(Key)) canceled?.Invoke(new CallbackContext { action = this });
        }

        public override string ToString() => name;
    }
}

namespace UnityEngine.EventSystems
{
    public class AbstractEventData : Il2CppSystem.Object;

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData(EventSystem eventSystem) : BaseEventData(eventSystem)
    {
        public enum InputButton { Left, Right, Middle }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    /// <summary>Raycasts, clicks (a press and release on the same target) and the selection.</summary>
    public class EventSystem : MonoBehaviour
    {
        private GameObject _pressed;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() => current = this;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>Active raycast targets under the pointer, topmost (drawn last) first.</summary>
        public void RaycastAll(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> raycastResults)
        {
            foreach (var canvas in World.Objects.Where(o => o.activeInHierarchy && o.transform.parent == null && o.GetComponent<Canvas>() != null))
            {
                foreach (var g in Enumerable.Reverse(canvas.GetComponentsInChildren<UI.Graphic>()))
                {
                    if (g.raycastTarget && g.isActiveAndEnabled && g.transform is RectTransform r && r.ScreenRect().Contains(eventData.position))
                        raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
                }
            }
        }

        private void Update()
        {
            // Return submits to the selected object, unless a text field being edited takes it.
            if (Input.GetKeyDown(KeyCode.Return) && currentSelectedGameObject != null
                && !World.Objects.Any(o => o.activeInHierarchy && o.GetComponent<TMPro.TMP_InputField>() is { isFocused: true }))
                currentSelectedGameObject.GetComponent<UI.Selectable>()?.Submit(new BaseEventData(this));
            for (var button = 0; button < 2; button++)
            {
                var data = new PointerEventData(this) { position = Input.mousePosition, button = (PointerEventData.InputButton)button };
                if (Input.GetMouseButtonDown(button)) _pressed = Top(data);
                if (!Input.GetMouseButtonUp(button)) continue;
                var target = Top(data);
                if (target != null && target == _pressed && button == 0)
                {
                    var handler = target.GetComponentInParent<UI.Selectable>();
                    if (handler != null) { SetSelectedGameObject(handler.gameObject); handler.Click(data); }
                }
            }
        }

        private GameObject Top(PointerEventData data)
        {
            var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
            RaycastAll(data, hits);
            return hits.Count == 0 ? null : hits[0].gameObject;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float multipliedPixelsPerUnit { get; set; } = 1f;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public bool IsInteractable() => interactable;
        internal virtual void Click(PointerEventData data) { }
        internal virtual void Submit(BaseEventData data) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent;

        public ButtonClickedEvent onClick { get; set; } = new();

        internal override void Click(PointerEventData data)
        {
            if (IsInteractable()) onClick.Invoke();
        }

        internal override void Submit(BaseEventData data) => Click(null);
    }

    public class ToggleGroup : MonoBehaviour;

    public class Toggle : Selectable
    {
        public bool isOn { get; set; }
        public ToggleGroup group { get; set; }

        internal override void Click(PointerEventData data) => OnPointerClick(data);
        internal override void Submit(BaseEventData data) => OnSubmit(data);

        /// <summary>A click flips the toggle; turning one on turns the rest of its group off.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnPointerClick(PointerEventData eventData) => Set(!isOn);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnSubmit(BaseEventData eventData) => Set(!isOn);

        private void Set(bool value)
        {
            if (value && group != null)
                foreach (var other in World.Objects.SelectMany(o => o.Components.OfType<Toggle>()).Where(t => t != this && t.group == group))
                    other.isOn = false;
            isOn = value;
        }
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new();
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>Stacks the active children of each vertical layout from the top, and fits sizes.</summary>
    internal static class LayoutGroups
    {
        internal static void Rebuild()
        {
            foreach (var layout in World.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<VerticalLayoutGroup>()).Where(l => l != null).ToList())
            {
                if (layout.transform is not RectTransform parent) continue;
                float y = layout.padding.top, width = 0;
                // Each active child is stacked at its own `sizeDelta`, and the `childControl` and
                // `childForceExpand` flags are never read. Unity's VerticalLayoutGroup uses those
                // flags to size and stretch its children.
                foreach (var child in parent.Children.Where(c => c.gameObject.activeSelf).OfType<RectTransform>())
                {
                    child.anchorMin = child.anchorMax = new Vector2(0, 1);
                    child.pivot = new Vector2(0, 1);
                    child.anchoredPosition = new Vector2(layout.padding.left, -y);
                    y += child.sizeDelta.y + layout.spacing;
                    width = Math.Max(width, child.sizeDelta.x);
                }
                var fitter = layout.GetComponent<ContentSizeFitter>();
                if (fitter == null || fitter.verticalFit != ContentSizeFitter.FitMode.PreferredSize) continue;
                var height = (parent.Children.Count == 0 ? y : y - layout.spacing) + layout.padding.bottom;
                parent.sizeDelta = new Vector2(width + layout.padding.left + layout.padding.right, height);
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Left, Center, Bottom }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum FontStyles { Normal, Bold }

    public class TMP_FontAsset : Object;

    public class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 24f;
        public bool enableAutoSizing { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>Half the font size a character.</summary>
        public float preferredWidth => (text ?? "").Length * fontSize * 0.5f;
        /// <summary>
        /// The empty body rebuilds nothing, unlike TextMeshPro, which regenerates the text mesh
        /// here.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    /// <summary>A text field: focus, caret, typing, Enter submits, Escape cancels the edit.</summary>
    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string>;

        public string text { get; set; } = "";
        public SubmitEvent onSubmit { get; } = new();
        public SubmitEvent onEndEdit { get; } = new();
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }

        /// <summary>Starts editing with the whole text selected, so typing replaces it.</summary>
        public void ActivateInputField()
        {
            // Focus takes effect at once in this stub. TextMeshPro's `ActivateInputField` only
            // marks the field to be activated on its next update.
            isFocused = true;
            wasCanceled = false;
            _replaceAll = true;
            caretPosition = text.Length;
        }

        private bool _replaceAll;

        internal override void Click(PointerEventData data) => ActivateInputField();

        /// <summary>Typed text lands in the focused field.</summary>
        public static void Type(string typed)
        {
            var field = World.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<TMP_InputField>()).FirstOrDefault(f => f != null && f.isFocused);
            if (field == null) return;
            if (field._replaceAll) { field.text = ""; field.caretPosition = 0; field._replaceAll = false; }
            field.text = field.text.Insert(Math.Min(field.caretPosition, field.text.Length), typed);
            field.caretPosition += typed.Length;
        }

        private void Update()
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                if (_replaceAll) { text = ""; caretPosition = 0; _replaceAll = false; }
                else if (caretPosition > 0) { text = text.Remove(caretPosition - 1, 1); caretPosition--; }
            }
            if (Input.GetKeyDown(KeyCode.Return))
            {
                isFocused = false;
                onSubmit.Invoke(text);
                onEndEdit.Invoke(text);
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape keeps whatever was typed. TextMeshPro by default restores the text the
                // field had before editing when the edit is cancelled.
                isFocused = false;
                wasCanceled = true;
                onEndEdit.Invoke(text);
            }
        }
    }
}
