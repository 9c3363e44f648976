// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// Behaviour/MonoBehaviour with their message methods, coroutines and the attributes the code uses.
// The player loop that calls the messages lives in Player.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId;
        internal bool destroyed;
        readonly int id = ++nextId;
        string nameField = "";
        public virtual string name { get => nameField; set => nameField = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name;

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => id;

        public static void Destroy(Object o, float delay = 0) { if (o) Player.Destroy(o, delay); }
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, whereas Unity keeps the object alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void OnDestroyed() { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return copy;
        }

        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return GameObject.Copy(go, parent);
            if (original is Component c)
            {
                var g = GameObject.Copy(c.gameObject, parent);
                return g.GetComponent(c.GetType());
            }
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// The sort mode is ignored in this stub, so InstanceID gives no ordering in either
        /// overload, unlike Unity, which sorts the results by instance ID for that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Player.Live<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
            Player.Live<T>(inactive == FindObjectsInactive.Include).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Player.objects.Add(this);
            foreach (Type type in types) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            if (value)
            {
                foreach (var b in Behaviours(true).Where(b => b.gameObject.activeInHierarchy)) b.Activate();
            }
            else foreach (var b in before) b.Deactivate();
        }

        IEnumerable<Behaviour> Behaviours(bool children) =>
            (children ? GetComponentsInChildren<Behaviour>(true) : GetComponents<Behaviour>()).ToList();

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.Added();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // This walk also returns components on inactive parents, unlike Unity, whose default
            // GetComponentInParent skips inactive GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
        static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToList()) Collect(child, inactive, list);
        }

        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored here, so a message that no component handles passes
            // silently, while Unity reports an error for RequireReceiver.
            foreach (var b in GetComponents<MonoBehaviour>()) b.Invoke(method, value);
        }

        public static GameObject Find(string name) =>
            Player.objects.FirstOrDefault(g => g && g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            g.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            // Cylinder, Plane and Quad get a BoxCollider in this stub, unlike Unity, which gives a
            // cylinder a CapsuleCollider and a plane or quad a MeshCollider; the mesh is an empty
            // Mesh named after the type.
            g.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : typeof(BoxCollider));
            return g;
        }

        internal static GameObject Copy(GameObject source, Transform parent)
        {
            // A copy made under a parent keeps the source name without "(Clone)" in this stub,
            // unlike Unity, which appends "(Clone)" with or without a parent.
            var g = new GameObject(source.name + (parent == null ? "(Clone)" : ""));
            g.active = source.active;
            g.tag = source.tag;
            g.layer = source.layer;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            var map = new Dictionary<object, object> { [source] = g, [source.transform] = g.transform };
            CopyInto(source, g, map);
            Remap(g, map);
            foreach (var c in g.GetComponentsInChildren<Component>(true)) if (!(c is Transform)) c.Added();
            return g;
        }
        static void CopyInto(GameObject source, GameObject target, Dictionary<object, object> map)
        {
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var copy = c.Duplicate();
                target.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                // Copied children take the source's active state and tag but not its layer, which
                // stays 0, unlike Unity, which copies each child's layer.
                var g = new GameObject(child.name) { active = child.gameObject.active, tag = child.gameObject.tag };
                g.transform.SetParent(target.transform, false);
                g.transform.localPosition = child.localPosition;
                g.transform.localRotation = child.localRotation;
                g.transform.localScale = child.localScale;
                map[child.gameObject] = g;
                map[child] = g.transform;
                CopyInto(child.gameObject, g, map);
            }
        }
        static void Remap(GameObject g, Dictionary<object, object> map)
        {
            foreach (var c in g.components)
            {
                if (c is Transform) continue;
                for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        // Only a field that itself holds a copied object or transform is remapped,
                        // so references inside lists or arrays still point into the source, unlike
                        // Unity, which remaps references in serialized collections too.
                        if (v != null && map.TryGetValue(v, out var mapped)) f.SetValue(c, mapped);
                    }
            }
            foreach (Transform child in g.transform.children) Remap(child.gameObject, map);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList()) Player.DestroyNow(child.gameObject);
            foreach (var c in components.ToList()) Player.DestroyNow(c);
            transform.SetParent(null);
            Player.objects.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(method, value, options);
        internal virtual void Added() { }
        /// <summary>
        /// Duplicate is a shallow MemberwiseClone: every field, private and non-serialized ones
        /// included, is carried over and lists or arrays are shared with the original, unlike
        /// Unity's Instantiate, which copies only serialized data.
        /// </summary>
        internal virtual Component Duplicate() => (Component)MemberwiseClone();
        internal override void OnDestroyed() => gameObject?.components.Remove(this);
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        internal bool awoke, started, active;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (value && gameObject.activeInHierarchy) Activate();
                else if (!value) Deactivate();
            }
        }
        public bool isActiveAndEnabled => enabledField && gameObject != null && gameObject.activeInHierarchy && !destroyed;
        internal override void Added()
        {
            if (gameObject.activeInHierarchy) Activate();
        }
        internal virtual void Activate()
        {
            if (!awoke) { awoke = true; Player.Register(this); Message("Awake"); if (destroyed) return; }
            if (enabledField && !active && !destroyed) { active = true; Message("OnEnable"); }
        }
        internal void Deactivate()
        {
            if (!active) return;
            active = false;
            Message("OnDisable");
        }
        internal virtual void Message(string name) { }
        internal override void OnDestroyed()
        {
            if (awoke)
            {
                Deactivate();
                Message("OnDestroy");
            }
            base.OnDestroyed();
        }
        internal override Component Duplicate()
        {
            var copy = (Behaviour)base.Duplicate();
            copy.awoke = copy.started = copy.active = false;
            return copy;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name);
            return methods[(type, name)] = m;
        }
        internal bool Has(string name) => Find(GetType(), name) != null;

        internal override void Message(string name) => Invoke(name, null);
        internal object Invoke(string name, object value)
        {
            var m = Find(GetType(), name);
            if (m == null) return null;
            object result;
            try
            {
                result = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
            if (result is IEnumerator routine) StartCoroutine(routine);
            return result;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string name) => StartCoroutine((IEnumerator)Find(GetType(), name).Invoke(this, null));
        public void StopCoroutine(Coroutine c) { if (c != null) { c.done = true; routines.Remove(c); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in routines.Where(c => c.root == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in routines.ToList()) StopCoroutine(c); }
        /// <summary>
        /// Invoke runs as a coroutine in this stub, so StopCoroutine or StopAllCoroutines also
        /// cancel a pending Invoke, unlike Unity, where Invoke is kept apart from coroutines.
        /// </summary>
        public void Invoke(string method, float delay) => StartCoroutine(Delayed(method, delay));
        IEnumerator Delayed(string method, float delay) { yield return new WaitForSeconds(delay); Invoke(method, null); }
        internal override Component Duplicate()
        {
            var copy = (MonoBehaviour)base.Duplicate();
            copy.routines = new List<Coroutine>();
            return copy;
        }
    }

    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A running coroutine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, atEndOfFrame;
        internal int stepped = -1;
        float until = -1, untilReal = -1;
        Coroutine awaited;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal bool Waiting =>
            until >= 0 && Time.time < until || untilReal >= 0 && Time.realtimeSinceStartup < untilReal || awaited != null && !awaited.done;

        internal void Step()
        {
            until = untilReal = -1; awaited = null; atEndOfFrame = false; stepped = Time.frameCount;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; break; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: until = Time.time + w.seconds; return;
                    case WaitForSecondsRealtime w: untilReal = Time.realtimeSinceStartup + w.seconds; return;
                    case WaitForEndOfFrame _: atEndOfFrame = true; return;
                    case Coroutine c: awaited = c; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: return;
                }
            }
            done = true;
            owner.routines.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string item) { } }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// CreateInstance only runs the constructor here, so Awake and OnEnable never run, unlike
        /// Unity, which calls both on a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
