// Stand-in for the Unity engine: GameObject (components, active state, tags, lookups, messages).
using System;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An object of the scene: a transform, components, a name, a tag, a layer, an active state.</summary>
    public sealed class GameObject : Object
    {
        /// <summary>Live objects of the loaded scenes (prefab templates excluded), in creation order.</summary>
        private static readonly List<GameObject> s_Live = new List<GameObject>();

        /// <summary>While above zero, Awake/OnEnable wait (objects being built by the loader or Instantiate).</summary>
        internal static int s_SuspendLifecycle;

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        /// <summary>True for prefab templates built by Resources.Load: they never get messages.</summary>
        internal bool isAsset;
        /// <summary>Resources path of the prefab this object was built from (null for scene objects).</summary>
        internal string prefabPath;
        /// <summary>Scene handle (see SceneManager); 0 for assets.</summary>
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            m_Name = name ?? "";
            isAsset = asset;
            m_Transform = new Transform();
            Attach(m_Transform);
            if (!asset)
            {
                m_SceneHandle = SceneManager.ActiveHandle;
                lock (s_Live) s_Live.Add(this);
            }
        }

        /// <summary>Live objects of the loaded scenes (a snapshot), prefab templates excluded.</summary>
        internal static List<GameObject> AllLive
        {
            get { lock (s_Live) return new List<GameObject>(s_Live); }
        }

        internal static void Unregister(GameObject go)
        {
            lock (s_Live) s_Live.Remove(go);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        /// <summary>Whether the object's scripts get messages (active in hierarchy, not a template, not destroyed).</summary>
        internal bool IsLiveActive => !m_Destroyed && !isAsset && activeInHierarchy;

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>Activates or deactivates the object; OnEnable/OnDisable follow as in Unity.</summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshTree(this);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        internal void SetSceneRecursive(int handle)
        {
            m_SceneHandle = handle;
            foreach (Transform c in m_Transform.m_Children) c.m_GameObject.SetSceneRecursive(handle);
        }

        // ---- components -------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Adds a component: its constructor runs (private ones too), the components it requires are
        /// added first, then Awake/OnEnable if the object is active.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                m_Transform.ReplaceWith(rt);
                return rt;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type rtype in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (rtype == null || rtype.IsAbstract || rtype.IsInterface || rtype == componentType) continue;
                    if ((object)GetComponent(rtype) == null) AddComponent(rtype);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.RefreshState();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>Components on this object and its descendants, depth first (active objects only unless includeInactive).</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                Collect(child.m_GameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            if (!activeInHierarchy) return default;
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                foreach (Component c in t.m_GameObject.m_Components)
                    if (!c.m_Destroyed && c is T found) return found;
            return default;
        }

        // ---- messages ---------------------------------------------------------------------------

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        /// <summary>Calls the method named methodName on every script of this (active) object.</summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (activeInHierarchy && !m_Destroyed)
                received = MonoBehaviour.Dispatch(this, methodName, new[] { value });
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- lookups ----------------------------------------------------------------------------

        /// <summary>An active object by name ("a/b" paths go down from an object named a).</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                bool fromRoot = name.StartsWith("/");
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                string rest = slash < 0 ? null : path.Substring(slash + 1);
                foreach (GameObject go in AllLive)
                {
                    if (go.m_Destroyed || go.m_Name != first) continue;
                    if (fromRoot && (object)go.m_Transform.m_Parent != null) continue;
                    Transform t = rest == null ? go.m_Transform : go.m_Transform.Find(rest);
                    if ((object)t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (GameObject go in AllLive)
                if (!go.m_Destroyed && go.m_Name == name && go.activeInHierarchy) return go;
            return null;
        }

        /// <summary>Active objects with this tag.</summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in AllLive)
                if (!go.m_Destroyed && go.tag == tag && go.activeInHierarchy) list.Add(go);
            return list.ToArray();
        }

        /// <summary>
        /// Stand-in helper for the host: "/Root/Child/Sub" among the loaded scenes' objects, inactive
        /// ones included (the leading "/" may be left out). Null when missing.
        /// </summary>
        public static GameObject FindByPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.TrimStart('/');
            int slash = p.IndexOf('/');
            string first = slash < 0 ? p : p.Substring(0, slash);
            string rest = slash < 0 ? null : p.Substring(slash + 1);
            foreach (GameObject go in AllLive)
            {
                if (go.m_Destroyed || (object)go.m_Transform.m_Parent != null || go.m_Name != first) continue;
                Transform t = string.IsNullOrEmpty(rest) ? go.m_Transform : go.m_Transform.Find(rest);
                if ((object)t != null) return t.m_GameObject;
            }
            return null;
        }

        // ---- lifecycle --------------------------------------------------------------------------

        /// <summary>Runs Awake/OnEnable/OnDisable as the active state of root and its descendants requires.</summary>
        internal static void RefreshTree(GameObject root)
        {
            if (s_SuspendLifecycle > 0 || (object)root == null) return;
            var list = new List<GameObject>();
            Flatten(root, list);
            foreach (GameObject go in list)
            {
                if (go.m_Destroyed) continue;
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb) mb.RefreshState();
            }
        }

        internal static void Flatten(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                Flatten(child.m_GameObject, list);
        }
    }
}
