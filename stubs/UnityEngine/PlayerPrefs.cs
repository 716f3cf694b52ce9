// Stand-in for the Unity engine: PlayerPrefs, kept in <dataPath>/prefs.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine
{
    /// <summary>Small typed values kept across runs in a file of the data folder, written on each Set.</summary>
    public static class PlayerPrefs
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        private static string s_File;

        internal static void Load(string file)
        {
            lock (s_Lock)
            {
                s_File = file;
                s_Values.Clear();
                if (!File.Exists(file)) return;
                try
                {
                    foreach (XElement e in XDocument.Load(file).Root.Elements("pref"))
                    {
                        string key = (string)e.Attribute("key");
                        string type = (string)e.Attribute("type");
                        string value = (string)e.Attribute("value") ?? "";
                        if (key == null) continue;
                        if (type == "int") s_Values[key] = int.Parse(value, CultureInfo.InvariantCulture);
                        else if (type == "float") s_Values[key] = float.Parse(value, CultureInfo.InvariantCulture);
                        else s_Values[key] = value;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs: cannot read " + file + ": " + e.Message);
                }
            }
        }

        private static void Save()
        {
            if (s_File == null) s_File = Path.Combine(Application.dataPath, "prefs.xml");
            var root = new XElement("prefs");
            foreach (KeyValuePair<string, object> kv in s_Values)
            {
                string type = kv.Value is int ? "int" : kv.Value is float ? "float" : "string";
                root.Add(new XElement("pref", new XAttribute("key", kv.Key), new XAttribute("type", type),
                    new XAttribute("value", Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
            }
            new XDocument(root).Save(s_File);
        }

        private static void Set(string key, object value)
        {
            lock (s_Lock)
            {
                s_Values[key] = value;
                Save();
            }
        }

        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock) return s_Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Lock) return s_Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock) return s_Values.ContainsKey(key);
        }
    }
}
