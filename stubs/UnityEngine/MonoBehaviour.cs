// Stand-in for the Unity engine: Behaviour, MonoBehaviour (messages by reflection, lifecycle, coroutines).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) mb.RefreshState();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && (object)m_GameObject != null && m_GameObject.IsLiveActive;
    }

    /// <summary>
    /// Base of scripts. The engine calls their messages (Awake, OnEnable, Start, FixedUpdate, Update, OnGUI,
    /// OnDisable, OnDestroy, OnApplicationQuit, ...) found by name whatever their access, the most derived
    /// declaration first. An exception in a message is logged and does not stop the frame.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Scripts that got Awake and are not destroyed, in that order.</summary>
        private static readonly List<MonoBehaviour> s_Awake = new List<MonoBehaviour>();

        internal bool m_Awoken;
        internal bool m_On;
        internal bool m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal static List<MonoBehaviour> AllAwake
        {
            get { lock (s_Awake) return new List<MonoBehaviour>(s_Awake); }
        }

        /// <summary>Awake on first activation, then OnEnable/OnDisable as active and enabled change.</summary>
        internal void RefreshState()
        {
            if (m_Destroyed || (object)m_GameObject == null || GameObject.s_SuspendLifecycle > 0) return;
            bool goActive = m_GameObject.IsLiveActive;
            if (goActive && !m_Awoken)
            {
                m_Awoken = true;
                lock (s_Awake) s_Awake.Add(this);
                InvokeMessage("Awake");
                if (m_Destroyed) return;
                goActive = m_GameObject.IsLiveActive;
            }
            bool on = goActive && m_Enabled;
            if (on && !m_On)
            {
                m_On = true;
                InvokeMessage("OnEnable");
            }
            else if (!on && m_On)
            {
                m_On = false;
                InvokeMessage("OnDisable");
            }
            if (!m_GameObject.IsLiveActive) StopAllCoroutines();
        }

        /// <summary>Called when the script is destroyed.</summary>
        internal void OnDestroyed()
        {
            if (m_On)
            {
                m_On = false;
                InvokeMessage("OnDisable");
            }
            if (m_Awoken) InvokeMessage("OnDestroy");
            StopAllCoroutines();
            lock (s_Awake) s_Awake.Remove(this);
        }

        // ---- messages ---------------------------------------------------------------------------

        private static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> s_Methods =
            new ConcurrentDictionary<(Type, string, int), MethodInfo>();

        /// <summary>The message method: the most derived declaration named name, taking argc or no arguments.</summary>
        internal static MethodInfo FindMessage(Type type, string name, int argc)
        {
            return s_Methods.GetOrAdd((type, name, argc), key =>
            {
                for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo withArgs = null, noArgs = null;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != key.Item2 || m.IsGenericMethodDefinition) continue;
                        int n = m.GetParameters().Length;
                        if (n == key.Item3 && withArgs == null) withArgs = m;
                        else if (n == 0 && noArgs == null) noArgs = m;
                    }
                    if (withArgs != null) return withArgs;
                    if (noArgs != null) return noArgs;
                }
                return null;
            });
        }

        /// <summary>Calls a message on this script; false when it has none. Exceptions are logged.</summary>
        internal bool InvokeMessage(string name, params object[] args)
        {
            args ??= Array.Empty<object>();
            MethodInfo m = FindMessage(GetType(), name, args.Length);
            if (m == null) return false;
            object[] pass = m.GetParameters().Length == 0 ? null : args;
            try
            {
                object result = m.Invoke(this, pass);
                if (result is IEnumerator routine && !m_Destroyed) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (ArgumentException e)
            {
                Debug.LogError("Failed to call function " + name + " of class " + GetType().Name + ": " + e.Message);
            }
            return true;
        }

        /// <summary>Calls a message on every script of go (disabled ones too); true when one had it.</summary>
        internal static bool Dispatch(GameObject go, string name, object[] args)
        {
            bool any = false;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.InvokeMessage(name, args)) any = true;
            return any;
        }

        /// <summary>
        /// Stand-in helper: calls the message name on every script of go (disabled ones too), as the
        /// engine does for OnTriggerEnter2D, OnCollisionEnter2D and the like.
        /// </summary>
        internal static void CallMessage(GameObject go, string name, params object[] args)
        {
            if ((object)go == null || go.m_Destroyed) return;
            Dispatch(go, name, args ?? Array.Empty<object>());
        }

        // ---- coroutines -------------------------------------------------------------------------

        /// <summary>Starts a coroutine: it runs now up to its first yield, then resumes after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: the routine is null.");
                return null;
            }
            if (m_Destroyed || (object)m_GameObject == null || !m_GameObject.IsLiveActive)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            Coroutine.Register(co);
            co.Advance();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }
    }

    /// <summary>Base of what a coroutine may yield.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Resumes the coroutine after the given number of game seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>An operation the coroutine waits for until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>Set by whoever runs the operation (on the loop thread).</summary>
        public bool isDone { get; internal set; }

        public float progress => isDone ? 1f : 0f;

        /// <summary>Marks the operation finished (call on the loop thread).</summary>
        internal void MarkDone() => isDone = true;
    }

    /// <summary>A running coroutine: a stack of enumerators and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        private readonly MonoBehaviour m_Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private int m_WaitFrame;
        private float m_ResumeTime;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal static void Register(Coroutine co)
        {
            lock (s_Running) s_Running.Add(co);
        }

        internal void Stop()
        {
            m_Done = true;
            lock (s_Running) s_Running.Remove(this);
        }

        private bool Ready
        {
            get
            {
                switch (m_Wait)
                {
                    case null: return Time.frameCount > m_WaitFrame;
                    case WaitForSeconds _: return Time.frameCount > m_WaitFrame && Time.time >= m_ResumeTime;
                    case AsyncOperation op: return op.isDone;
                    case Coroutine other: return other.m_Done;
                    default: return Time.frameCount > m_WaitFrame;
                }
            }
        }

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Advance()
        {
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = current;
                m_WaitFrame = Time.frameCount;
                if (current is WaitForSeconds w) m_ResumeTime = Time.time + w.m_Seconds;
                return;
            }
        }

        private void Finish()
        {
            m_Done = true;
            lock (s_Running) s_Running.Remove(this);
            m_Owner.m_Coroutines.Remove(this);
        }

        /// <summary>Resumes every coroutine whose wait is over (the frame's coroutine step).</summary>
        internal static void RunAll()
        {
            Coroutine[] snapshot;
            lock (s_Running) snapshot = s_Running.ToArray();
            foreach (Coroutine co in snapshot)
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.IsLiveActive)
                {
                    co.Finish();
                    continue;
                }
                if (co.Ready) co.Advance();
            }
        }
    }
}
