// Stand-in for the Unity engine: the frame loop the host drives, and the queue of work for its thread.
using System;
using UnityEngine.SceneManagement;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only: what the host drives. Step runs one frame: Time, posted actions, BeforeUpdate,
    /// Start, FixedUpdate, physics, Update, coroutines, OnGUI, AfterUpdate, then the end of the frame
    /// (pending Destroy, then a pending scene load), then the network packets of the frame go out.
    /// </summary>
    public static class Engine
    {
        private static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();
        private static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();
        private static readonly Stopwatch s_Clock = new Stopwatch();
        private static double s_LastStep = -1;
        private static bool s_QuitDone;

        /// <summary>Folder holding Scenes/ and Resources/.</summary>
        public static string ProjectRoot { get; private set; } = Directory.GetCurrentDirectory();

        /// <summary>Set by Application.Quit().</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>After posted actions, before Start/FixedUpdate.</summary>
        public static event Action BeforeUpdate;

        /// <summary>After Update and coroutines and OnGUI, before the end-of-frame destroys.</summary>
        public static event Action AfterUpdate;

        /// <summary>Sets the project folder and the data folder (Application.dataPath, PlayerPrefs file).</summary>
        public static void Init(string projectRoot, string dataPath)
        {
            ProjectRoot = Path.GetFullPath(projectRoot);
            Application.dataPath = Path.GetFullPath(dataPath);
            Directory.CreateDirectory(Application.dataPath);
            PlayerPrefs.Load(Path.Combine(Application.dataPath, "prefs.xml"));
        }

        /// <summary>Thread-safe: runs a on the loop thread at the start of the next Step.</summary>
        public static void Post(Action a)
        {
            if (a != null) s_Posted.Enqueue(a);
        }

        /// <summary>One frame, with Time.deltaTime = the real time since the previous Step.</summary>
        public static void Step()
        {
            if (!s_Clock.IsRunning) s_Clock.Start();
            double now = s_Clock.Elapsed.TotalSeconds;
            float dt = s_LastStep < 0 ? 0.02f : (float)(now - s_LastStep);
            s_LastStep = now;
            Step(dt);
        }

        /// <summary>One frame with the given Time.deltaTime (for deterministic runs).</summary>
        public static void Step(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();

            // Only what was posted before this frame; what these actions post waits for the next one.
            for (int n = s_Posted.Count; n > 0 && s_Posted.TryDequeue(out Action a); n--)
                Safe(a);
            Safe(BeforeUpdate);

            foreach (MonoBehaviour mb in MonoBehaviour.AllAwake)
            {
                if (mb.m_Started || !mb.m_On || mb.m_Destroyed) continue;
                mb.m_Started = true;
                mb.InvokeMessage("Start");
            }

            RunPhase("FixedUpdate");
            Safe(() => Physics2D.Simulate(Time.fixedDeltaTime));
            RunPhase("Update");
            Coroutine.RunAll();
            RunPhase("OnGUI");
            Safe(AfterUpdate);

            EndOfFrame();
            Networking.NetLink.FlushAll();
        }

        private static void RunPhase(string message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.AllAwake)
                if (mb.m_Started && mb.m_On && !mb.m_Destroyed) mb.InvokeMessage(message);
        }

        private static void EndOfFrame()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = new List<Object>();
                lock (s_PendingDestroy)
                {
                    for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                    {
                        if (s_PendingDestroy[i].time <= Time.time)
                        {
                            due.Insert(0, s_PendingDestroy[i].obj);
                            s_PendingDestroy.RemoveAt(i);
                        }
                    }
                }
                if (due.Count == 0) break;
                foreach (Object o in due) DestroyNow(o);
            }
            SceneManager.RunPendingLoad();
            if (QuitRequested && !s_QuitDone)
            {
                s_QuitDone = true;
                foreach (MonoBehaviour mb in MonoBehaviour.AllAwake)
                    if (!mb.m_Destroyed) mb.InvokeMessage("OnApplicationQuit");
            }
        }

        private static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (s_PendingDestroy) s_PendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        /// <summary>Destroys at once: OnDisable/OnDestroy, then the object is null.</summary>
        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            GameObject owner = obj as GameObject ?? (obj as Component)?.m_GameObject;
            if ((object)owner != null && owner.isAsset)
            {
                Debug.LogError("Destroying assets is not permitted to avoid data loss.");
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    Physics2D.Destroying(go);
                    var list = new List<GameObject>();
                    GameObject.Flatten(go, list);
                    foreach (GameObject g in list)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is MonoBehaviour mb && !mb.m_Destroyed) mb.OnDestroyed();
                    foreach (GameObject g in list)
                    {
                        foreach (Component c in g.m_Components) c.m_Destroyed = true;
                        g.m_Destroyed = true;
                        GameObject.Unregister(g);
                    }
                    go.m_Transform.Detach();
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component comp:
                    Physics2D.Destroying(comp);
                    if (comp is MonoBehaviour m) m.OnDestroyed();
                    comp.m_Destroyed = true;
                    comp.m_GameObject?.m_Components.Remove(comp);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }
    }
}
