// Stand-in for Unity's UNet networking layer: SyncListStruct, a list field of a NetworkBehaviour whose contents the
// server sends to the clients when they change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Networking
{
    /// <summary>
    /// What the spawn and sync code needs of any SyncList: write and read the whole contents
    /// </summary>
    public abstract class SyncList
    {
        internal abstract void WriteAll(NetworkWriter writer);
        internal abstract void ReadAll(NetworkReader reader);
    }

    /// <summary>
    /// A synchronized list of structs. On the server it is changed like a list; the server sends its contents to
    /// the clients with the other SyncVars of the object. Subclasses may write their items themselves
    /// (SerializeItem / DeserializeItem); by default each public field of the struct is written in order.
    /// </summary>
    public class SyncListStruct<T> : SyncList, IList<T> where T : struct
    {
        readonly List<T> m_Objects = new List<T>();

        /// <summary>
        /// Writes one item
        /// </summary>
        public virtual void SerializeItem(NetworkWriter writer, T item)
        {
            NetFields.Write(writer, typeof(T), item);
        }

        /// <summary>
        /// Reads one item
        /// </summary>
        public virtual T DeserializeItem(NetworkReader reader)
        {
            return (T)NetFields.Read(reader, typeof(T));
        }

        internal override void WriteAll(NetworkWriter writer)
        {
            writer.WritePackedUInt32((uint)m_Objects.Count);
            foreach (T item in m_Objects) SerializeItem(writer, item);
        }

        internal override void ReadAll(NetworkReader reader)
        {
            int count = (int)reader.ReadPackedUInt32();
            List<T> items = new List<T>(count);
            for (int i = 0; i < count; i++) items.Add(DeserializeItem(reader));
            m_Objects.Clear();
            m_Objects.AddRange(items);
        }

        public int Count { get { return m_Objects.Count; } }
        public bool IsReadOnly { get { return false; } }

        public T this[int i]
        {
            get { return m_Objects[i]; }
            set { m_Objects[i] = value; }
        }

        public void Add(T item) { m_Objects.Add(item); }
        public void Clear() { m_Objects.Clear(); }
        public bool Contains(T item) { return m_Objects.Contains(item); }
        public void CopyTo(T[] array, int index) { m_Objects.CopyTo(array, index); }
        public int IndexOf(T item) { return m_Objects.IndexOf(item); }
        public void Insert(int index, T item) { m_Objects.Insert(index, item); }
        public bool Remove(T item) { return m_Objects.Remove(item); }
        public void RemoveAt(int index) { m_Objects.RemoveAt(index); }

        public List<T>.Enumerator GetEnumerator() { return m_Objects.GetEnumerator(); }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return m_Objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_Objects.GetEnumerator(); }
    }
}
