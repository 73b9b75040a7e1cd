// Stand-in for UnityEngine's core: objects with Unity's null rule, GameObjects, components and
// transforms, the frame loop (Stubs.World), time, input, maths and the screen-pixel geometry of
// RectTransforms under a 1920x1080 canvas. Only what src/ and the stand-in game use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Stubs;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal bool Destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => (int)Pointer;

        private static bool IsNull(Object o) => o is null || o.Destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
            => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object target) => World.DestroyAtEndOfFrame(target);

        /// <summary>
        /// Unlike Unity, worldPositionStays is ignored here: the copy is always attached with
        /// SetParent(parent, false), so it keeps the original's local position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.Clone(parent);
            return original is GameObject ? copy as T : copy.GetComponent<T>();
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() => World.Assets.Add(this);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            World.Objects.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = Behaviours(this, true).Where(b => b.isActiveAndEnabled).ToList();
            _active = value;
            var after = Behaviours(this, true).Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in after.Except(before)) b.Enable();
            foreach (var b in before.Except(after)) World.Call(b, "OnDisable");
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);

        private Component AddComponent(System.Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (transform is RectTransform || type == typeof(Transform)) return transform;
                var rect = new RectTransform();
                rect.TakeHierarchyOf(transform);
                Components.Remove(transform);
                transform.Destroyed = true;
                Attach(rect);
                return rect;
            }
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Enable();
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is Transform t) transform = t;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public List<T> GetComponents<T>() where T : class => Components.OfType<T>().ToList();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public List<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into) where T : class
        {
            if (go.Destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            into.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children.ToList()) Collect(child.gameObject, includeInactive, into);
        }

        internal static IEnumerable<Behaviour> Behaviours(GameObject root, bool includeInactive)
            => root.GetComponentsInChildren<Behaviour>(includeInactive);

        /// <summary>A copy of this object, its children and components, under <paramref name="parent"/>;
        /// references inside the copied tree point at the copies.</summary>
        internal GameObject Clone(Transform parent)
        {
            // Unlike Unity's Instantiate, which copies only serialized fields, this copies every
            // non-readonly instance field onto the clone, private non-serialized ones included.
            // References into the copied tree are redirected to the copies.
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(parent, map);
            foreach (var (from, to) in map)
            {
                if (from is not Component c || c is Transform) continue;
                foreach (var field in AllFields(c.GetType()))
                {
                    var value = field.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) value = mapped;
                    field.SetValue(to, value);
                }
                if (to is Behaviour b) { b.Started = false; b.Awoken = false; }
            }
            foreach (var b in copy.GetComponentsInChildren<Behaviour>()) b.Enable();
            return copy;
        }

        private GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, _active = _active };
            if (transform is RectTransform) copy.AddComponent(typeof(RectTransform));
            transform.CopyTo(copy.transform);
            copy.transform.SetParent(parent, false);
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (var component in Components.Where(c => c is not Transform))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (var child in transform.Children.ToList()) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }

        private static IEnumerable<FieldInfo> AllFields(System.Type type)
        {
            for (var t = type; t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public List<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>
    /// Unity's Behaviour has an enabled flag, but this one has none. A component here can only be
    /// switched off by deactivating its GameObject or destroying it, and isActiveAndEnabled
    /// reflects only those two.
    /// </summary>
    public class Behaviour : Component
    {
        internal bool Started;
        internal bool Awoken;

        public bool isActiveAndEnabled => !Destroyed && gameObject.activeInHierarchy;

        internal void Enable()
        {
            if (!Awoken) { Awoken = true; World.Call(this, "Awake"); }
            World.Call(this, "OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal Coroutine StartCoroutineInternal(IEnumerator routine) => World.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
    }

    /// <summary>
    /// This stub has no rotation or scale. position is just the sum of the parents' local
    /// positions, and right, up and forward are stored on their own, whereas in Unity they follow
    /// the rotation.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 right { get; set; } = new(1, 0, 0);
        public Vector3 up { get; set; } = new(0, 1, 0);
        public Vector3 forward { get; set; } = new(0, 0, 1);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == ancestor) return true;
            return false;
        }

        public void SetAsFirstSibling() { parent?.Children.Remove(this); parent?.Children.Insert(0, this); }
        public void SetAsLastSibling() { parent?.Children.Remove(this); parent?.Children.Add(this); }

        internal void TakeHierarchyOf(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var c in Children) c.parent = this;
            localPosition = old.localPosition;
        }

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.right = right; other.up = up; other.forward = forward;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rect in local space, measured from the pivot.</summary>
        public Rect rect
        {
            get
            {
                var world = ScreenRect();
                return new Rect(-world.width * pivot.x, -world.height * pivot.y, world.width, world.height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRect().size;
            var d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else d.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }

        private Rect ParentRect() => parent is RectTransform p ? p.ScreenRect() : new Rect(0, 0, Screen.width, Screen.height);

        /// <summary>The rect in screen pixels.</summary>
        internal Rect ScreenRect()
        {
            // Unlike Unity, this ignores canvas scaling, rotation and scale. A RectTransform with
            // no RectTransform parent is laid out against the whole fixed 1920x1080 screen.
            var p = ParentRect();
            var aMin = new Vector2(p.x + p.width * anchorMin.x, p.y + p.height * anchorMin.y);
            var aMax = new Vector2(p.x + p.width * anchorMax.x, p.y + p.height * anchorMax.y);
            var size = aMax - aMin + sizeDelta;
            var pivotAt = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition;
            return new Rect(pivotAt.x - size.x * pivot.x, pivotAt.y - size.y * pivot.y, size.x, size.y);
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is not RectTransform r) return;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
            r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta;
        }
    }

    /// <summary>
    /// Fixed at 1920x1080, unlike Unity, where these follow the game window's resolution.
    /// </summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        /// <summary>
        /// Both edges count as inside on each axis here, while Unity's Rect.Contains leaves out the
        /// points on the maximum x and y edges.
        /// </summary>
        public bool Contains(Vector2 p) => p.x >= x && p.x <= x + width && p.y >= y && p.y <= y + height;
        public override string ToString() => $"({x:0}, {y:0}, {width:0}x{height:0})";
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector2Int(int x, int y)
    {
        public int x = x, y = y;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
    }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color clear => new(0, 0, 0, 0);
        public static Color white => new(1, 1, 1, 1);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0 ? 1f : -1f;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] values) => values.Max();
    }

    public static class Time
    {
        /// <summary>
        /// Every clock here counts fixed 1/60 s steps of frameCount. So time, unscaledTime and
        /// realtimeSinceStartup are always equal and deltaTime never varies, unlike Unity, where
        /// they follow real elapsed time and the time scale.
        /// </summary>
        public const float Step = 1f / 60f;
        public static int frameCount { get; internal set; }
        public static float time => frameCount * Step;
        public static float unscaledTime => frameCount * Step;
        public static float realtimeSinceStartup => frameCount * Step;
        public static float deltaTime => Step;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>The player's key state; a change shows in GetKeyDown/GetKeyUp on the frame it lands.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new();
        internal static readonly HashSet<KeyCode> Down = new();
        internal static readonly HashSet<KeyCode> Up = new();

        public static Vector3 mousePosition { get; internal set; } = new(960, 540, 0);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Up.Contains(KeyCode.Mouse0 + button);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// This stub starts with the cursor hidden and Locked, while Unity starts with it visible
        /// and CursorLockMode.None.
        /// </summary>
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public class Camera : Behaviour;

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    root = t.gameObject.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Unlike Unity, the camera argument is ignored and the result is always true. The local
        /// point is measured from the pivot inside the rect's fixed-screen rectangle.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var r = rect.ScreenRect();
            localPoint = screenPoint - new Vector2(r.x + r.width * rect.pivot.x, r.y + r.height * rect.pivot.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect.ScreenRect().Contains(screenPoint);
    }

    public class RectOffset(int left, int right, int top, int bottom)
    {
        public int left = left, right = right, top = top, bottom = bottom;
        public RectOffset() : this(0, 0, 0, 0) { }
    }

    public class Sprite : Object
    {
        public Vector4 border { get; set; }
    }

    public class Material : Object;

    public static class Resources
    {
        /// <summary>
        /// Unlike Unity, which returns every loaded object of the type, scene GameObjects and
        /// components included, this searches only World.Assets, which the ScriptableObject
        /// constructor fills. Destroyed assets are skipped.
        /// </summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => new(World.Assets.Where(a => !a.Destroyed && type.Managed.IsInstanceOfType(a)));
    }
}

namespace Stubs
{
    using UnityEngine;

    /// <summary>The engine's frame loop: input, Start and Update of each active behaviour, coroutines, layout, destroys.</summary>
    public static class World
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Object> Assets = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly List<Object> ToDestroy = new();
        private static readonly Dictionary<(System.Type, string), MethodInfo> Methods = new();
        private static readonly List<(KeyCode Key, bool Down)> Pending = new();

        /// <summary>Raised at the start of each frame, after the key changes landed: the game's input actions.</summary>
        public static event Action InputPhase;

        public static void Press(KeyCode key) => Pending.Add((key, true));
        public static void Release(KeyCode key) => Pending.Add((key, false));
        public static void MoveMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0);

        public static void Frame()
        {
            Time.frameCount++;
            Input.Down.Clear();
            Input.Up.Clear();
            foreach (var (key, down) in Pending)
            {
                if (down && Input.Held.Add(key)) Input.Down.Add(key);
                if (!down && Input.Held.Remove(key)) Input.Up.Add(key);
            }
            Pending.Clear();
            UnityEngine.UI.LayoutGroups.Rebuild();
            InputPhase?.Invoke();
            foreach (var behaviour in Objects.ToList().Where(o => !o.Destroyed)
                         .SelectMany(o => o.Components.OfType<Behaviour>()).ToList())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                if (!behaviour.Started) { behaviour.Started = true; Call(behaviour, "Start"); }
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            }
            foreach (var behaviour in Objects.ToList().Where(o => !o.Destroyed)
                         .SelectMany(o => o.Components.OfType<Behaviour>()).Where(b => b.Started && b.isActiveAndEnabled).ToList())
                Call(behaviour, "LateUpdate");
            // Unlike Unity, coroutines here resume after LateUpdate rather than before it.
            // Whatever a routine yields, whether a wait or a nested routine, is ignored, so each
            // one simply advances one step per frame.
            foreach (var routine in Coroutines.ToList())
            {
                bool more;
                try { more = routine.Owner.isActiveAndEnabled && routine.Routine.MoveNext(); }
                catch (Exception e) { Console.WriteLine($"[Error  :Unity] coroutine threw: {e.Message}"); more = false; }
                if (!more) Coroutines.Remove(routine);
            }
            UnityEngine.UI.LayoutGroups.Rebuild();
            foreach (var target in ToDestroy.ToList()) Kill(target);
            ToDestroy.Clear();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = owner, Routine = routine };
            // Runs to its first yield at once, as Unity does.
            if (routine.MoveNext()) Coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void DestroyAtEndOfFrame(Object target) => ToDestroy.Add(target);

        /// <summary>
        /// Unlike Unity, OnDestroy is never sent here. A destroyed object only gets OnDisable, and
        /// only when it was active in the hierarchy at the time.
        /// </summary>
        private static void Kill(Object target)
        {
            if (target.Destroyed) return;
            if (target is GameObject go)
            {
                foreach (var b in go.GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList())
                    Call(b, "OnDisable");
                foreach (var child in go.transform.Children.ToList()) Kill(child.gameObject);
                go.transform.parent?.Children.Remove(go.transform);
                foreach (var c in go.Components) c.Destroyed = true;
                Objects.Remove(go);
            }
            else if (target is Component c)
            {
                if (c is Behaviour b && b.isActiveAndEnabled) Call(b, "OnDisable");
                c.gameObject.Components.Remove(c);
            }
            target.Destroyed = true;
        }

        /// <summary>Runs a Unity message (Awake, Start, Update, ...) if the component's type declares one.</summary>
        internal static void Call(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, System.Type.EmptyTypes);
                Methods[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :Unity] {target.GetType().Name}.{message} threw: {e.InnerException}"); }
        }
    }
}
