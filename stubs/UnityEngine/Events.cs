// Stand-in for the Unity engine: UnityEngine.Events (UnityAction, UnityEvent and the persistent listeners
// that Unity's editor wires, which the scene loader adds here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events {

    /// <summary>A callback without argument.</summary>
    public delegate void UnityAction();

    /// <summary>A callback with one argument.</summary>
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Base of the events: the persistent listeners (wired in the scene, copied by Instantiate, kept by
    /// RemoveAllListeners, as in Unity) and the runtime listeners (added by code).
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase {

        /// <summary>
        /// One listener wired in the scene: a method of a target object with the argument as written in the scene
        /// (Instantiate copies these fields and points the target at the clone); the method is found again after a copy.
        /// </summary>
        [Serializable]
        private sealed class PersistentCall {
            public Object target;
            public string methodName;
            public object rawArgument;

            [NonSerialized] public MethodInfo method;
            /// <summary>The argument converted to the parameter's type.</summary>
            [NonSerialized] public object argument;
            /// <summary>True when the method takes the event's own arguments (Unity's "dynamic" listeners).</summary>
            [NonSerialized] public bool dynamic;
        }

        private List<PersistentCall> persistentCalls = new List<PersistentCall>();

        /// <summary>The runtime listeners, in the order they were added (not copied by Instantiate, as in Unity).</summary>
        [NonSerialized]
        internal List<Delegate> runtimeCalls = new List<Delegate>();

        /// <summary>The types of the arguments the event passes to its listeners.</summary>
        internal abstract Type[] ArgumentTypes { get; }

        /// <summary>
        /// Adds a listener as Unity's editor wires it (the scene loader calls this): the method named
        /// <paramref name="method"/> on <paramref name="target"/> (a component or a game object), found whatever
        /// its access, up the class chain. With <paramref name="arg"/> null the method takes the event's own
        /// arguments, or none; otherwise it takes one argument: <paramref name="arg"/> (a string is parsed as the
        /// parameter's type; a game object gives its component of the parameter's type, a component its game object).
        /// Throws when no method fits.
        /// </summary>
        internal void AddPersistentListener(Object target, string method, object arg) {
            if (target is null) {
                throw new ArgumentNullException(nameof(target), "Listener without target for method " + method);
            }
            PersistentCall call = new PersistentCall { target = target, methodName = method, rawArgument = arg };
            Bind(call);
            persistentCalls.Add(call);
        }

        /// <summary>Finds the method of a persistent listener and converts its argument.</summary>
        private void Bind(PersistentCall call) {
            List<MethodInfo> candidates = new List<MethodInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                       BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = call.target.GetType(); t != null; t = t.BaseType) {
                foreach (MethodInfo m in t.GetMethods(flags)) {
                    if (m.Name == call.methodName && !m.IsGenericMethodDefinition) {
                        candidates.Add(m);
                    }
                }
            }
            bool found = call.rawArgument == null ? BindWithoutArgument(call, candidates)
                                                  : BindWithArgument(call, candidates);
            if (!found) {
                throw new ArgumentException("No method " + call.methodName + " on " + call.target.GetType().Name +
                                            " fits the event" + (call.rawArgument == null ? "" : " with argument " + call.rawArgument));
            }
        }

        /// <summary>A method taking the event's own arguments, else one without argument, else one taking a default value.</summary>
        private bool BindWithoutArgument(PersistentCall call, List<MethodInfo> candidates) {
            Type[] eventTypes = ArgumentTypes;
            foreach (MethodInfo m in candidates) {
                ParameterInfo[] ps = m.GetParameters();
                if (eventTypes.Length > 0 && ps.Length == eventTypes.Length) {
                    bool fits = true;
                    for (int i = 0; i < ps.Length; i++) {
                        fits &= ps[i].ParameterType.IsAssignableFrom(eventTypes[i]);
                    }
                    if (fits) {
                        call.method = m;
                        call.dynamic = true;
                        return true;
                    }
                }
            }
            foreach (MethodInfo m in candidates) {
                if (m.GetParameters().Length == 0) {
                    call.method = m;
                    return true;
                }
            }
            foreach (MethodInfo m in candidates) {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1) {
                    Type p = ps[0].ParameterType;
                    call.method = m;
                    call.argument = p.IsValueType ? Activator.CreateInstance(p) : null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>A method with one parameter that the argument converts to.</summary>
        private static bool BindWithArgument(PersistentCall call, List<MethodInfo> candidates) {
            foreach (MethodInfo m in candidates) {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1 && TryConvert(call.rawArgument, ps[0].ParameterType, out object value)) {
                    call.method = m;
                    call.argument = value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Converts a scene argument to a parameter type.</summary>
        private static bool TryConvert(object arg, Type type, out object value) {
            value = null;
            if (type.IsInstanceOfType(arg)) {
                value = arg;
                return true;
            }
            if (arg is GameObject go && typeof(Component).IsAssignableFrom(type)) {
                value = go.GetComponent(type);
                return value != null;
            }
            if (arg is Component c && type == typeof(GameObject)) {
                value = c.gameObject;
                return true;
            }
            if (arg is string s) {
                try {
                    if (type.IsEnum) {
                        value = Enum.Parse(type, s, true);
                    }
                    else if (type == typeof(bool)) {
                        value = s == "1" || (s != "0" && bool.Parse(s));
                    }
                    else if (type.IsPrimitive || type == typeof(decimal)) {
                        value = Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
                    }
                    else {
                        return false;
                    }
                    return true;
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) {
                    return false;
                }
            }
            return false;
        }

        /// <summary>Removes the listeners added by code; the ones wired in the scene stay, as in Unity.</summary>
        public void RemoveAllListeners() {
            runtimeCalls?.Clear();
        }

        /// <summary>Adds a runtime listener.</summary>
        internal void AddRuntime(Delegate call) {
            if (runtimeCalls == null) {
                runtimeCalls = new List<Delegate>();
            }
            runtimeCalls.Add(call);
        }

        /// <summary>
        /// Calls the persistent listeners (a destroyed target is skipped, as in Unity), then the runtime ones.
        /// An exception of a listener goes up to the caller.
        /// </summary>
        internal void InvokeAll(object[] args) {
            foreach (PersistentCall call in persistentCalls.ToArray()) {
                if (call.target == null) {
                    continue;
                }
                if (call.method == null) {
                    Bind(call);
                }
                object[] callArgs;
                if (call.dynamic) {
                    callArgs = args;
                }
                else if (call.method.GetParameters().Length == 0) {
                    callArgs = Array.Empty<object>();
                }
                else {
                    callArgs = new[] { call.argument };
                }
                try {
                    call.method.Invoke(call.method.IsStatic ? null : call.target, callArgs);
                }
                catch (TargetInvocationException e) when (e.InnerException != null) {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            if (runtimeCalls == null) {
                return;
            }
            foreach (Delegate d in runtimeCalls.ToArray()) {
                InvokeRuntime(d, args);
            }
        }

        /// <summary>Calls one runtime listener with the event's arguments.</summary>
        internal abstract void InvokeRuntime(Delegate d, object[] args);
    }

    /// <summary>An event without argument.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase {

        internal override Type[] ArgumentTypes => Type.EmptyTypes;

        /// <summary>Adds a runtime listener.</summary>
        public void AddListener(UnityAction call) {
            AddRuntime(call);
        }

        /// <summary>Calls every listener.</summary>
        public void Invoke() {
            InvokeAll(Array.Empty<object>());
        }

        internal override void InvokeRuntime(Delegate d, object[] args) {
            ((UnityAction)d)();
        }
    }

    /// <summary>An event with one argument.</summary>
    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase {

        internal override Type[] ArgumentTypes => new[] { typeof(T0) };

        /// <summary>Adds a runtime listener.</summary>
        public void AddListener(UnityAction<T0> call) {
            AddRuntime(call);
        }

        /// <summary>Calls every listener.</summary>
        public void Invoke(T0 arg0) {
            InvokeAll(new object[] { arg0 });
        }

        internal override void InvokeRuntime(Delegate d, object[] args) {
            ((UnityAction<T0>)d)((T0)args[0]);
        }
    }
}
