// Stand-in for the Unity engine: Resources.Load (prefabs and text from Resources/, blank placeholders for art).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace UnityEngine
{
    /// <summary>
    /// Loads from &lt;project&gt;/Resources: a prefab GameObject from &lt;path&gt;.xml (root &lt;prefab&gt;), a
    /// TextAsset from &lt;path&gt;.txt or .xml, a blank placeholder for art types (named by the path).
    /// Loaded objects are cached: the same path gives the same object.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<(string, Type), Object> s_Assets = new Dictionary<(string, Type), Object>();

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            Type type = systemTypeInstance ?? typeof(Object);
            string xml = FindFile(path, ".xml");
            string txt = xml == null ? FindFile(path, ".txt") : null;

            if (xml != null && IsPrefabFile(xml))
            {
                if (type.IsAssignableFrom(typeof(GameObject)))
                    return LoadPrefab(path, xml);
                if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                {
                    GameObject go = LoadPrefab(path, xml);
                    return (object)go == null ? null : go.GetComponent(type);
                }
            }
            if ((xml != null || txt != null) && type.IsAssignableFrom(typeof(TextAsset)))
            {
                return Cached(path, typeof(TextAsset), () =>
                    new TextAsset(File.ReadAllText(xml ?? txt)) { name = Path.GetFileNameWithoutExtension(path) });
            }
            Func<Object> art = Placeholder(type, path);
            return art == null ? null : Cached(path, type, art);
        }

        /// <summary>A maker for a blank asset of an art type, or null for other types.</summary>
        private static Func<Object> Placeholder(Type type, string path)
        {
            if (type == typeof(Sprite)) return () => Sprite.Placeholder(path);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return () => new Texture2D(path);
            if (type == typeof(RuntimeAnimatorController)) return () => RuntimeAnimatorController.Placeholder(path);
            if (type == typeof(AudioClip)) return () => AudioClip.Placeholder(path);
            if (type == typeof(Material)) return () => new Material(Shader.Find("Sprites/Default")) { name = path };
            if (type == typeof(Shader)) return () => Shader.Find(path);
            return null;
        }

        private static Object Cached(string path, Type type, Func<Object> make)
        {
            lock (s_Assets)
            {
                if (!s_Assets.TryGetValue((path, type), out Object o))
                    s_Assets[(path, type)] = o = make();
                return o;
            }
        }

        /// <summary>The prefab template of path (built once, inactive for the engine, outside the scenes).</summary>
        private static GameObject LoadPrefab(string path, string file)
        {
            lock (s_Prefabs)
            {
                if (s_Prefabs.TryGetValue(path, out GameObject cached)) return cached;
            }
            GameObject go = SceneLoader.LoadPrefab(file, path, built =>
            {
                lock (s_Prefabs) s_Prefabs[path] = built;
            });
            if ((object)go == null) lock (s_Prefabs) s_Prefabs.Remove(path);
            return go;
        }

        private static bool IsPrefabFile(string file)
        {
            try
            {
                using (XmlReader r = XmlReader.Create(file))
                {
                    r.MoveToContent();
                    return r.NodeType == XmlNodeType.Element && r.Name == "prefab";
                }
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>Resources/&lt;path&gt;&lt;ext&gt;, matched exactly or else ignoring case; null when missing.</summary>
        internal static string FindFile(string path, string ext)
        {
            string root = Path.Combine(Engine.ProjectRoot, "Resources");
            string exact = Path.Combine(root, path + ext);
            if (File.Exists(exact)) return exact;
            string dir = root;
            string[] parts = (path + ext).Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                if (!Directory.Exists(dir)) return null;
                bool last = i == parts.Length - 1;
                string found = null;
                foreach (string entry in last ? Directory.GetFiles(dir) : Directory.GetDirectories(dir))
                {
                    if (string.Equals(Path.GetFileName(entry), parts[i], StringComparison.OrdinalIgnoreCase))
                    {
                        found = entry;
                        break;
                    }
                }
                if (found == null) return null;
                dir = found;
            }
            return dir;
        }
    }
}
