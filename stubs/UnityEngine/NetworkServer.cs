// Stand-in for Unity's UNet networking layer: NetworkServer, the server side. It listens on TCP, keeps the
// connections and the spawned objects, sends spawns, destroys and SyncVar changes to the ready clients, and runs
// the handlers of received messages on the frame loop's thread.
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
    /// The server: connections by connectionId, message handlers, and the spawned objects by netId.
    /// </summary>
    public sealed class NetworkServer
    {
        static TcpListener s_Listener;
        static bool s_Active;
        static bool s_Hooked;
        static int s_LastConnectionId;
        static uint s_NextNetId = 1;

        /// <summary>
        /// The connections property hands out this list itself, so callers can add, remove or
        /// replace entries; Unity's NetworkServer.connections is a ReadOnlyCollection of the
        /// connections instead.
        /// </summary>
        static readonly List<NetworkConnection> s_Connections = new List<NetworkConnection>();
        static readonly Dictionary<short, NetworkMessageDelegate> s_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> s_Objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static readonly Dictionary<NetworkInstanceId, NetSyncState> s_Sync = new Dictionary<NetworkInstanceId, NetSyncState>();

        NetworkServer() { }

        /// <summary>
        /// Is the server listening?
        /// </summary>
        public static bool active { get { return s_Active; } }

        /// <summary>
        /// The connections, indexed by connectionId (null where a client left; index 0 is not used)
        /// </summary>
        public static List<NetworkConnection> connections { get { return s_Connections; } }

        /// <summary>
        /// Starts listening on address:port; false if it cannot
        /// </summary>
        internal static bool Listen(string address, int port)
        {
            if (s_Active) return true;
            IPAddress ip;
            if (string.IsNullOrEmpty(address) || address == "localhost")
            {
                ip = IPAddress.Loopback;
            }
            else if (!IPAddress.TryParse(address, out ip))
            {
                try
                {
                    ip = Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            try
            {
                s_Listener = new TcpListener(ip, port);
                s_Listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("NetworkServer: cannot listen on " + address + ":" + port + " (" + e.Message + ")");
                s_Listener = null;
                return false;
            }
            s_Active = true;
            if (s_Connections.Count == 0) s_Connections.Add(null);
            RegisterHandler(NetSystemMsg.Ready, OnClientReadyMessage);
            if (!s_Hooked)
            {
                s_Hooked = true;
                Engine.AfterUpdate += UpdateServerObjects;
            }
            TcpListener listener = s_Listener;
            Thread t = new Thread(() => AcceptLoop(listener));
            t.IsBackground = true;
            t.Name = "UNet accept";
            t.Start();
            return true;
        }

        static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                NetLink link = new NetLink(tcp);
                NetworkConnection conn = new NetworkConnection();
                conn.connectionId = Interlocked.Increment(ref s_LastConnectionId);
                conn.hostId = 0;
                conn.address = link.RemoteAddress;
                conn.link = link;
                conn.handlers = s_Handlers;
                link.onMessage = (msgType, payload) => conn.HandleMessage(msgType, payload);
                link.onClosed = () => HandleDisconnect(conn);
                link.onError = (error) =>
                {
                    conn.lastError = error;
                    HandleDisconnect(conn);
                };
                Engine.Post(() => HandleConnect(conn));
                link.Start();
            }
        }

        static void HandleConnect(NetworkConnection conn)
        {
            while (s_Connections.Count <= conn.connectionId) s_Connections.Add(null);
            s_Connections[conn.connectionId] = conn;
            conn.SetConnected(true);
            InvokeHandlerNoData(conn, NetSystemMsg.Connect);
        }

        static void HandleDisconnect(NetworkConnection conn)
        {
            InvokeHandlerNoData(conn, NetSystemMsg.Disconnect);
            conn.Disconnect();
            if (conn.connectionId < s_Connections.Count && s_Connections[conn.connectionId] == conn)
            {
                s_Connections[conn.connectionId] = null;
            }
        }

        static void InvokeHandlerNoData(NetworkConnection conn, short msgType)
        {
            NetworkMessageDelegate handler;
            if (!s_Handlers.TryGetValue(msgType, out handler) || handler == null) return;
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

        /// <summary>
        /// The default handler of a client's ready message
        /// </summary>
        static void OnClientReadyMessage(NetworkMessage netMsg)
        {
            SetClientReady(netMsg.conn);
        }

        /// <summary>
        /// Runs handler for each message of type msgType received from a client
        /// </summary>
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            s_Handlers[msgType] = handler;
        }

        /// <summary>
        /// Sends a message to the client of connectionId
        /// </summary>
        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            if (connectionId >= 0 && connectionId < s_Connections.Count && s_Connections[connectionId] != null)
            {
                s_Connections[connectionId].Send(msgType, msg);
                return;
            }
            Debug.LogError("Failed to send message to connection ID '" + connectionId + ", not found in connection list");
        }

        /// <summary>
        /// Sends a message to the client whose player object is player
        /// </summary>
        public static void SendToClientOfPlayer(GameObject player, short msgType, MessageBase msg)
        {
            foreach (NetworkConnection conn in s_Connections)
            {
                if (conn == null) continue;
                foreach (PlayerController p in conn.playerControllers)
                {
                    if (p.IsValid && p.gameObject != null && p.gameObject == player)
                    {
                        conn.Send(msgType, msg);
                        return;
                    }
                }
            }
            Debug.LogError("Failed to send message to player object '" + (player != null ? player.name : "null") + ", not found in connection list");
        }

        static void SendToReady(short msgType, MessageBase msg)
        {
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            byte[] payload = writer.ToArray();
            foreach (NetworkConnection conn in s_Connections)
            {
                // Every ready connection gets the message here. Unity sends spawn, destroy and
                // SyncVar update messages only to each object's observers, which NetworkIdentity's
                // observer checks and proximity checkers can narrow.
                if (conn != null && conn.isReady) conn.SendBytes(msgType, payload);
            }
        }

        /// <summary>
        /// The server's object of netId (null if none)
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            NetworkIdentity uv;
            if (s_Objects.TryGetValue(netId, out uv) && uv != null)
            {
                return uv.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Spawns obj: gives it a netId, calls OnStartServer on its scripts and makes it on the ready clients
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            SpawnObject(obj, false);
        }

        /// <summary>
        /// Spawns obj with the given asset id (the clients make it with the spawn handler of that id)
        /// </summary>
        public static void Spawn(GameObject obj, NetworkHash128 assetId)
        {
            if (obj == null) return;
            NetworkIdentity uv = obj.GetComponent<NetworkIdentity>();
            if (uv != null) uv.SetDynamicAssetId(assetId);
            SpawnObject(obj, false);
        }

        static void SpawnObject(GameObject obj, bool keepConnection)
        {
            if (!s_Active)
            {
                Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (obj == null)
            {
                Debug.LogError("SpawnObject: object is null");
                return;
            }
            NetworkIdentity uv = obj.GetComponent<NetworkIdentity>();
            if (uv == null)
            {
                Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj);
                return;
            }
            NetworkIdentity existing;
            if (!uv.netId.IsEmpty() && s_Objects.TryGetValue(uv.netId, out existing) && existing == uv)
            {
                // already spawned
                return;
            }
            uv.ResetState(keepConnection);
            uv.SetNetId(new NetworkInstanceId(s_NextNetId++));
            s_Objects[uv.netId] = uv;
            uv.OnStartServer();
            NetSyncState state = new NetSyncState(uv);
            s_Sync[uv.netId] = state;
            SendToReady(NetSystemMsg.ObjectSpawn, MakeSpawnMessage(uv, state.WriteAll(true)));
        }

        static ObjectSpawnMessage MakeSpawnMessage(NetworkIdentity uv, byte[] payload)
        {
            ObjectSpawnMessage msg = new ObjectSpawnMessage();
            msg.netId = uv.netId;
            msg.assetId = uv.assetId;
            msg.prefabPath = uv.gameObject.prefabPath;
            msg.position = uv.transform.position;
            msg.rotation = uv.transform.rotation;
            msg.payload = payload;
            return msg;
        }

        /// <summary>
        /// Makes conn ready: it gets the spawns of all current objects, then all later spawns and SyncVar changes
        /// </summary>
        public static void SetClientReady(NetworkConnection conn)
        {
            if (conn == null || conn.isReady) return;
            conn.isReady = true;
            ObjectSpawnFinishedMessage finished = new ObjectSpawnFinishedMessage();
            finished.state = 0;
            conn.Send(NetSystemMsg.SpawnFinished, finished);
            foreach (NetworkIdentity uv in s_Objects.OrderBy(p => p.Key.Value).Select(p => p.Value).ToList())
            {
                if (uv == null) continue;
                if (!uv.gameObject.activeSelf) continue;
                NetSyncState state;
                if (!s_Sync.TryGetValue(uv.netId, out state)) continue;
                conn.Send(NetSystemMsg.ObjectSpawn, MakeSpawnMessage(uv, state.WriteAll(false)));
            }
            finished.state = 1;
            conn.Send(NetSystemMsg.SpawnFinished, finished);
        }

        /// <summary>
        /// Makes player the player object of conn (its client's local player) and spawns it
        /// </summary>
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            NetworkIdentity uv = player == null ? null : player.GetComponent<NetworkIdentity>();
            if (uv == null)
            {
                Debug.Log("AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to " + player);
                return false;
            }
            if (playerControllerId < 0)
            {
                Debug.LogError("AddPlayer: playerControllerId of " + playerControllerId + " is negative");
                return false;
            }
            PlayerController old;
            if (conn.GetPlayerController(playerControllerId, out old))
            {
                Debug.Log("AddPlayer: player object already exists for playerControllerId of " + playerControllerId);
                return false;
            }
            conn.SetPlayerController(new PlayerController(player, playerControllerId));
            bool spawned = !uv.netId.IsEmpty() && s_Objects.ContainsKey(uv.netId);
            if (!spawned) uv.ResetState(false);
            uv.SetConnectionToClient(conn, playerControllerId);
            SetClientReady(conn);
            if (!spawned) SpawnObject(player, true);
            OwnerMessage owner = new OwnerMessage();
            owner.netId = uv.netId;
            owner.playerControllerId = playerControllerId;
            conn.Send(NetSystemMsg.Owner, owner);
            return true;
        }

        /// <summary>
        /// Destroys obj on the server and on the clients
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            NetworkIdentity uv = obj.GetComponent<NetworkIdentity>();
            if (uv == null)
            {
                Debug.LogError("UNET failure. GameObject doesn't have NetworkIdentity.");
                return;
            }
            DestroyObject(uv, true);
        }

        /// <summary>
        /// Destroys the player objects of conn
        /// </summary>
        public static void DestroyPlayersForConnection(NetworkConnection conn)
        {
            if (conn.playerControllers.Count == 0)
            {
                Debug.LogWarning("Empty player list given to NetworkServer.Destroy(), nothing to do.");
                return;
            }
            // Only the player objects are destroyed here. Unity's version also destroys the
            // objects that the connection has client authority over (its clientOwnedObjects).
            foreach (PlayerController player in conn.playerControllers)
            {
                if (!player.IsValid) continue;
                if (player.unetView != null)
                {
                    DestroyObject(player.unetView, true);
                }
                player.gameObject = null;
            }
            conn.playerControllers.Clear();
        }

        /// <summary>
        /// Removes a spawned object: the clients destroy theirs; with destroyServerObject the server's too
        /// </summary>
        internal static void DestroyObject(NetworkIdentity uv, bool destroyServerObject)
        {
            NetworkInstanceId netId = uv.netId;
            NetworkIdentity existing;
            if (!netId.IsEmpty() && s_Objects.TryGetValue(netId, out existing) && ReferenceEquals(existing, uv))
            {
                s_Objects.Remove(netId);
                s_Sync.Remove(netId);
                ObjectDestroyMessage msg = new ObjectDestroyMessage();
                msg.netId = netId;
                SendToReady(NetSystemMsg.ObjectDestroy, msg);
            }
            if (destroyServerObject && uv != null)
            {
                Object.Destroy(uv.gameObject);
            }
        }

        /// <summary>
        /// After each frame's updates: send the SyncVars that changed to the ready clients
        /// </summary>
        static void UpdateServerObjects()
        {
            if (!s_Active) return;
            foreach (KeyValuePair<NetworkInstanceId, NetworkIdentity> pair in s_Objects.ToList())
            {
                NetworkIdentity uv = pair.Value;
                if (uv == null)
                {
                    // destroyed without passing by NetworkServer.Destroy
                    s_Objects.Remove(pair.Key);
                    s_Sync.Remove(pair.Key);
                    ObjectDestroyMessage destroy = new ObjectDestroyMessage();
                    destroy.netId = pair.Key;
                    SendToReady(NetSystemMsg.ObjectDestroy, destroy);
                    continue;
                }
                NetSyncState state;
                if (!s_Sync.TryGetValue(pair.Key, out state)) continue;
                // Changes are gathered and sent every frame in this stub. Unity sends a script's
                // dirty SyncVars only once its network send interval has passed, which is 0.1
                // seconds by default.
                byte[] changes = state.WriteChanges();
                if (changes == null) continue;
                UpdateVarsMessage msg = new UpdateVarsMessage();
                msg.netId = pair.Key;
                msg.payload = changes;
                SendToReady(NetSystemMsg.UpdateVars, msg);
            }
        }
    }
}
