// Stand-in for the Unity engine (UnityEngine) with no rendering: objects with names and instance
// ids that compare equal to null once destroyed, Instantiate that copies as the engine does, the
// GameObject, Component and Transform hierarchy, and the MonoBehaviour messages that one frame
// call of the host (EngineLoop.Frame) runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> live = new();
        private static readonly List<Object> toDestroy = new();
        private static int lastId;
        private readonly int instanceId;
        private string objectName = "";
        internal bool destroyed;

        public Object() : this(IntPtr.Zero) { }

        public Object(IntPtr pointer) : base(pointer)
        {
            instanceId = ++lastId;
            live.Add(this);
        }

        /// <summary>A component is named after its GameObject.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : objectName;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objectName = value; }
        }

        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && destroyed;
        public override int GetHashCode() => instanceId;

        /// <summary>A copy of the objects not destroyed: DestroyNow takes each out as it goes.</summary>
        internal static IEnumerable<Object> Live => live.ToList();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Copies an asset, or a GameObject with all its children and components. Each component
        /// is a new object of its type with its public fields copied; references into the copied
        /// hierarchy point at the copies, and everything else a component keeps is fresh.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is not GameObject && original is not Component)
            {
                var asset = (T)New(original.GetType());
                CopyFields(original, asset, new Dictionary<Object, Object>());
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var pair in map.Where(p => p.Key is Component)) CopyFields(pair.Key, pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { active = source.active };
            map[source] = copy;
            foreach (var c in source.components)
            {
                var nc = (Component)New(c.GetType());
                copy.Attach(nc);
                map[c] = nc;
            }
            foreach (var child in source.transform.children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentTransform = copy.transform;
                copy.transform.children.Add(cc.transform);
            }
            return copy;
        }

        internal static object New(Type type)
        {
            var withPointer = type.GetConstructor(new[] { typeof(IntPtr) });
            return withPointer != null ? withPointer.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true);
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Only public instance fields are copied here. Unity copies the serialized state
            // instead, which includes private fields marked SerializeField and skips public fields
            // it cannot serialize.
            foreach (var f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Events.UnityEventBase e: return e.Copy();
                // Arrays are not generic types, so an array field falls to the default case and
                // the copy shares the original's array. Unity gives an instantiated object its own
                // copy of a serialized array.
                case IList list when value.GetType().IsGenericType:
                    var fresh = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) fresh.Add(CopyValue(item, map));
                    return fresh;
                default: return value;
            }
        }

        /// <summary>Destroyed at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj) { if (obj is not null) toDestroy.Add(obj); }

        public static void DestroyImmediate(Object obj) { if (obj is not null) obj.DestroyNow(); }

        /// <summary>There are no scene loads in the stand-in, so every object is kept anyway.</summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>
        /// The FindObjectsOfType below filters only components, so an inactive GameObject itself is
        /// still returned. Unity's FindObjectsOfType leaves out inactive objects of every kind.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Loaded objects, leaving out components of inactive GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        internal static void FlushDestroyed()
        {
            var now = toDestroy.ToList();
            toDestroy.Clear();
            foreach (var o in now) o.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            live.Remove(this);
        }
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        /// <summary>Every loaded object of the type, assets and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        /// <summary>Seconds since start, moved on by each frame, whether the game is paused or not.</summary>
        public static float unscaledTime { get; internal set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Switching off sends OnDisable to every behaviour that was running below.</summary>
        public void SetActive(bool value)
        {
            // Switching a GameObject on sends nothing in this stub. Unity sends OnEnable, and
            // Awake to a behaviour that has not yet woken.
            if (active == value) return;
            var running = value ? new List<MonoBehaviour>() : GetComponentsInChildren<MonoBehaviour>(false).Where(b => b.enabled).ToList();
            active = value;
            foreach (var b in running) EngineLoop.Send(b, "OnDisable");
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
            if (type == typeof(RectTransform) && transform.GetType() == typeof(Transform))
            {
                var old = transform;
                var rt = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
                rt.owner = this;
                components[0] = rt;
                rt.parentTransform = old.parentTransform;
                if (old.parentTransform is not null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rt;
                foreach (var child in old.children) { child.parentTransform = rt; rt.children.Add(child); }
                old.ObjectGone();
                return rt;
            }
            // Unity calls Awake, and OnEnable if the object is active, on an added MonoBehaviour
            // at once. This stub sends neither, so such a behaviour first hears from the engine at
            // its Start.
            var c = (Component)New(type);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.OfType<T>());
                foreach (var child in g.transform.children.ToList()) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Destroying sends only OnDisable here. Unity also sends OnDestroy to each destroyed
        /// behaviour.
        /// </summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(false).Where(b => b.enabled)) EngineLoop.Send(b, "OnDisable");
            transform.parent?.children.Remove(transform);
            void Gone(GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) Gone(child.gameObject);
                foreach (var c in g.components) c.ObjectGone();
                g.ObjectGone();
            }
            Gone(this);
        }

        private void ObjectGone() => base.DestroyNow();
    }

    public class Component : Object
    {
        internal GameObject owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);

        internal void ObjectGone() => base.DestroyNow();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b && b.enabled && owner.activeInHierarchy) EngineLoop.Send(b, "OnDisable");
            owner.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parentTransform is null ? this : parentTransform.root;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only world position and rotation are kept. Unity's SetParent with worldPositionStays
            // also changes localScale to keep the world scale, which this stub leaves as it was.
            if (worldPositionStays) { position = p; rotation = r; }
        }

        /// <summary>A path of child names separated by "/".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform is null ? localPosition
                : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set
            {
                if (parentTransform is null) { localPosition = value; return; }
                var s = parentTransform.lossyScale;
                var v = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
                localPosition = new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 sizeDelta = new(100f, 100f), anchoredPosition;

        /// <summary>The size is the parent's, spread by the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var ps = parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }
    }

    /// <summary>The player's collider and mover; switched off, it leaves the transform alone.</summary>
    public sealed class CharacterController : Behaviour { }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        private readonly int width;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;

        /// <summary>Uploads the pixels to the graphics card; there is none here.</summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored in this stub. Unity's sprite
        /// takes its area, pivot and size from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    /// <summary>The host's frame: it moves time on and sends the MonoBehaviour messages.</summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>
        /// Only Start, Update and LateUpdate are sent here. Unity also sends Awake and OnEnable,
        /// including to objects made by Instantiate.
        /// </summary>
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            var all = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var b in all)
                if (Running(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in all) if (Running(b)) Send(b, "Update");
            foreach (var b in all) if (Running(b)) Send(b, "LateUpdate");
            Object.FlushDestroyed();
        }

        private static bool Running(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :     Unity] {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scene loading; the plugin only imports this namespace.</summary>
    public static class SceneManager { }
}
