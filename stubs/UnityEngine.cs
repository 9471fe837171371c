// Stand-in for the game engine (UnityEngine*, TMPro, Cinemachine): plain types that hold what is set on
// them, with real vector/quaternion/matrix maths, a transform hierarchy, components and a host-driven frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum KeyCode { None = 0, LeftShift, RightShift, F8, F10 }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }

    // ---------------------------------------------------------------- objects

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        // Live objects by instance id, so lookups and the frame loop run in creation order.
        internal static readonly SortedDictionary<int, Object> Live = new();
        private int _id;
        internal bool _destroyed;
        private string _name = "";

        public Object() { Register(); }
        public Object(nint pointer) : base(pointer) { Register(); }
        private void Register() { _id = System.Threading.Interlocked.Increment(ref _nextId); Live[_id] = this; }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool Alive(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = Alive(a), bLive = Alive(b);
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && _destroyed);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destroy here acts at once, so the object reads as null in the same frame, and no
        /// OnDestroy or OnDisable runs; Unity calls OnDestroy on scripts being destroyed.
        /// </summary>
        public static void Destroy(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        // Destruction is immediate here (the engine defers it to the end of the frame).
        private static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                    go.transform.DetachFromParent();
                    foreach (var c in go._components) c.MarkDestroyed();
                    go._components.Clear();
                    break;
                case Transform:
                    // A request to destroy a Transform is silently ignored here; Unity refuses it
                    // too but logs an error.
                    return; // a transform only goes with its GameObject
                case Component c:
                    c.gameObject?._components.Remove(c);
                    break;
            }
            obj.MarkDestroyed();
        }
        internal void MarkDestroyed() { _destroyed = true; Live.Remove(_id); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in new List<Object>(Live.Values))
                if (o is T t && (o is not Component c || (c.gameObject != null && c.gameObject.activeInHierarchy))) found.Add(t);
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { var all = FindObjectsOfType<T>(); return all.Length > 0 ? all[0] : null; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Instantiate(original, parent, worldPositionStays, true);

        private static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, bool parented) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                // A non-scene object such as a Material or Mesh is copied shallowly, so the copy
                // shares the original's collections (a material's property table, a mesh's
                // sub-mesh list and arrays); Unity's copy is independent of the original.
                var copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var sourceRoot = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(sourceRoot, map);
            foreach (var pair in map) if (pair.Value is Component c && c is not Transform) RemapFields(c, map);
            root.name = sourceRoot.name + "(Clone)";
            var t = root.transform;
            if (!parented || parent == null) { t.position = sourceRoot.transform.position; t.rotation = sourceRoot.transform.rotation; }
            else if (worldPositionStays)
            {
                t.position = sourceRoot.transform.position; t.rotation = sourceRoot.transform.rotation;
                t.localScale = sourceRoot.transform.lossyScale;
                t.SetParent(parent, true);
            }
            else t.SetParent(parent, false);
            return (T)map[original];
        }

        private static readonly ConstructorInfo BaseCtor = typeof(Il2CppObjectBase).GetConstructor(Type.EmptyTypes);
        // Shallow copy with a fresh identity (pointer and instance id).
        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            BaseCtor.Invoke(copy, null);
            copy._destroyed = false;
            copy.Register();
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.CloneObject();
            map[source] = go;
            go._components = new List<Component>();
            foreach (var c in source._components)
            {
                // Each component is a shallow copy, so lists and other reference fields that are
                // not engine objects stay shared between the original and the clone; Unity
                // duplicates serialized data.
                var copy = (Component)c.CloneObject();
                copy.gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            var t = (Transform)map[source.transform];
            go.transform = t;
            t._parent = null;
            t._children = new List<Transform>();
            foreach (var child in source.transform._children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform._parent = t;
                t._children.Add(childCopy.transform);
            }
            return go;
        }

        // References to objects inside the copied tree (also inside arrays of them) are pointed at their copies.
        private static void RemapFields(Component copy, Dictionary<Object, Object> map)
        {
            for (var type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly) continue;
                    var value = field.GetValue(copy);
                    if (value is Object o) { if (map.TryGetValue(o, out var mapped)) field.SetValue(copy, mapped); }
                    else if (value is Object[] array) { if (Remap(array, map, array.GetType().GetElementType()) is { } fresh) field.SetValue(copy, fresh); }
                    else if (value is Il2CppObjectBase wrapper && wrapper.GetType().IsGenericType && wrapper.GetType().GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>))
                    {
                        var items = new List<object>();
                        foreach (var item in (System.Collections.IEnumerable)wrapper) items.Add(item);
                        var element = wrapper.GetType().GetGenericArguments()[0];
                        var plain = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) plain.SetValue(items[i], i);
                        if (Remap(plain, map, element) is { } fresh) field.SetValue(copy, Activator.CreateInstance(wrapper.GetType(), fresh));
                    }
                }
        }
        private static Array Remap(Array items, Dictionary<Object, Object> map, Type element)
        {
            Array fresh = null;
            for (int i = 0; i < items.Length; i++)
                if (items.GetValue(i) is Object item && map.TryGetValue(item, out var mapped) && element.IsInstanceOfType(mapped))
                    (fresh ??= (Array)items.Clone()).SetValue(mapped, i);
            return fresh;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> _components = new();
        private bool _activeSelf = true;

        /// <summary>
        /// The parameterless constructor names the object "GameObject"; Unity names it "New Game
        /// Object".
        /// </summary>
        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform?._parent == null || transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs on the object's scripts, as Unity
        /// would call on a real change of active state.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// No Awake, OnEnable or Start is called on the new component, and nothing else in this
        /// stub calls them later, whereas Unity calls Awake and OnEnable during AddComponent.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return ToRectTransform();
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var component = ctor != null ? (Component)ctor.Invoke(null)
                : (Component)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { (nint)0 }, null);
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        // Adding a RectTransform replaces the plain Transform in place, keeping parent, children and pose.
        private RectTransform ToRectTransform()
        {
            if (transform is RectTransform existing) return existing;
            var old = transform;
            var rect = new RectTransform { gameObject = this, _localPosition = old._localPosition, _localRotation = old._localRotation, _localScale = old._localScale, _parent = old._parent, _children = old._children };
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rect;
            foreach (var child in rect._children) child._parent = rect;
            old._children = new List<Transform>(); old._parent = null;
            _components[_components.IndexOf(old)] = rect;
            transform = rect;
            old.MarkDestroyed();
            return rect;
        }

        public T GetComponent<T>() { foreach (var c in _components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (var c in _components) if (c is T t) list.Add(t); return list.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); Collect(this, includeInactive, list); return list.ToArray(); }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t) list.Add(t);
            foreach (var child in go.transform._children) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(nint pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(nint pointer) : base(pointer) { }
        /// <summary>
        /// Setting enabled calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(nint pointer) : base(pointer) { }
    }

    // ---------------------------------------------------------------- transform hierarchy

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Transform() { }
        public Transform(nint pointer) : base(pointer) { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get { var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale); return _parent == null ? local : _parent.localToWorldMatrix * local; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Vector3.Scale(Inverse(_localScale), Quaternion.Inverse(_localRotation) * (local - _localPosition));
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var local = _localRotation * Vector3.Scale(_localScale, v);
            return _parent == null ? local : _parent.TransformVector(local);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        private static Vector3 Inverse(Vector3 s) => new(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == this || (parent != null && parent.IsChildOf(this)))
                throw new InvalidOperationException("A transform cannot become a child of itself or of its own descendant.");
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            DetachFromParent();
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = parent == null ? Vector3.one : parent.lossyScale;
            _localScale = Vector3.Scale(worldScale, Inverse(parentScale));
        }
        internal void DetachFromParent() { _parent?._children.Remove(this); _parent = null; }

        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current._children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        /// <summary>
        /// A transform without a parent always reports 0 here; Unity gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Reordering a transform without a parent is ignored here; Unity reorders the scene's
            // root objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        // The local rectangle: the parent's size spread by the anchors, plus sizeDelta, around the pivot.
        public Rect rect
        {
            get
            {
                var parentSize = _parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    // ---------------------------------------------------------------- host-set state: time, input, resources

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new(), Down = new(), Held = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key) || Held.Contains(key);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = new();
        /// <summary>
        /// Paths are looked up only among assets registered through EngineHost.RegisterResource,
        /// never from files; a destroyed registered asset gives null.
        /// </summary>
        public static Object Load(string path) => Assets.TryGetValue(path, out var asset) && asset ? asset : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }

    public static class Random
    {
        private static System.Random _random = new();
        public static void InitState(int seed) => _random = new System.Random(seed);
        public static float value => (float)_random.NextDouble();
        /// <summary>The maximum is exclusive for integers.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble is below 1, so maxInclusive itself is never returned, although Unity's float
        /// Range can return its maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>The host's side of the engine: frames, keys and named assets.</summary>
    public static class EngineHost
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Step(float deltaTime = 1f / 30f)
        {
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();
            // Scaled and unscaled time always advance together, as there is no timeScale in this
            // stub.
            Time.deltaTime = deltaTime; Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime; Time.unscaledTime += deltaTime;
            Time.frameCount++;
            // Only Update and LateUpdate run each step; Awake, Start, OnEnable, FixedUpdate and
            // coroutines, which Unity also drives, never run here.
            try { Call("Update"); Call("LateUpdate"); }
            finally { Input.Down.Clear(); }
        }
        public static void Press(KeyCode key) => Input.Pressed.Add(key);
        public static void Hold(KeyCode key, bool held) { if (held) Input.Held.Add(key); else Input.Held.Remove(key); }
        public static void RegisterResource(string name, Object asset) => Resources.Assets[name] = asset;

        private static void Call(string method)
        {
            foreach (var o in new List<Object>(Object.Live.Values))
            {
                if (o is not MonoBehaviour behaviour || !Object.Alive(behaviour) || !behaviour.isActiveAndEnabled) continue;
                var info = Find(behaviour.GetType(), method);
                if (info == null) continue;
                try { info.Invoke(behaviour, null); }
                catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }
        private static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, method)] = found;
        }
    }

    // ---------------------------------------------------------------- maths

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object other) => other is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
        }
        public Quaternion normalized
        {
            get { float m = MathF.Sqrt(Dot(this, this)); return m < float.Epsilon ? identity : new(x / m, y / m, z / m, w / m); }
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < float.Epsilon ? identity : new(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var a = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(half);
            return new(a.x * s, a.y * s, a.z * s, MathF.Cos(half));
        }
        // Rotation order: around z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public Vector3 eulerAngles
        {
            get
            {
                var q = normalized;
                float m00 = 1f - 2f * (q.y * q.y + q.z * q.z), m02 = 2f * (q.x * q.z + q.y * q.w);
                float m10 = 2f * (q.x * q.y + q.z * q.w), m11 = 1f - 2f * (q.x * q.x + q.z * q.z), m12 = 2f * (q.y * q.z - q.x * q.w);
                float m20 = 2f * (q.x * q.z - q.y * q.w), m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
                float pitch = MathF.Asin(Math.Clamp(-m12, -1f, 1f)), yaw, roll;
                if (Math.Abs(m12) < 0.99999f) { yaw = MathF.Atan2(m02, m22); roll = MathF.Atan2(m10, m11); }
                else { yaw = MathF.Atan2(-m20, m00); roll = 0f; }
                return new Vector3(Wrap(pitch * Mathf.Rad2Deg), Wrap(yaw * Mathf.Rad2Deg), Wrap(roll * Mathf.Rad2Deg));
            }
            set => this = Euler(value);
        }
        private static float Wrap(float degrees) { float d = degrees % 360f + 0f; if (d < 0f) d += 360f; return d >= 360f ? 0f : d; }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            var f = forward.normalized;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.z) < 0.9f ? Vector3.forward : Vector3.right, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }
        // Quaternion from a rotation matrix whose columns are the rotated x, y and z axes.
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f) { float s = MathF.Sqrt(trace + 1f) * 2f; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f; q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return q.normalized;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float dot = Dot(a, b);
            if (dot < 0f) { b = new(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            if (dot > 0.9995f) return LerpRaw(a, b, t);
            float theta = MathF.Acos(Math.Min(dot, 1f)), sin = MathF.Sin(theta);
            float wa = MathF.Sin((1f - t) * theta) / sin, wb = MathF.Sin(t * theta) / sin;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).normalized;
        }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f) b = new(-b.x, -b.y, -b.z, -b.w);
            return LerpRaw(a, b, Mathf.Clamp01(t));
        }
        private static Quaternion LerpRaw(Quaternion a, Quaternion b, float t) =>
            new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized;
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0f ? to : SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }
    }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public float this[int row, int column]
        {
            get => column switch
            {
                0 => row switch { 0 => m00, 1 => m10, 2 => m20, _ => m30 },
                1 => row switch { 0 => m01, 1 => m11, 2 => m21, _ => m31 },
                2 => row switch { 0 => m02, 1 => m12, 2 => m22, _ => m32 },
                _ => row switch { 0 => m03, 1 => m13, 2 => m23, _ => m33 },
            };
            set
            {
                switch (column * 4 + row)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; default: m33 = value; break;
                }
            }
        }
        public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var x = q * new Vector3(s.x, 0f, 0f);
            var y = q * new Vector3(0f, s.y, 0f);
            var z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z,
                m02 = z.x, m12 = z.y, m22 = z.z, m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f
            };
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        // General inverse by Gauss-Jordan elimination; a singular matrix gives zero.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int pivot = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                    if (Math.Abs(a[pivot, c]) < 1e-12) return new Matrix4x4();
                    for (int j = 0; j < 8; j++) (a[c, j], a[pivot, j]) = (a[pivot, j], a[c, j]);
                    double d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                        if (r != c && a[r, c] != 0) { double f = a[r, c]; for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j]; }
                }
                var m = new Matrix4x4();
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = (float)a[i, j + 4];
                return m;
            }
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0f, 0f, 0f, 1f);
        public static Color white => new(1f, 1f, 1f, 1f);
        /// <summary>
        /// Colors compare exactly here, component by component; Unity's Color == allows a small
        /// tolerance, as Vector4 == does.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.center - bounds.extents); Encapsulate(bounds.center + bounds.extents); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new(width, height);
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // ---------------------------------------------------------------- assets

    public class Shader : Object { }

    public class Material : Object
    {
        // Every property the material has, by name; a property exists once it has been set.
        internal readonly Dictionary<string, object> Properties = new();
        /// <summary>
        /// HasProperty below answers by what has been set, not by the shader, so a fresh material
        /// has no properties at all; in Unity the shader decides which properties exist.
        /// </summary>
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.Properties) Properties[p.Key] = p.Value; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => Properties.ContainsKey(name);
        public void SetTexture(string name, Texture value) => Properties[name] = value;
        public Texture GetTexture(string name) => Properties.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => Properties[name] = value;
        public Color GetColor(string name) => Properties.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => Properties[name] = value;
        public float GetFloat(string name) => Properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // The format, mipChain and linear arguments are ignored; only the size is kept, and
            // every pixel starts as zero.
            Resize(width, height);
        }
        public bool isReadable { get; internal set; } = true;
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Apply does nothing, because pixels live only in the managed array and nothing is
        /// uploaded.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        /// <summary>Accepts PNG data only: the size comes from the IHDR header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] bytes = data;
            if (tex == null || bytes == null || bytes.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (bytes[i] != Signature[i]) return false;
            if (ReadInt(bytes, 8) != 13 || bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R') return false;
            long w = ReadInt(bytes, 16), h = ReadInt(bytes, 20);
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
            tex.Resize((int)w, (int)h);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
        private static long ReadInt(byte[] b, int at) => ((long)b[at] << 24) | ((long)b[at + 1] << 16) | ((long)b[at + 2] << 8) | b[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>
        /// The extrude and meshType arguments are ignored, as no sprite mesh is built here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
            texture == null ? null : new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Mesh : Object
    {
        private List<int[]> _subMeshes = new() { Array.Empty<int>() };
        /// <summary>
        /// Assigning an array keeps that same array and the getter hands back the stored wrapper,
        /// so later writes to either reach the mesh; Unity copies the data on both set and get.
        /// </summary>
        public Il2CppStructArray<Vector3> vertices { get; set; } = new Vector3[0];
        public Il2CppStructArray<Vector3> normals { get; set; } = new Vector3[0];
        public Il2CppStructArray<Vector2> uv { get; set; } = new Vector2[0];
        public Il2CppStructArray<BoneWeight> boneWeights { get; set; } = new BoneWeight[0];
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        /// <summary>All sub-meshes' indices in order; setting it leaves a single sub-mesh.</summary>
        public Il2CppStructArray<int> triangles
        {
            get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            set { _subMeshes = new() { ((int[])value ?? Array.Empty<int>()).Clone() as int[] }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>()); if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            _subMeshes[submesh] = ((int[])triangles ?? Array.Empty<int>()).Clone() as int[];
            RecalculateBounds();
        }
        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public void RecalculateBounds()
        {
            var v = (Vector3[])vertices;
            if (v == null || v.Length == 0) { bounds = default; return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }
        // Tangents are not kept by this stand-in.
        public void RecalculateTangents() { }
        internal Mesh Copy() => new()
        {
            name = name, vertices = (Vector3[])((Vector3[])vertices)?.Clone(), normals = (Vector3[])((Vector3[])normals)?.Clone(),
            uv = (Vector2[])((Vector2[])uv)?.Clone(), boneWeights = (BoneWeight[])((BoneWeight[])boneWeights)?.Clone(),
            bindposes = (Matrix4x4[])((Matrix4x4[])bindposes)?.Clone(), _subMeshes = _subMeshes.ConvertAll(s => (int[])s.Clone()), bounds = bounds
        };
    }

    public class RuntimeAnimatorController : Object { }
    public class AudioClip : Object { }

    // ---------------------------------------------------------------- renderers

    public class Renderer : Component
    {
        public Renderer() { }
        public Renderer(nint pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// The getter returns the stored array itself, so writing into it changes the renderer;
        /// Unity returns a copy that has to be assigned back.
        /// </summary>
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials != null && sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new Material[] { value };
        }
        // Drawn while enabled, active and not forced off (there is no camera here).
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;
        /// <summary>World-space box around the renderer's local bounds.</summary>
        public Bounds bounds => WorldBounds(BoundsSpace, LocalBounds);
        internal virtual Transform BoundsSpace => transform;
        internal virtual Bounds LocalBounds => default;
        internal static Bounds WorldBounds(Transform space, Bounds local)
        {
            if (space == null) return local;
            var m = space.localToWorldMatrix;
            Bounds world = new(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                world.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return world;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh is only another name for sharedMesh here; Unity's mesh getter makes a unique copy
        /// for this filter on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh is { } m && m ? m.bounds : default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
        internal override Bounds LocalBounds => localBounds;
        /// <summary>Copies the shared mesh into the given mesh (poses are not skinned here).</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            var copy = sharedMesh.Copy();
            mesh.vertices = copy.vertices; mesh.normals = copy.normals; mesh.uv = copy.uv;
            mesh.boneWeights = copy.boneWeights; mesh.bindposes = copy.bindposes;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    // ---------------------------------------------------------------- animation, audio, physics

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
        public bool loop;
    }

    /// <summary>
    /// Holds per-layer state as the host sets it: weight, current state and, while in a transition, the
    /// next state.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly List<(float Weight, AnimatorStateInfo Current, AnimatorStateInfo? Next)> _layers = new() { (1f, default, null) };
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized { get; set; } = true;
        /// <summary>
        /// layerCount can be set here and starts at one layer of weight 1; in Unity it is read-only
        /// and comes from the controller.
        /// </summary>
        public int layerCount
        {
            get => _layers.Count;
            set { while (_layers.Count < value) _layers.Add((0f, default, null)); if (_layers.Count > value) _layers.RemoveRange(value, _layers.Count - value); }
        }
        public float GetLayerWeight(int layer) => _layers[layer].Weight;
        public void SetLayerWeight(int layer, float weight) => _layers[layer] = (weight, _layers[layer].Current, _layers[layer].Next);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _layers[layer].Current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => _layers[layer].Next ?? default;
        public bool IsInTransition(int layer) => _layers[layer].Next.HasValue;
        /// <summary>Host side: the layer's current state, and the next one while a transition runs (null: none).</summary>
        public void SetLayerState(int layer, AnimatorStateInfo current, AnimatorStateInfo? next = null)
        {
            if (layer >= layerCount) layerCount = layer + 1;
            _layers[layer] = (_layers[layer].Weight, current, next);
        }

        // A stable 32-bit hash of the state name (CRC-32).
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// PlayOneShot below only records the call, so nothing is played and the mixer group has no
        /// effect.
        /// </summary>
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>Every clip played with PlayOneShot, with its volume scale, in order.</summary>
        public readonly List<(AudioClip Clip, float VolumeScale)> PlayedOneShots = new();
        public void PlayOneShot(AudioClip clip, float volumeScale) => PlayedOneShots.Add((clip, volumeScale));
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}

namespace UnityEngine.SceneManagement
{
    // src imports this namespace without using a member of it.
    public static class SceneManager { }
}

namespace UnityEngine.Events
{
    public class UnityAction : Il2CppSystem.Object
    {
        private readonly System.Action _action;
        public UnityAction(System.Action action) { _action = action; }
        public void Invoke() => _action?.Invoke();
        public static implicit operator UnityAction(System.Action action) => action == null ? null : new(action);
    }

    public class UnityAction<T0> : Il2CppSystem.Object
    {
        private readonly System.Action<T0> _action;
        public UnityAction(System.Action<T0> action) { _action = action; }
        public void Invoke(T0 arg) => _action?.Invoke(arg);
        public static implicit operator UnityAction<T0>(System.Action<T0> action) => action == null ? null : new(action);
    }

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var call in _listeners.ToArray()) call?.Invoke(); }
    }

    public class UnityEvent<T0> : Il2CppSystem.Object
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var call in _listeners.ToArray()) call?.Invoke(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public void SetAlpha(float alpha) => _alpha = alpha;
        public float GetAlpha() => _alpha;
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// The CanvasRenderer is added lazily on first access here; Unity requires it on a
        /// Graphic's object and adds it together with the Graphic.
        /// </summary>
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        private Sprite _override;
        private float _fill = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => _override != null ? _override : sprite; set => _override = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class ToggleGroup : MonoBehaviour { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        /// <summary>
        /// The group is stored but never consulted, so turning this toggle on does not turn others
        /// in the group off as Unity's toggle group does.
        /// </summary>
        public ToggleGroup group { get; set; }
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new();
        /// <summary>Setting a new value tells the onValueChanged listeners.</summary>
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged?.Invoke(value); } }
        /// <summary>
        /// Sets the value without calling listeners; like the isOn setter, it gives no notice to
        /// the group.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
    }

    public class Outline : Shadow { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, MidlineLeft = 4097 }

    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable { }
}

namespace Cinemachine
{
    public class Cinemachine3rdPersonFollow : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Vector3 ShoulderOffset;
    }
}
