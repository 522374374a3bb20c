// Stand-in for Unity's object model: Object (with its "destroyed equals null" rule), GameObject, Component,
// Transform, MonoBehaviour messages, Time, Screen, SystemInfo, Resources, Debug, and EngineLoop, the frame loop
// that a run steps by hand (Update, LateUpdate, then the camera callbacks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

#pragma warning disable CS0660, CS0661
    public class Object
    {
        internal static readonly List<Object> s_all = new List<Object>();
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public Object() { s_all.Add(this); }
        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Destruction happens at once here, for both overloads, and the delay is ignored. Unity
        /// defers Destroy until after the current frame's update loop, so there the object still
        /// compares non-null until then.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float t) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            o.OnDestroyInternal();
        }
        internal virtual void OnDestroyInternal() { m_destroyed = true; s_all.Remove(this); }

        // Copies an asset (meshes, materials...); GameObjects and components copy their whole hierarchy.
        internal virtual Object CloneObject()
        {
            var c = (Object)MemberwiseClone();
            typeof(Object).GetField("m_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, ++s_nextId);
            s_all.Add(c);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.CloneHierarchy(go, parent, worldPositionStays);
            if (original is Component comp)
            {
                GameObject copy = GameObject.CloneHierarchy(comp.gameObject, parent, worldPositionStays);
                return (T)(Object)copy.GetComponents<Component>()[comp.gameObject.m_components.IndexOf(comp)];
            }
            var c = (T)original.CloneObject();
            c.name = original.name + "(Clone)";
            return c;
        }

        public static Object[] FindObjectsOfTypeAll(Type t) => s_all.Where(o => t.IsInstanceOfType(o) && !o.m_destroyed).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            s_all.OfType<T>().Where(o => !o.m_destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
    }
#pragma warning restore CS0660, CS0661

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.FindObjectsOfTypeAll(t);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws a UnityException when
        /// the tag is not defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(tt);
            foreach (Type t in components) if (t != tt) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (activeInHierarchy) WakeAll();
        }

        void WakeAll()
        {
            foreach (Component c in m_components.ToArray()) (c as MonoBehaviour)?.Wake();
            foreach (Transform ch in transform.m_children.ToArray()) if (ch.gameObject.m_activeSelf) ch.gameObject.WakeAll();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public Component GetComponent(Type t) => m_components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.m_destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_components.Where(c => c is T && !c.m_destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform ch in transform.m_children) ch.gameObject.Collect(list, includeInactive);
        }
        /// <summary>
        /// The includeInactive argument is ignored and inactive parents are searched too, unlike
        /// Unity, whose default skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void OnDestroyInternal()
        {
            if (m_destroyed) return;
            Transform t = transform;
            foreach (Transform ch in t.m_children.ToArray()) ch.gameObject.OnDestroyInternal();
            foreach (Component c in m_components.ToArray()) c.OnDestroyInternal();
            t.parent?.m_children.Remove(t);
            base.OnDestroyInternal();
        }

        // Instantiate: copies the hierarchy, then every component's fields, pointing references that lie inside the
        // copied hierarchy at their copies. Runtime event listeners are dropped, persistent ones kept, as in Unity.
        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CloneShape(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<object, object> kv in map.ToArray())
                if (kv.Key is Component src) CopyFields(src, (Component)kv.Value, map);
            copy.transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) copy.WakeAll();
            return copy;
        }

        static GameObject CloneShape(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject { m_activeSelf = false, layer = src.layer, tag = src.tag };
            go.name = src.name;
            go.m_components.Clear();
            foreach (Component c in src.m_components)
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_gameObject = go;
                go.m_components.Add(nc);
                map[c] = nc;
            }
            map[src] = go;
            foreach (Transform ch in src.transform.m_children)
            {
                GameObject cgo = CloneShape(ch.gameObject, map);
                cgo.transform.m_parent = go.transform;
                go.transform.m_children.Add(cgo.transform);
            }
            go.m_activeSelf = src.m_activeSelf;
            return go;
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, and lists or
        /// other objects outside the copied hierarchy are shared by reference. Unity's Instantiate
        /// goes through serialization, so fields it does not serialize start from their defaults in
        /// the copy and serialized lists become new lists.
        /// </summary>
        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "m_gameObject" || f.Name == "m_parent" || f.Name == "m_children" || f.Name == "m_awoken") continue;
                    object v = f.GetValue(src);
                    if (v is Events.UnityEventBase ev) v = ev.CloneFor(map);
                    else if (v != null && map.TryGetValue(v, out object mapped)) v = mapped;
                    f.SetValue(dst, v);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public string tag => m_gameObject.tag;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        internal override void OnDestroyInternal()
        {
            if (m_destroyed) return;
            m_gameObject.m_components.Remove(this);
            base.OnDestroyInternal();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Only Awake, Update, LateUpdate and OnDestroy reach a script here. Unity also sends Start
    /// before the first Update, and OnEnable or OnDisable when enabled or SetActive changes; this
    /// stub calls none of these.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            SendMessage("Awake");
        }

        internal void SendMessage(string message)
        {
            Type t = GetType();
            if (!s_messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(t, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void OnDestroyInternal()
        {
            if (m_destroyed) return;
            if (m_awoken) SendMessage("OnDestroy");
            base.OnDestroyInternal();
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;
        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public Transform root => m_parent == null ? this : m_parent.root;
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        // Length of one EngineLoop frame; a run may change it.
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        // A run sets Null to play a dedicated server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    // The engine's frame loop, stepped by the run: each frame advances Time, calls Update and LateUpdate on every
    // active, enabled MonoBehaviour, then renders each active camera (onPreCull, then onPostRender).
    public static class EngineLoop
    {
        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += Time.unscaledDeltaTime;
                Send("Update");
                Send("LateUpdate");
                foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!cam.enabled) continue;
                    Camera.onPreCull?.Invoke(cam);
                    Camera.onPostRender?.Invoke(cam);
                }
            }
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (mb != null && mb.m_awoken && mb.isActiveAndEnabled) mb.SendMessage(message);
        }
    }
}
