// Stands in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform/RectTransform, Camera, Canvas, Sprite, TextAsset, coroutine yield types and the serialization attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object exists) => !Dead(exists);
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) && Dead(b)) return ReferenceEquals(a, null) || ReferenceEquals(b, null) || ReferenceEquals(a, b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here, children first, with OnDisable and OnDestroy sent
        /// during the call, whereas Unity defers it to the end of the frame. A Transform is only
        /// flagged destroyed in this stub, where Unity refuses to destroy it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c && !(c is Transform)) c.DestroyNow(true);
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent);

        /// <summary>
        /// The rotation is ignored in this stub, whereas Unity applies it to the clone.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original);
            GameObject go = (clone as GameObject) ?? (clone as Component)?.gameObject;
            if (go != null) go.transform.position = position;
            return clone;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null);

        static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject g) return (T)(Object)g.Clone(parent, true);
            if (original is Component c)
            {
                GameObject go = c.gameObject.Clone(parent, true);
                int i = c.gameObject.components.IndexOf(c);
                return (T)(Object)go.components[i];
            }
            throw new ArgumentException("Instantiate: unsupported object " + original);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object gets a RectTransform in this stub, whereas Unity gives a plain
            // Transform unless a RectTransform is requested.
            transform = new RectTransform();
            transform.Attach(this);
            this.components.Add(transform);
            Engine.objects.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponent(type, true);

        internal Component AddComponent(Type type, bool wake)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (wake) c.Refresh();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        internal void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children.ToList()) child.gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Refresh();
        }

        internal void Refresh()
        {
            foreach (Component c in components.ToList()) c.Refresh();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Refresh();
        }

        internal void DestroyNow()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow(false);
            if (transform.parent != null) transform.parent.children.Remove(transform);
            destroyed = true;
            transform.destroyed = true;
            Engine.objects.Remove(this);
        }

        internal GameObject Clone(Transform parent, bool root)
        {
            var go = new GameObject(root ? name + "(Clone)" : name);
            go.active = active;
            go.transform.localPosition = transform.localPosition;
            go.transform.localScale = transform.localScale;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                Component n = go.AddComponent(c.GetType(), false);
                foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(n, f.GetValue(c));
                if (c is Behaviour b) ((Behaviour)n).isEnabled = b.isEnabled;
            }
            foreach (Transform child in transform.children) child.gameObject.Clone(go.transform, false);
            if (root) go.Refresh();
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t.Assembly != typeof(GameObject).Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) yield return f;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal bool awoken, enabledState;

        internal virtual void Attach(GameObject go) { owner = go; name = go.name; }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            owner.Collect(results, false);
        }

        internal virtual bool IsEnabled => true;

        // Brings Awake/OnEnable/OnDisable up to date with the object's active state.
        internal void Refresh()
        {
            if (destroyed || !owner.activeInHierarchy)
            {
                if (enabledState) { enabledState = false; Engine.Send(this, "OnDisable"); }
                return;
            }
            if (!awoken) { awoken = true; Engine.Send(this, "Awake"); }
            if (destroyed || !owner.activeInHierarchy) return;
            bool want = IsEnabled;
            if (want == enabledState) return;
            enabledState = want;
            Engine.Send(this, want ? "OnEnable" : "OnDisable");
        }

        internal void DestroyNow(bool detach)
        {
            if (destroyed) return;
            if (enabledState) { enabledState = false; Engine.Send(this, "OnDisable"); }
            destroyed = true;
            if (awoken) Engine.Send(this, "OnDestroy");
            if (detach) owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; if (gameObject != null) Refresh(); }
        }
        internal override bool IsEnabled => isEnabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return parentT; } set { SetParent(value); } }
        public Transform root => parentT == null ? this : parentT.root;

        Vector3 LossyScale => parentT == null ? localScale : Vector3.Scale(parentT.LossyScale, localScale);

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + Vector3.Scale(parentT.LossyScale, localPosition); }
            set
            {
                if (parentT == null) { localPosition = value; return; }
                Vector3 s = parentT.LossyScale, d = value - parentT.position;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.Refresh();
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        /// <summary>
        /// Returns the direction unchanged, unlike Unity, which rotates it by the transform's
        /// rotation.
        /// </summary>
        public Vector3 TransformDirection(Vector3 direction) => direction;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }

    public sealed class Camera : Behaviour
    {
        static Camera mainCamera;

        // The screen of a portrait phone, the scene's one camera. There is no rendering, so there
        // is no Camera.current.
        public static Camera main
        {
            get
            {
                // When no camera exists, this stub creates one, whereas Unity returns null when no
                // enabled camera is tagged MainCamera.
                if (!mainCamera) mainCamera = new GameObject("Main Camera").AddComponent<Camera>();
                return mainCamera;
            }
        }

        public float orthographicSize { get; set; } = 5f;
        public int pixelWidth => 1080;
        public int pixelHeight => 1920;

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unit = orthographicSize / (pixelHeight / 2f);
            Vector3 p = transform.position;
            return new Vector3(p.x + (position.x - pixelWidth / 2f) * unit, p.y + (position.y - pixelHeight / 2f) * unit, position.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Rect pixelRect => new Rect(0f, 0f, Camera.main.pixelWidth, Camera.main.pixelHeight);
    }

    // A blank placeholder: there is no art.
    public sealed class Sprite : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float until;
        internal int frame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The type is ignored, so AddComponent adds no required component, unlike Unity.
        /// </summary>
        public RequireComponent(Type t) { }
    }
}
