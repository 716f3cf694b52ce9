// Stand-in for the Unity engine: SceneManager and Scene (one scene at a time, loaded from Scenes/<name>.xml).
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene.</summary>
    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;

        public string name => m_Name;
        public int handle => m_Handle;
        public bool IsValid() => m_Handle != 0;

        /// <summary>The scene's root objects, inactive ones included, in hierarchy order.</summary>
        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject go in GameObject.AllLive)
                if (!go.m_Destroyed && (object)go.m_Transform.m_Parent == null && go.m_SceneHandle == m_Handle) list.Add(go);
            return list.ToArray();
        }
    }

    /// <summary>Scene loading. LoadScene takes effect at the end of the frame, as in Unity.</summary>
    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;

        private static int s_NextHandle = 1;
        private static Scene s_Active = new Scene { m_Handle = 1, m_Name = "" };
        private static string s_Pending;

        internal static int ActiveHandle => s_Active.m_Handle;

        public static Scene GetActiveScene() => s_Active;

        /// <summary>Loads Scenes/&lt;sceneName&gt;.xml at the end of the frame, destroying what DontDestroyOnLoad did not keep.</summary>
        public static void LoadScene(string sceneName)
        {
            s_Pending = sceneName;
        }

        internal static void RunPendingLoad()
        {
            if (s_Pending == null) return;
            string name = s_Pending;
            s_Pending = null;
            LoadSceneNow(name);
        }

        /// <summary>Unloads the current scene and loads the named one at once.</summary>
        internal static void LoadSceneNow(string sceneName)
        {
            string file = Path.Combine(Engine.ProjectRoot, "Scenes", sceneName + ".xml");
            if (!File.Exists(file))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded (no " + file + ").");
                return;
            }
            foreach (GameObject go in GameObject.AllLive)
            {
                if (!go.m_Destroyed && (object)go.m_Transform.m_Parent == null && go.m_SceneHandle != DontDestroyOnLoadHandle)
                    Engine.DestroyNow(go);
            }
            s_Active = new Scene { m_Handle = ++s_NextHandle, m_Name = sceneName };
            SceneLoader.LoadScene(file);
        }
    }
}
