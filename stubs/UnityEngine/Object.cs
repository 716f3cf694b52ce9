// Stand-in for the Unity engine: UnityEngine.Object (fake null, Instantiate, Destroy, DontDestroyOnLoad).
using System;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null and converts to false,
    /// as in Unity.
    /// </summary>
    public class Object
    {
        private static int s_NextInstanceId;

        internal int m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
        internal bool m_Destroyed;
        internal string m_Name = "";

        /// <summary>The object's name; a component shares its GameObject's name.</summary>
        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;

        internal Object ShallowClone()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
            return c;
        }

        private static bool IsNullOrDestroyed(Object o) => (object)o == null || o.m_Destroyed;

        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNullOrDestroyed(x), yn = IsNullOrDestroyed(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Clones a GameObject (whole hierarchy) or the GameObject of a component.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null);

        /// <summary>Clones at a world position; the rotation is kept as given.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Cloner.Instantiate(original, position);
            if (clone is GameObject go) go.transform.m_LocalRotation = rotation;
            else if (clone is Component c) c.transform.m_LocalRotation = rotation;
            return clone;
        }

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null);

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object at the end of the frame, or after t seconds.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNullOrDestroyed(obj)) return;
            Engine.DestroyNow(obj);
        }

        /// <summary>Keeps the root of the object's hierarchy across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNullOrDestroyed(go)) return;
            Transform root = go.transform.root;
            root.gameObject.SetSceneRecursive(SceneManager.DontDestroyOnLoadHandle);
        }
    }

    /// <summary>Whether SendMessage requires a receiver.</summary>
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }

    /// <summary>Deep copy of a hierarchy with Unity's serialization rules.</summary>
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Vector3? position)
        {
            // A destroyed object that is still referenced passes this check and gets cloned here,
            // unlike Unity, whose Instantiate throws this same ArgumentException for a destroyed
            // object too, because its null test counts destroyed objects as null.
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            // An object with no GameObject, such as a ScriptableObject or another asset, is copied
            // below with MemberwiseClone, so any arrays, lists and [Serializable] class instances
            // it holds stay shared with the original, unlike Unity, whose Instantiate gives the
            // clone its own copies of serialized fields.
            if ((object)srcGo == null)
            {
                // Assets (sprites, materials...): a shallow copy.
                Object copy = original.ShallowClone();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }

            Vector3 worldPos = position ?? srcGo.transform.position;
            var map = new Dictionary<Object, Object>();
            GameObject root;
            GameObject.s_SuspendLifecycle++;
            try
            {
                root = CloneTree(srcGo, null, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                {
                    if (pair.Key is Component sc && !(sc is Transform))
                        CopyComponent(sc, (Component)pair.Value, map);
                }
                root.m_Name = srcGo.m_Name + "(Clone)";
                root.transform.position = worldPos;
            }
            finally
            {
                GameObject.s_SuspendLifecycle--;
            }
            GameObject.RefreshTree(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.m_Name);
            go.tag = src.tag;
            go.layer = src.layer;
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.prefabPath = src.prefabPath;
            if (src.transform is RectTransform srt)
            {
                var rt = (RectTransform)go.AddComponent(typeof(RectTransform));
                rt.anchorMin = srt.anchorMin;
                rt.anchorMax = srt.anchorMax;
                rt.pivot = srt.pivot;
                rt.sizeDelta = srt.sizeDelta;
            }
            Transform st = src.transform, t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalScale = st.m_LocalScale;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_EulerAngles = st.m_EulerAngles;
            if ((object)parent != null) t.AttachTo(parent);
            map[src] = go;
            map[st] = t;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                if (c is Behaviour sb) ((Behaviour)nc).m_Enabled = sb.m_Enabled;
                map[c] = nc;
            }
            foreach (Transform child in st.m_Children.ToArray())
                CloneTree(child.gameObject, t, map);
            return go;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
            {
                bool engine = IsEngineField(f);
                object v = f.GetValue(src);
                if (TryCopy(v, f.FieldType, map, !engine, 0, out object nv))
                    f.SetValue(dst, nv);
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Fields that Unity's serializer keeps for this type, base classes included.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_FieldCache)
            {
                if (s_FieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var list = new List<FieldInfo>();
                foreach (FieldInfo f in AllFields(type, typeof(MonoBehaviour)))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(Component)
                        || f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(MonoBehaviour)) continue;
                    bool engine = IsEngineField(f);
                    if (engine)
                    {
                        if (!IsSerializableType(f.FieldType, 0) && f.FieldType != typeof(object)) continue;
                    }
                    else
                    {
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!IsSerializableType(f.FieldType, 0)) continue;
                    }
                    list.Add(f);
                }
                FieldInfo[] arr = list.ToArray();
                s_FieldCache[type] = arr;
                return arr;
            }
        }

        private static bool IsEngineField(FieldInfo f) => f.DeclaringType.Assembly == typeof(Object).Assembly;

        private static IEnumerable<FieldInfo> AllFields(Type type, Type stop)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        private static bool IsSerializableClass(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;

        /// <summary>Whether Unity's serializer keeps a value of this type.</summary>
        internal static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 2) return false;
            // decimal counts as serializable here, so decimal fields are copied into clones and
            // normalized, unlike Unity, whose serializer does not keep decimal fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (typeof(Events.UnityEventBase).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = t.GetGenericArguments()[0];
                return !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializableType(e, depth + 1);
            }
            if (t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            return IsSerializableClass(t) && !t.IsGenericTypeDefinition && t.Namespace?.StartsWith("System") != true;
        }

        /// <summary>
        /// Copies one serialized value. References to objects of the cloned hierarchy go to their clones;
        /// [Serializable] classes, arrays and lists are deep-copied. With normalize, nulls become what
        /// Unity's serializer makes of them ("" , empty arrays and lists, new instances).
        /// </summary>
        internal static bool TryCopy(object v, Type type, Dictionary<Object, Object> map, bool normalize, int depth, out object result)
        {
            result = v;
            if (v == null)
            {
                if (normalize && depth < 7) result = DefaultSerialized(type, depth);
                return true;
            }
            if (v is Object o)
            {
                if (map != null && map.TryGetValue(o, out Object mapped)) result = mapped;
                return true;
            }
            Type vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || v is string || v is decimal) return true;
            if (depth >= 7) { result = null; return true; }
            if (v is Events.UnityEventBase)
            {
                // Persistent listeners are kept (targets in the clone go to their clones), runtime ones are not.
                result = CopyLoose(v, map, 0);
                return true;
            }
            if (v is Array arr)
            {
                Type et = vt.GetElementType();
                Array na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopy(arr.GetValue(i), et, map, normalize, depth + 1, out object ne)) na.SetValue(ne, i);
                result = na;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = vt.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(vt);
                foreach (object e in (IList)v)
                    nl.Add(TryCopy(e, et, map, normalize, depth + 1, out object ne) ? ne : null);
                result = nl;
                return true;
            }
            if (vt.IsValueType && vt.Assembly == typeof(Object).Assembly) return true;
            if (type == typeof(object) && !IsSerializableClass(vt)) return true;
            if (IsSerializableClass(vt))
            {
                object copy = CreateInstance(vt);
                bool engine = vt.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in AllFields(vt, typeof(object)))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializableType(f.FieldType, 0) && !(engine && f.FieldType == typeof(object))) continue;
                    if (TryCopy(f.GetValue(v), f.FieldType, map, normalize && !engine, depth + 1, out object nv))
                        f.SetValue(copy, nv);
                }
                result = copy;
                return true;
            }
            return false;
        }

        /// <summary>A deep copy of an engine object's state: Objects remapped, delegates left to the constructor.</summary>
        private static object CopyLoose(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out Object m) ? m : o;
            Type vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || v is string || v is decimal || v is MemberInfo || vt.IsValueType || depth > 7) return v;
            if (v is Delegate) return null;
            if (v is Array arr)
            {
                Array na = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyLoose(arr.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (v is IList list && vt.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(vt);
                foreach (object e in list) nl.Add(CopyLoose(e, map, depth + 1));
                return nl;
            }
            object copy = CreateInstance(vt);
            foreach (FieldInfo f in AllFields(vt, typeof(object)))
            {
                if (f.IsStatic || f.IsLiteral) continue;
                Type ft = f.FieldType;
                if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                if (ft.IsGenericType && ft.GetGenericArguments().Any(a => typeof(Delegate).IsAssignableFrom(a))) continue;
                f.SetValue(copy, CopyLoose(f.GetValue(v), map, depth + 1));
            }
            return copy;
        }

        private static object DefaultSerialized(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (typeof(Object).IsAssignableFrom(type) || type.IsValueType || type.IsAbstract || type.IsInterface) return null;
            if (IsSerializableClass(type) && type.Assembly != typeof(Object).Assembly && type.Namespace?.StartsWith("System") != true)
            {
                object inst = CreateInstance(type);
                Normalize(inst, type, depth + 1);
                return inst;
            }
            return null;
        }

        private static object CreateInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        /// <summary>Turns null serialized fields of a game script into what Unity's serializer gives.</summary>
        internal static void Normalize(object obj, Type type, int depth)
        {
            if (obj == null || depth >= 7) return;
            if (type.Assembly == typeof(Object).Assembly) return;
            IEnumerable<FieldInfo> fields = obj is Component ? SerializedFields(type) : AllFields(type, typeof(object));
            foreach (FieldInfo f in fields)
            {
                if (f.IsStatic || f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                if (IsEngineField(f)) continue;
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                if (!IsSerializableType(f.FieldType, 0)) continue;
                if (f.GetValue(obj) == null)
                {
                    object d = DefaultSerialized(f.FieldType, depth);
                    if (d != null) f.SetValue(obj, d);
                }
            }
        }
    }
}
