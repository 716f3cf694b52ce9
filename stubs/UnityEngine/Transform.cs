// Stand-in for the Unity engine: Transform and RectTransform (hierarchy and positions, no rotation maths).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, scale and place in the hierarchy of a GameObject. World position = parent position +
    /// parent scale * local position (rotations are stored, not applied).
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_EulerAngles;

        internal Transform() { }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Vector3 position
        {
            get
            {
                if ((object)m_Parent == null) return m_LocalPosition;
                Vector3 s = m_Parent.lossyScale;
                Vector3 p = m_Parent.position;
                return new Vector3(p.x + s.x * m_LocalPosition.x, p.y + s.y * m_LocalPosition.y, p.z + s.z * m_LocalPosition.z);
            }
            set
            {
                if ((object)m_Parent == null) { m_LocalPosition = value; return; }
                Vector3 s = m_Parent.lossyScale;
                Vector3 p = m_Parent.position;
                m_LocalPosition = new Vector3(Div(value.x - p.x, s.x), Div(value.y - p.y, s.y), Div(value.z - p.z, s.z));
            }
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform t = m_Parent; (object)t != null; t = t.m_Parent)
                    s = new Vector3(s.x * t.m_LocalScale.x, s.y * t.m_LocalScale.y, s.z * t.m_LocalScale.z);
                return s;
            }
        }

        /// <summary>
        /// Stored apart from m_LocalRotation, so setting it leaves rotation unchanged, unlike
        /// Unity, where eulerAngles and rotation describe the same world rotation.
        /// </summary>
        public Vector3 eulerAngles
        {
            get => m_EulerAngles;
            set => m_EulerAngles = value;
        }

        /// <summary>
        /// Gives and sets the local rotation, unlike Unity, where rotation is the world rotation
        /// combined with the parents' rotations.
        /// </summary>
        public Quaternion rotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Moves this transform under parent (null: to the root), keeping its world position if asked.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == (object)m_Parent) return;
            for (Transform t = parent; (object)t != null; t = t.m_Parent)
            {
                if ((object)t == this)
                {
                    Debug.LogError("SetParent: a transform cannot be the child of its own descendant.");
                    return;
                }
            }
            Vector3 world = position;
            Detach();
            if ((object)parent != null)
            {
                AttachTo(parent);
                if (!parent.m_GameObject.isAsset) m_GameObject.SetSceneRecursive(parent.m_GameObject.m_SceneHandle);
            }
            if (worldPositionStays) position = world;
            GameObject.RefreshTree(m_GameObject);
        }

        internal void Detach()
        {
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        internal void AttachTo(Transform parent)
        {
            m_Parent = parent;
            parent.m_Children.Add(this);
        }

        /// <summary>Swaps this transform for a RectTransform on the same object (AddComponent&lt;RectTransform&gt;).</summary>
        internal void ReplaceWith(RectTransform rt)
        {
            GameObject go = m_GameObject;
            rt.m_GameObject = go;
            rt.m_LocalPosition = m_LocalPosition;
            rt.m_LocalScale = m_LocalScale;
            rt.m_LocalRotation = m_LocalRotation;
            rt.m_EulerAngles = m_EulerAngles;
            rt.m_Parent = m_Parent;
            if ((object)m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = rt;
            foreach (Transform c in m_Children) { c.m_Parent = rt; rt.m_Children.Add(c); }
            m_Children.Clear();
            m_Parent = null;
            go.m_Components[go.m_Components.IndexOf(this)] = rt;
            go.m_Transform = rt;
            m_Destroyed = true;
        }

        /// <summary>A child by name, or by a "a/b" path; inactive children included. Real null when missing.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in cur.m_Children)
                {
                    if (!c.m_Destroyed && c.m_GameObject.m_Name == part) { next = c; break; }
                }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, unlike Unity, which reorders the scene's root
            // objects.
            if ((object)m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
        }

        public int GetSiblingIndex()
        {
            if ((object)m_Parent != null) return m_Parent.m_Children.IndexOf(this);
            int i = 0;
            foreach (GameObject go in GameObject.AllLive)
            {
                if ((object)go.m_Transform.m_Parent != null || go.m_SceneHandle != m_GameObject.m_SceneHandle) continue;
                if ((object)go == m_GameObject) return i;
                i++;
            }
            return 0;
        }

        /// <summary>Enumerates the direct children by index, as Unity does.</summary>
        public IEnumerator GetEnumerator() => new Enumerator(this);

        private sealed class Enumerator : IEnumerator
        {
            private readonly Transform outer;
            private int currentIndex = -1;

            internal Enumerator(Transform outer) { this.outer = outer; }

            public object Current => outer.GetChild(currentIndex);

            public bool MoveNext() => ++currentIndex < outer.childCount;

            public void Reset() => currentIndex = -1;
        }
    }

    /// <summary>
    /// The transform of a UI element. Plain state: anchoredPosition is the local position's x and y,
    /// the rest is stored.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchoredPosition
        {
            get => new Vector2(m_LocalPosition.x, m_LocalPosition.y);
            set => m_LocalPosition = new Vector3(value.x, value.y, m_LocalPosition.z);
        }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>The rectangle in local space (size = sizeDelta, placed by the pivot).</summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
