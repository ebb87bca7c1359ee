// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour): a scene of live objects with parents, children and active state, components found and
// destroyed for real, and MonoBehaviour messages called by reflection as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal static int NewId() => ++nextId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once: OnDestroy is sent, components are removed and the object
        /// leaves the scene before this returns. Unity defers the actual destruction until the end
        /// of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (!Dead(o)) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored and the object is destroyed at once, unlike Unity, which destroys
        /// it only after that many seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => (GameObject)Clone(original, null, position, rotation);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent) => (GameObject)Clone(original, parent, position, rotation);

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = src.CopyTree(map, parent);
            copy.name = src.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var c in map.Values.OfType<Component>().ToList()) if (!(c is Transform)) Remap(c, map);
            copy.Wake();
            return original is GameObject ? copy : (Object)map[original];
        }

        // Unity copies serialised fields: references into the copied tree point at the copies, plain
        // serialisable classes, lists and arrays are copied deeply.
        static void Remap(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.Name == "go" || f.Name == "tr") continue;
                    f.SetValue(target, CopyValue(f.GetValue(target), map));
                }
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType && !v.GetType().IsGenericType) return v;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            if (v is Object) return v;
            Type t = v.GetType();
            if (v is Array arr)
            {
                var a2 = (Array)arr.Clone();
                map[v] = a2;
                for (int i = 0; i < a2.Length; i++) a2.SetValue(CopyValue(arr.GetValue(i), map), i);
                return a2;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l2 = (IList)Activator.CreateInstance(t);
                map[v] = l2;
                foreach (object e in (IList)v) l2.Add(CopyValue(e, map));
                return l2;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var d2 = (IDictionary)Activator.CreateInstance(t);
                map[v] = d2;
                foreach (DictionaryEntry e in (IDictionary)v) d2[e.Key] = CopyValue(e.Value, map);
                return d2;
            }
            if (!t.IsSerializable || t.IsValueType) return v;
            object c2 = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            map[v] = c2;
            for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(c2, CopyValue(f.GetValue(c2), map));
            return c2;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored and results always come in scene order, unlike Unity, which
        /// sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.scene.ToArray())
            {
                if (go.destroyed || inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T tc && !c.destroyed) found.Add(tc);
            }
            return found.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed partial class GameObject : Object
    {
        // Every live object of the scene; prefabs (assets) are not in it.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        bool activeSelfFlag = true;
        bool awoken;

        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, false) { }
        public GameObject(string name, params Type[] components) : this(name, false, false)
        {
            foreach (Type t in components) AddComponent(t);
        }
        GameObject(string name, bool asset, bool rect)
        {
            this.name = name;
            isAsset = asset;
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            if (!asset) { scene.Add(this); awoken = true; }
        }

        /// <summary>A prefab as the game keeps it: an asset outside the scene, woken only in its copies.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true, false);
        /// <summary>A scene object whose transform is a RectTransform, as UI objects have.</summary>
        public static GameObject CreateUI(string name, Transform parent = null)
        {
            var go = new GameObject(name, false, true);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable message is sent when the active state changes, unlike
            // Unity, which sends them to the enabled behaviours.
            activeSelfFlag = value;
            if (value) Wake();
        }
        public Scenes Scene => new Scenes(!isAsset);
        public struct Scenes { readonly bool valid; public Scenes(bool v) { valid = v; } public bool IsValid() => valid; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.Attach(this);
            components.Add(c);
            if (!isAsset && activeInHierarchy) Behaviour.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Walk(this, includeInactive, result);
        }
        static void Walk<T>(GameObject go, bool inactive, List<T> result)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (!c.destroyed && c is T t) result.Add(t);
            foreach (Transform ch in go.transform.children.ToArray()) Walk(ch.gameObject, inactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // includeInactive is ignored and every ancestor is searched, active or not, unlike
            // Unity, which skips inactive objects unless includeInactive is true.
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }

        // Copies this object and its children with their components; the map records each original
        // with its copy so that references can be pointed at the copies.
        internal GameObject CopyTree(Dictionary<object, object> map, Transform parent)
        {
            var go = new GameObject(name, false, transform is RectTransform);
            if (transform is RectTransform srt)
            {
                ((RectTransform)go.transform).sizeDelta = srt.sizeDelta;
                ((RectTransform)go.transform).pivot = srt.pivot;
            }
            go.awoken = false;
            go.layer = layer;
            go.tag = tag;
            go.activeSelfFlag = activeSelfFlag;
            map[this] = go;
            map[transform] = go.transform;
            go.transform.localPosition = transform.localPosition;
            go.transform.rotation = transform.rotation;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                Component cc = c.CopyForClone();
                cc.Attach(go);
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform ch in transform.children) ch.gameObject.CopyTree(map, go.transform);
            return go;
        }

        // Awake for every component once its object is active in the scene, parents first.
        internal void Wake()
        {
            if (isAsset || destroyed || !activeInHierarchy) return;
            if (!awoken)
            {
                awoken = true;
                foreach (Component c in components.ToArray()) if (!c.destroyed) Behaviour.Send(c, "Awake");
            }
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.Wake();
        }

        internal override void DestroyNow()
        {
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            destroyed = true;
            transform.SetParent(null);
            scene.Remove(this);
        }
        internal bool Awoken => awoken;
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal Transform tr;
        internal void Attach(GameObject g) { go = g; tr = g.transform; }
        internal Component CopyForClone()
        {
            // Every field is copied, private and non-serialised ones included, unlike Unity, which
            // copies only serialised fields and leaves the rest at their initial values. In Remap,
            // readonly fields are then skipped, so a readonly list or dictionary stays the same
            // instance in the original and the copy.
            var c = (Component)MemberwiseClone();
            c.id = NewId();
            if (c is Behaviour b) b.started = false;
            return c;
        }

        public GameObject gameObject => go;
        public Transform transform => tr ?? go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => go.GetComponentsInChildren(false, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (go != null && go.Awoken && !go.isAsset) Behaviour.Send(this, "OnDestroy");
            destroyed = true;
            go?.components.Remove(this);
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTr;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTr; set => SetParent(value); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTr?.children.Remove(this);
            parentTr = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        public Vector3 position
        {
            get => parentTr == null ? localPosition : parentTr.position + localPosition;
            set => localPosition = parentTr == null ? value : value - parentTr.position;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform root => parentTr == null ? this : parentTr.root;
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        // No rotation or scale is modelled: local space is world space moved to the object's position.
        public Vector3 InverseTransformPoint(Vector3 p) => p - position;
        public Vector3 TransformVector(Vector3 v) => v;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        internal bool started;
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable message, unlike Unity; it only decides
        /// whether the engine loop still calls this behaviour.
        /// </summary>
        public bool enabled { get => on; set => on = value; }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Finds a message method by name, private ones and those of base classes included.
        internal static MethodInfo Message(Type type, string msg)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, msg), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, msg)] = m;
            }
        }

        internal static void Send(Component c, string msg)
        {
            if (!(c is Behaviour)) return;
            MethodInfo m = Message(c.GetType(), msg);
            if (m == null) return;
            // A message method that returns IEnumerator is only called, and a C# iterator's body
            // does not run until it is enumerated, so such a Start never runs. Unity starts it as
            // a coroutine.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, c); }
        }
    }

    public partial class MonoBehaviour : Behaviour { }

}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance, unlike Unity, which calls both when
        /// it creates a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
