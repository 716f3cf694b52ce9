// Stand-in for Unity's UNet networking layer: NetworkIdentity (the netId, assetId, owner connection and role of a
// networked object) and the SyncVar state written into spawn and update messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Makes a game object networked: the server spawns it with a netId and the clients make their copy of it.
    /// </summary>
    public sealed class NetworkIdentity : MonoBehaviour
    {
        /// <summary>
        /// The prefab's asset id as 32 hex digits, if given in the prefab; otherwise it comes from the prefab's
        /// Resources path (NetworkHash128 of the MD5 of the path)
        /// </summary>
        [SerializeField]
        string m_AssetId;

        [NonSerialized] NetworkHash128 m_DynamicAssetId;
        [NonSerialized] NetworkInstanceId m_NetId;
        [NonSerialized] bool m_IsServer;
        [NonSerialized] bool m_IsClient;
        [NonSerialized] bool m_IsLocalPlayer;
        [NonSerialized] short m_PlayerId = -1;
        [NonSerialized] NetworkConnection m_ConnectionToClient;
        [NonSerialized] NetworkConnection m_ConnectionToServer;

        /// <summary>
        /// The object's id, given by the server when it spawns it (0 before)
        /// </summary>
        public NetworkInstanceId netId { get { return m_NetId; } }

        /// <summary>
        /// Is this the server's object of a spawned object?
        /// </summary>
        public bool isServer { get { return m_IsServer && NetworkServer.active; } }

        /// <summary>
        /// Is this a client's object of a spawned object?
        /// </summary>
        public bool isClient { get { return m_IsClient; } }

        /// <summary>
        /// Is this the player object of this client?
        /// </summary>
        public bool isLocalPlayer { get { return m_IsLocalPlayer; } }

        /// <summary>
        /// On the server, the connection of the client whose player this object is
        /// </summary>
        public NetworkConnection connectionToClient { get { return m_ConnectionToClient; } }

        /// <summary>
        /// On the client, the connection to the server of the local player
        /// </summary>
        internal NetworkConnection connectionToServer { get { return m_ConnectionToServer; } }

        /// <summary>
        /// The player controller id of a player object
        /// </summary>
        internal short playerControllerId { get { return m_PlayerId; } }

        /// <summary>
        /// The id of the prefab the clients make this object from
        /// </summary>
        public NetworkHash128 assetId
        {
            get
            {
                if (m_DynamicAssetId.IsValid()) return m_DynamicAssetId;
                if (!string.IsNullOrEmpty(m_AssetId)) return NetworkHash128.Parse(m_AssetId);
                string path = gameObject.prefabPath;
                if (!string.IsNullOrEmpty(path)) return NetworkHash128.FromPath(path);
                return new NetworkHash128();
            }
        }

        internal void SetDynamicAssetId(NetworkHash128 newAssetId)
        {
            m_DynamicAssetId = newAssetId;
        }

        internal void SetNetId(NetworkInstanceId newNetId)
        {
            m_NetId = newNetId;
        }

        internal void SetConnectionToClient(NetworkConnection conn, short newPlayerControllerId)
        {
            m_PlayerId = newPlayerControllerId;
            m_ConnectionToClient = conn;
        }

        internal void SetConnectionToServer(NetworkConnection conn)
        {
            m_ConnectionToServer = conn;
        }

        /// <summary>
        /// Forgets any networked state (an object copied from a spawned one starts fresh)
        /// </summary>
        internal void ResetState(bool keepConnection)
        {
            m_NetId = NetworkInstanceId.Zero;
            m_IsServer = false;
            m_IsClient = false;
            m_IsLocalPlayer = false;
            m_ConnectionToServer = null;
            if (!keepConnection)
            {
                m_ConnectionToClient = null;
                m_PlayerId = -1;
            }
        }

        NetworkBehaviour[] Behaviours()
        {
            return GetComponents<NetworkBehaviour>();
        }

        /// <summary>
        /// Marks the object as the server's and calls OnStartServer on its NetworkBehaviours
        /// </summary>
        internal void OnStartServer()
        {
            m_IsServer = true;
            foreach (NetworkBehaviour comp in Behaviours())
            {
                try
                {
                    comp.OnStartServer();
                }
                catch (Exception e)
                {
                    Debug.LogError("Exception in OnStartServer:" + e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Marks the object as a client's and calls OnStartClient on its NetworkBehaviours (once)
        /// </summary>
        internal void OnStartClient()
        {
            if (m_IsClient) return;
            m_IsClient = true;
            foreach (NetworkBehaviour comp in Behaviours())
            {
                try
                {
                    comp.OnStartClient();
                }
                catch (Exception e)
                {
                    Debug.LogError("Exception in OnStartClient:" + e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Marks the object as this client's player and calls OnStartLocalPlayer on its NetworkBehaviours
        /// </summary>
        internal void SetLocalPlayer(short localPlayerControllerId)
        {
            m_IsLocalPlayer = true;
            m_PlayerId = localPlayerControllerId;
            foreach (NetworkBehaviour comp in Behaviours())
            {
                try
                {
                    comp.OnStartLocalPlayer();
                }
                catch (Exception e)
                {
                    Debug.LogError("Exception in OnStartLocalPlayer:" + e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// A spawned object destroyed on the server is destroyed on the clients too
        /// </summary>
        void OnDestroy()
        {
            if (m_IsServer && NetworkServer.active)
            {
                NetworkServer.DestroyObject(this, false);
            }
        }
    }

    /// <summary>
    /// The SyncVars of a spawned object: its NetworkBehaviours' [SyncVar] fields and SyncList fields, each
    /// class's own fields in declaration order, base class first. The server keeps the bytes last sent for each
    /// field and sends the fields whose bytes changed.
    /// Payload: count, then per field the behaviour's type name, its rank among the object's behaviours of that
    /// type, the field's index, and the value's bytes.
    /// </summary>
    internal sealed class NetSyncState
    {
        static readonly Dictionary<Type, FieldInfo[]> s_SyncFields = new Dictionary<Type, FieldInfo[]>();

        readonly NetworkBehaviour[] m_Behaviours;
        readonly string[] m_TypeNames;
        readonly int[] m_Ranks;
        readonly byte[][][] m_Last;

        /// <summary>
        /// The synchronized fields of a NetworkBehaviour class
        /// </summary>
        internal static FieldInfo[] SyncFields(Type t)
        {
            lock (s_SyncFields)
            {
                FieldInfo[] fields;
                if (!s_SyncFields.TryGetValue(t, out fields))
                {
                    List<FieldInfo> list = new List<FieldInfo>();
                    foreach (FieldInfo f in NetFields.DeclaredFields(t, typeof(NetworkBehaviour)))
                    {
                        bool synced = f.IsDefined(typeof(SyncVarAttribute), false) || typeof(SyncList).IsAssignableFrom(f.FieldType);
                        if (!synced) continue;
                        if (!NetFields.IsSupported(f.FieldType))
                        {
                            Debug.LogError("UNet stand-in: SyncVar " + t.Name + "." + f.Name + " has a type that cannot be sent (" + f.FieldType.Name + ")");
                            continue;
                        }
                        list.Add(f);
                    }
                    fields = list.ToArray();
                    s_SyncFields[t] = fields;
                }
                return fields;
            }
        }

        internal NetSyncState(NetworkIdentity uv)
        {
            m_Behaviours = uv.GetComponents<NetworkBehaviour>();
            m_TypeNames = new string[m_Behaviours.Length];
            m_Ranks = new int[m_Behaviours.Length];
            m_Last = new byte[m_Behaviours.Length][][];
            Dictionary<string, int> seen = new Dictionary<string, int>();
            for (int i = 0; i < m_Behaviours.Length; i++)
            {
                string name = m_Behaviours[i].GetType().FullName;
                int rank;
                seen.TryGetValue(name, out rank);
                seen[name] = rank + 1;
                m_TypeNames[i] = name;
                m_Ranks[i] = rank;
                m_Last[i] = new byte[SyncFields(m_Behaviours[i].GetType()).Length][];
            }
        }

        static byte[] ValueBytes(FieldInfo f, object owner)
        {
            NetworkWriter w = new NetworkWriter();
            NetFields.Write(w, f.FieldType, f.GetValue(owner));
            return w.ToArray();
        }

        static bool SameBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// All fields with their current values. With remember, these become the values last sent.
        /// </summary>
        internal byte[] WriteAll(bool remember)
        {
            return Write(remember, false);
        }

        /// <summary>
        /// The fields whose values changed since last sent (null if none), remembered as sent
        /// </summary>
        internal byte[] WriteChanges()
        {
            return Write(true, true);
        }

        byte[] Write(bool remember, bool onlyChanged)
        {
            List<byte[]> values = new List<byte[]>();
            List<int[]> keys = new List<int[]>();
            for (int i = 0; i < m_Behaviours.Length; i++)
            {
                NetworkBehaviour comp = m_Behaviours[i];
                if (comp == null) continue;
                FieldInfo[] fields = SyncFields(comp.GetType());
                for (int k = 0; k < fields.Length; k++)
                {
                    byte[] bytes = ValueBytes(fields[k], comp);
                    if (onlyChanged && SameBytes(bytes, m_Last[i][k])) continue;
                    if (remember) m_Last[i][k] = bytes;
                    values.Add(bytes);
                    keys.Add(new int[] { i, k });
                }
            }
            if (onlyChanged && values.Count == 0) return null;
            NetworkWriter w = new NetworkWriter();
            w.WritePackedUInt32((uint)values.Count);
            for (int n = 0; n < values.Count; n++)
            {
                int i = keys[n][0];
                w.Write(m_TypeNames[i]);
                w.WritePackedUInt32((uint)m_Ranks[i]);
                w.WritePackedUInt32((uint)keys[n][1]);
                w.WriteBytesAndSize(values[n], values[n].Length);
            }
            return w.ToArray();
        }

        /// <summary>
        /// Sets the fields of a client's object from a payload
        /// </summary>
        internal static void Apply(NetworkIdentity uv, byte[] payload)
        {
            NetworkReader r = new NetworkReader(payload);
            NetworkBehaviour[] behaviours = uv.GetComponents<NetworkBehaviour>();
            int count = (int)r.ReadPackedUInt32();
            for (int n = 0; n < count; n++)
            {
                string typeName = r.ReadString();
                int rank = (int)r.ReadPackedUInt32();
                int index = (int)r.ReadPackedUInt32();
                byte[] bytes = r.ReadBytesAndSize();
                NetworkBehaviour comp = null;
                int seen = 0;
                foreach (NetworkBehaviour b in behaviours)
                {
                    if (b.GetType().FullName != typeName) continue;
                    if (seen++ == rank)
                    {
                        comp = b;
                        break;
                    }
                }
                if (comp == null) continue;
                FieldInfo[] fields = SyncFields(comp.GetType());
                if (index >= fields.Length) continue;
                FieldInfo f = fields[index];
                object value = NetFields.Read(new NetworkReader(bytes), f.FieldType, f.GetValue(comp));
                f.SetValue(comp, value);
            }
        }
    }
}
