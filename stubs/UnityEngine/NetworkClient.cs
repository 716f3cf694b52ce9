// Stand-in for Unity's UNet networking layer: NetworkClient, a client's TCP connection to the server, and
// ClientScene, the client's spawned objects (made from registered prefabs, spawn handlers or Resources prefabs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine.Networking.NetworkSystem;

namespace UnityEngine.Networking
{
    /// <summary>
    /// A client: connects to the server, sends messages and runs the handlers of the messages it receives
    /// on the frame loop's thread.
    /// </summary>
    public class NetworkClient
    {
        readonly Dictionary<short, NetworkMessageDelegate> m_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        NetworkConnection m_Connection;
        volatile bool m_Stopped;
        bool m_Connected;

        public NetworkClient()
        {
            // Registers the ClientScene spawn, destroy, owner, update and spawn-finished handlers
            // when the client is made, whereas UNet registers them on connecting; a handler
            // registered later for one of those types replaces the spawn handling here.
            ClientScene.RegisterSystemHandlers(this);
        }

        /// <summary>
        /// The connection to the server
        /// </summary>
        public NetworkConnection connection { get { return m_Connection; } }

        /// <summary>
        /// Is the client connected to the server?
        /// </summary>
        public bool isConnected { get { return m_Connected && m_Connection != null && m_Connection.isConnected; } }

        /// <summary>
        /// Runs handler for each message of type msgType received from the server
        /// </summary>
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            m_Handlers[msgType] = handler;
        }

        /// <summary>
        /// Connects to serverIp:serverPort in the background; the Connect handler runs once connected, the
        /// Disconnect handler if it cannot connect
        /// </summary>
        internal void Connect(string serverIp, int serverPort)
        {
            m_Connection = new NetworkConnection();
            // Always 1 here, whereas UNet takes the connection id that its transport returns on
            // connecting.
            m_Connection.connectionId = 1;
            m_Connection.hostId = 0;
            m_Connection.address = serverIp;
            m_Connection.handlers = m_Handlers;
            NetworkConnection conn = m_Connection;
            Thread t = new Thread(() => ConnectThread(conn, serverIp, serverPort));
            t.IsBackground = true;
            t.Name = "UNet connect";
            t.Start();
        }

        void ConnectThread(NetworkConnection conn, string serverIp, int serverPort)
        {
            IPAddress ip;
            if (serverIp == "localhost") serverIp = "127.0.0.1";
            if (!IPAddress.TryParse(serverIp, out ip))
            {
                try
                {
                    ip = Dns.GetHostAddresses(serverIp).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (Exception)
                {
                    Engine.Post(() =>
                    {
                        if (m_Stopped) return;
                        Debug.LogError("DNS resolution failed for:" + serverIp);
                        GenerateError(conn, NetworkError.DNSFailure);
                    });
                    return;
                }
            }
            // Carries the messages over a plain TCP socket, whereas UNet's NetworkClient uses its
            // own UDP-based NetworkTransport; the blocking Connect runs on this background thread,
            // and its outcome reaches the frame loop through Engine.Post.
            TcpClient tcp = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                tcp.Connect(ip, serverPort);
            }
            catch (Exception)
            {
                tcp.Close();
                // UNet reports a failed connect as a disconnect (timeout)
                Engine.Post(() =>
                {
                    if (m_Stopped) return;
                    conn.lastError = NetworkError.Timeout;
                    HandleDisconnect(conn);
                });
                return;
            }
            NetLink link = new NetLink(tcp);
            link.onMessage = (msgType, payload) =>
            {
                if (!m_Stopped) conn.HandleMessage(msgType, payload);
            };
            link.onClosed = () =>
            {
                if (!m_Stopped) HandleDisconnect(conn);
            };
            link.onError = (error) =>
            {
                if (m_Stopped) return;
                conn.SetConnected(false);
                m_Connected = false;
                Debug.LogError("UNet Client Data Error: " + error);
                GenerateError(conn, error);
            };
            Engine.Post(() =>
            {
                if (m_Stopped)
                {
                    link.Close();
                    return;
                }
                conn.link = link;
                conn.SetConnected(true);
                m_Connected = true;
                InvokeHandlerNoData(conn, NetSystemMsg.Connect);
            });
            link.Start();
        }

        void HandleDisconnect(NetworkConnection conn)
        {
            m_Connected = false;
            conn.SetConnected(false);
            ClientScene.HandleClientDisconnect(conn);
            InvokeHandlerNoData(conn, NetSystemMsg.Disconnect);
        }

        void InvokeHandlerNoData(NetworkConnection conn, short msgType)
        {
            NetworkMessageDelegate handler;
            if (!m_Handlers.TryGetValue(msgType, out handler) || handler == null) return;
            NetworkMessage netMsg = new NetworkMessage();
            netMsg.msgType = msgType;
            netMsg.conn = conn;
            netMsg.reader = new NetworkReader();
            try
            {
                handler(netMsg);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        void GenerateError(NetworkConnection conn, NetworkError error)
        {
            conn.lastError = error;
            NetworkMessageDelegate handler;
            if (!m_Handlers.TryGetValue(NetSystemMsg.Error, out handler) || handler == null) return;
            ErrorMessage msg = new ErrorMessage();
            msg.errorCode = (int)error;
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            NetworkMessage netMsg = new NetworkMessage();
            netMsg.msgType = NetSystemMsg.Error;
            netMsg.conn = conn;
            netMsg.reader = new NetworkReader(writer.ToArray());
            try
            {
                handler(netMsg);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Sends a message to the server; false if not connected
        /// </summary>
        public bool Send(short msgType, MessageBase msg)
        {
            if (m_Connection != null)
            {
                if (!isConnected)
                {
                    Debug.LogError("NetworkClient Send when not connected to a server");
                    return false;
                }
                return m_Connection.Send(msgType, msg);
            }
            Debug.LogError("NetworkClient Send with no connection");
            return false;
        }

        /// <summary>
        /// Closes the connection (no disconnect callback follows)
        /// </summary>
        public virtual void Disconnect()
        {
            m_Stopped = true;
            m_Connected = false;
            ClientScene.HandleClientDisconnect(m_Connection);
            if (m_Connection != null)
            {
                m_Connection.Disconnect();
            }
        }
    }

    /// <summary>
    /// The client's side of spawning: the prefabs and spawn handlers by asset id, and the client's objects by netId.
    /// </summary>
    public class ClientScene
    {
        struct PendingOwner
        {
            public NetworkInstanceId netId;
            public short playerControllerId;
        }

        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> s_LocalObjects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static readonly Dictionary<NetworkHash128, GameObject> s_Prefabs = new Dictionary<NetworkHash128, GameObject>();
        static readonly Dictionary<NetworkHash128, SpawnDelegate> s_SpawnHandlers = new Dictionary<NetworkHash128, SpawnDelegate>();
        static readonly Dictionary<NetworkHash128, UnSpawnDelegate> s_UnspawnHandlers = new Dictionary<NetworkHash128, UnSpawnDelegate>();
        static readonly List<PendingOwner> s_PendingOwners = new List<PendingOwner>();
        static readonly List<NetworkIdentity> s_NotStarted = new List<NetworkIdentity>();
        static readonly List<PlayerController> s_LocalPlayers = new List<PlayerController>();
        static NetworkConnection s_ReadyConnection;
        static bool s_IsReady;
        static bool s_IsSpawnFinished;

        /// <summary>
        /// This client's object of netId (null if none)
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            NetworkIdentity uv;
            if (s_LocalObjects.TryGetValue(netId, out uv) && uv != null)
            {
                return uv.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Lets the client make spawned objects of this prefab's asset id from it
        /// </summary>
        public static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                Debug.LogError("Could not register prefab: it is null");
                return;
            }
            NetworkIdentity uv = prefab.GetComponent<NetworkIdentity>();
            if (uv == null)
            {
                Debug.LogError("Could not register '" + prefab.name + "' since it contains no NetworkIdentity component");
                return;
            }
            NetworkHash128 assetId = uv.assetId;
            if (!assetId.IsValid())
            {
                Debug.LogError("Could not register '" + prefab.name + "': it has no asset id (not a Resources prefab)");
                return;
            }
            s_Prefabs[assetId] = prefab;
        }

        /// <summary>
        /// Lets the client make spawned objects of assetId with spawnHandler and remove them with unspawnHandler
        /// </summary>
        public static void RegisterSpawnHandler(NetworkHash128 assetId, SpawnDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
            if (spawnHandler == null || unspawnHandler == null)
            {
                Debug.LogError("RegisterSpawnHandler custom spawn function null for " + assetId);
                return;
            }
            s_SpawnHandlers[assetId] = spawnHandler;
            s_UnspawnHandlers[assetId] = unspawnHandler;
        }

        /// <summary>
        /// Asks the server for a player object. With a connection, the client becomes ready on it first (the
        /// server then runs OnServerReady and sends the current objects), then OnServerAddPlayer runs.
        /// </summary>
        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId)
        {
            if (playerControllerId < 0)
            {
                Debug.LogError("ClientScene::AddPlayer: playerControllerId of " + playerControllerId + " is negative");
                return false;
            }
            if (playerControllerId > PlayerController.kMaxLocalPlayers)
            {
                Debug.LogError("ClientScene::AddPlayer: playerControllerId of " + playerControllerId + " is too high, max is " + PlayerController.kMaxLocalPlayers);
                return false;
            }
            while (playerControllerId >= s_LocalPlayers.Count)
            {
                s_LocalPlayers.Add(new PlayerController());
            }
            if (readyConn == null)
            {
                if (!s_IsReady)
                {
                    Debug.LogError("Must call AddPlayer() with a connection the first time to become ready.");
                    return false;
                }
            }
            else if (!s_IsReady || s_ReadyConnection != readyConn)
            {
                s_IsReady = true;
                s_ReadyConnection = readyConn;
                readyConn.isReady = true;
                readyConn.Send(NetSystemMsg.Ready, new EmptyMessage());
            }
            PlayerController existing;
            if (s_ReadyConnection.GetPlayerController(playerControllerId, out existing))
            {
                Debug.LogError("ClientScene::AddPlayer: playerControllerId of " + playerControllerId + " already in use.");
                return false;
            }
            AddPlayerMessage msg = new AddPlayerMessage();
            msg.playerControllerId = playerControllerId;
            msg.msgData = new byte[0];
            s_ReadyConnection.Send(NetSystemMsg.AddPlayer, msg);
            return true;
        }

        internal static void HandleClientDisconnect(NetworkConnection conn)
        {
            if (s_ReadyConnection == conn && s_IsReady)
            {
                s_IsReady = false;
                s_ReadyConnection = null;
            }
        }

        internal static void RegisterSystemHandlers(NetworkClient client)
        {
            client.RegisterHandler(NetSystemMsg.ObjectSpawn, OnObjectSpawn);
            client.RegisterHandler(NetSystemMsg.ObjectDestroy, OnObjectDestroy);
            client.RegisterHandler(NetSystemMsg.Owner, OnOwnerMessage);
            client.RegisterHandler(NetSystemMsg.UpdateVars, OnUpdateVarsMessage);
            client.RegisterHandler(NetSystemMsg.SpawnFinished, OnObjectSpawnFinished);
        }

        static void OnObjectSpawn(NetworkMessage netMsg)
        {
            ObjectSpawnMessage msg = netMsg.ReadMessage<ObjectSpawnMessage>();
            NetworkIdentity uv;
            if (s_LocalObjects.TryGetValue(msg.netId, out uv) && uv != null)
            {
                // already here: only apply the state
                ApplySpawnPayload(uv, msg.position, msg.payload, msg.netId, null);
                return;
            }
            GameObject prefab;
            SpawnDelegate handler;
            GameObject obj;
            if (s_Prefabs.TryGetValue(msg.assetId, out prefab) && prefab != null)
            {
                obj = Object.Instantiate(prefab, msg.position, msg.rotation);
            }
            else if (s_SpawnHandlers.TryGetValue(msg.assetId, out handler))
            {
                obj = handler(msg.position, msg.assetId);
                if (obj == null)
                {
                    Debug.LogWarning("Client spawn handler for " + msg.assetId + " returned null");
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(msg.prefabPath) && (prefab = Resources.Load<GameObject>(msg.prefabPath)) != null)
            {
                // Falls back to loading a prefab from Resources by the message's prefabPath, which
                // UNet's spawn message does not carry; in UNet the spawn fails unless the asset id
                // has a registered prefab or spawn handler.
                obj = Object.Instantiate(prefab, msg.position, msg.rotation);
            }
            else
            {
                Debug.LogError("Failed to spawn server object, did you forget to add it to the NetworkManager? assetId=" + msg.assetId + " netId=" + msg.netId);
                return;
            }
            uv = obj.GetComponent<NetworkIdentity>();
            if (uv == null)
            {
                Debug.LogError("Client object spawned for " + msg.assetId + " does not have a NetworkIdentity");
                return;
            }
            uv.ResetState(false);
            ApplySpawnPayload(uv, msg.position, msg.payload, msg.netId, obj);
        }

        static void ApplySpawnPayload(NetworkIdentity uv, Vector3 position, byte[] payload, NetworkInstanceId netId, GameObject newGameObject)
        {
            if (!uv.gameObject.activeSelf)
            {
                uv.gameObject.SetActive(true);
            }
            uv.transform.position = position;
            if (payload != null && payload.Length > 0)
            {
                NetSyncState.Apply(uv, payload);
            }
            if (newGameObject == null) return;
            uv.SetNetId(netId);
            s_LocalObjects[netId] = uv;
            if (s_IsSpawnFinished)
            {
                uv.OnStartClient();
                CheckForOwner(uv);
            }
            else
            {
                // objects of the first batch start when the whole batch is here
                s_NotStarted.Add(uv);
            }
        }

        static void OnObjectSpawnFinished(NetworkMessage netMsg)
        {
            ObjectSpawnFinishedMessage msg = netMsg.ReadMessage<ObjectSpawnFinishedMessage>();
            if (msg.state == 0)
            {
                s_IsSpawnFinished = false;
                return;
            }
            List<NetworkIdentity> pending = new List<NetworkIdentity>(s_NotStarted);
            s_NotStarted.Clear();
            foreach (NetworkIdentity uv in pending)
            {
                if (uv == null || uv.isClient) continue;
                uv.OnStartClient();
                CheckForOwner(uv);
            }
            s_IsSpawnFinished = true;
        }

        static void OnObjectDestroy(NetworkMessage netMsg)
        {
            ObjectDestroyMessage msg = netMsg.ReadMessage<ObjectDestroyMessage>();
            NetworkIdentity uv;
            if (!s_LocalObjects.TryGetValue(msg.netId, out uv)) return;
            s_LocalObjects.Remove(msg.netId);
            s_NotStarted.Remove(uv);
            if (uv == null) return;
            UnSpawnDelegate unspawn;
            if (s_UnspawnHandlers.TryGetValue(uv.assetId, out unspawn))
            {
                unspawn(uv.gameObject);
            }
            else
            {
                // Always destroys the object, unlike UNet, which first calls OnNetworkDestroy on
                // it and deactivates scene objects rather than destroying them, so they can be
                // spawned again.
                Object.Destroy(uv.gameObject);
            }
        }

        static void OnOwnerMessage(NetworkMessage netMsg)
        {
            OwnerMessage msg = netMsg.ReadMessage<OwnerMessage>();
            NetworkIdentity uv;
            if (s_LocalObjects.TryGetValue(msg.netId, out uv) && uv != null && uv.isClient)
            {
                uv.SetConnectionToServer(netMsg.conn);
                uv.SetLocalPlayer(msg.playerControllerId);
                InternalAddPlayer(uv, msg.playerControllerId);
            }
            else
            {
                PendingOwner owner = new PendingOwner();
                owner.netId = msg.netId;
                owner.playerControllerId = msg.playerControllerId;
                s_PendingOwners.Add(owner);
            }
        }

        static void CheckForOwner(NetworkIdentity uv)
        {
            for (int i = 0; i < s_PendingOwners.Count; i++)
            {
                PendingOwner owner = s_PendingOwners[i];
                if (owner.netId != uv.netId) continue;
                s_PendingOwners.RemoveAt(i);
                uv.SetConnectionToServer(s_ReadyConnection);
                uv.SetLocalPlayer(owner.playerControllerId);
                InternalAddPlayer(uv, owner.playerControllerId);
                return;
            }
        }

        static void InternalAddPlayer(NetworkIdentity uv, short playerControllerId)
        {
            while (playerControllerId >= s_LocalPlayers.Count)
            {
                s_LocalPlayers.Add(new PlayerController());
            }
            PlayerController player = new PlayerController();
            player.gameObject = uv.gameObject;
            player.playerControllerId = playerControllerId;
            player.unetView = uv;
            s_LocalPlayers[playerControllerId] = player;
            if (s_ReadyConnection != null) s_ReadyConnection.SetPlayerController(player);
        }

        static void OnUpdateVarsMessage(NetworkMessage netMsg)
        {
            UpdateVarsMessage msg = netMsg.ReadMessage<UpdateVarsMessage>();
            NetworkIdentity uv;
            if (s_LocalObjects.TryGetValue(msg.netId, out uv) && uv != null)
            {
                NetSyncState.Apply(uv, msg.payload);
                return;
            }
            Debug.LogWarning("Did not find target for sync message for " + msg.netId);
        }
    }
}
