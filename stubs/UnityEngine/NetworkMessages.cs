// Stand-in for Unity's UNet networking layer: NetworkMessage and its delegates, NetworkConnection, PlayerController,
// and the system messages (spawn, destroy, owner, SyncVar updates, ready, add player) the stand-in sends itself.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Handles a received message
    /// </summary>
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>
    /// Makes the client's object for a spawn of assetId (ClientScene.RegisterSpawnHandler)
    /// </summary>
    public delegate GameObject SpawnDelegate(Vector3 position, NetworkHash128 assetId);

    /// <summary>
    /// Removes the client's object made by a SpawnDelegate
    /// </summary>
    public delegate void UnSpawnDelegate(GameObject spawned);

    /// <summary>
    /// Options of a channel (accepted and ignored: TCP has no channels)
    /// </summary>
    public enum ChannelOption
    {
        MaxPendingBuffers = 1,
        AllowFragmentation = 2,
        MaxPacketSize = 3
    }

    /// <summary>
    /// UNet's network error codes (OnClientError gets them as int)
    /// </summary>
    public enum NetworkError
    {
        Ok = 0,
        WrongHost = 1,
        WrongConnection = 2,
        WrongChannel = 3,
        NoResources = 4,
        BadMessage = 5,
        Timeout = 6,
        MessageToLong = 7,
        WrongOperation = 8,
        VersionMismatch = 9,
        CRCMismatch = 10,
        DNSFailure = 11
    }

    /// <summary>
    /// A received message: its type, the connection it came from and a reader over its payload
    /// </summary>
    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;

        /// <summary>
        /// Reads the payload as a message of type TMsg
        /// </summary>
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }

    /// <summary>
    /// A player object of a connection (playerControllers[id])
    /// </summary>
    public class PlayerController
    {
        internal const short kMaxLocalPlayers = 8;

        public short playerControllerId = -1;
        public NetworkIdentity unetView;
        public GameObject gameObject;

        public PlayerController() { }

        internal PlayerController(GameObject go, short playerControllerId)
        {
            gameObject = go;
            unetView = go.GetComponent<NetworkIdentity>();
            this.playerControllerId = playerControllerId;
        }

        /// <summary>
        /// Does this slot hold a player?
        /// </summary>
        public bool IsValid { get { return playerControllerId != -1; } }
    }

    /// <summary>
    /// One end of a link between the server and a client: on the server one per client, on a client the one to
    /// the server. Messages are sent over loopback TCP.
    /// </summary>
    public class NetworkConnection
    {
        /// <summary>
        /// On the server, the client's number (index in NetworkServer.connections); on a client, 1
        /// </summary>
        public int connectionId = -1;
        /// <summary>
        /// The transport host (0: the server's listening host, or the client's host)
        /// </summary>
        public int hostId = -1;
        /// <summary>
        /// Address of the other end
        /// </summary>
        public string address;
        /// <summary>
        /// Does the server send spawns and SyncVar changes to this connection?
        /// </summary>
        public bool isReady;
        /// <summary>
        /// The player objects of this connection, by player controller id
        /// </summary>
        public List<PlayerController> playerControllers = new List<PlayerController>();
        /// <summary>
        /// Last transport error
        /// </summary>
        public NetworkError lastError;

        internal NetLink link;
        internal Dictionary<short, NetworkMessageDelegate> handlers;
        volatile bool m_Connected;

        /// <summary>
        /// Is the link up?
        /// </summary>
        public bool isConnected { get { return m_Connected; } }

        internal void SetConnected(bool connected)
        {
            m_Connected = connected;
        }

        /// <summary>
        /// Sends a message; false if the link is down
        /// </summary>
        public virtual bool Send(short msgType, MessageBase msg)
        {
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            return SendBytes(msgType, writer.ToArray());
        }

        internal bool SendBytes(short msgType, byte[] payload)
        {
            if (link == null || !m_Connected)
            {
                return false;
            }
            return link.Send(msgType, payload);
        }

        /// <summary>
        /// Sets a channel option (no effect here: there are no channels)
        /// </summary>
        public bool SetChannelOption(int channelId, ChannelOption option, int value)
        {
            return true;
        }

        /// <summary>
        /// Closes the link
        /// </summary>
        public void Disconnect()
        {
            isReady = false;
            m_Connected = false;
            if (link != null) link.Close();
        }

        internal void SetPlayerController(PlayerController player)
        {
            while (player.playerControllerId >= playerControllers.Count)
            {
                playerControllers.Add(new PlayerController());
            }
            playerControllers[player.playerControllerId] = player;
        }

        internal bool GetPlayerController(short playerControllerId, out PlayerController playerController)
        {
            playerController = null;
            if (playerControllerId < 0 || playerControllerId >= playerControllers.Count) return false;
            playerController = playerControllers[playerControllerId];
            return playerController.IsValid && playerController.gameObject != null;
        }

        /// <summary>
        /// Runs the handler registered for a received message (on the loop's thread)
        /// </summary>
        internal void HandleMessage(short msgType, byte[] payload)
        {
            NetworkMessageDelegate handler = null;
            if (handlers == null || !handlers.TryGetValue(msgType, out handler) || handler == null)
            {
                Debug.LogError("Unknown message ID " + msgType + " connId:" + connectionId);
                return;
            }
            NetworkMessage netMsg = new NetworkMessage();
            netMsg.msgType = msgType;
            netMsg.conn = this;
            netMsg.reader = new NetworkReader(payload);
            try
            {
                handler(netMsg);
            }
            catch (Exception e)
            {
                // Unity logs an exception thrown by a handler and goes on with the next frame
                Debug.LogError(e.ToString());
            }
        }
    }

    /// <summary>
    /// The message numbers of UNet's system messages (below the game's own numbers)
    /// </summary>
    internal static class NetSystemMsg
    {
        internal const short ObjectDestroy = 1;
        internal const short ObjectSpawn = 3;
        internal const short Owner = 4;
        internal const short UpdateVars = 8;
        internal const short SpawnFinished = 12;
        internal const short Connect = 32;
        internal const short Disconnect = 33;
        internal const short Error = 34;
        internal const short Ready = 35;
        internal const short AddPlayer = 37;
    }

    /// <summary>
    /// Server to client: make the object netId from the prefab assetId (or the Resources prefab prefabPath)
    /// </summary>
    internal class ObjectSpawnMessage : MessageBase
    {
        public NetworkInstanceId netId;
        public NetworkHash128 assetId;
        public string prefabPath;
        public Vector3 position;
        public Quaternion rotation;
        public byte[] payload;
    }

    /// <summary>
    /// Server to client: remove the object netId
    /// </summary>
    internal class ObjectDestroyMessage : MessageBase
    {
        public NetworkInstanceId netId;
    }

    /// <summary>
    /// Server to client: the object netId is this client's player
    /// </summary>
    internal class OwnerMessage : MessageBase
    {
        public NetworkInstanceId netId;
        public short playerControllerId;
    }

    /// <summary>
    /// Server to client: new values of some SyncVars of the object netId
    /// </summary>
    internal class UpdateVarsMessage : MessageBase
    {
        public NetworkInstanceId netId;
        public byte[] payload;
    }

    /// <summary>
    /// Server to client: 0 before, 1 after the spawns of the objects that existed when the client became ready
    /// </summary>
    internal class ObjectSpawnFinishedMessage : MessageBase
    {
        public uint state;
    }

    /// <summary>
    /// Client to server: add a player object for playerControllerId
    /// </summary>
    internal class AddPlayerMessage : MessageBase
    {
        public short playerControllerId;
        public byte[] msgData;
    }
}

namespace UnityEngine.Networking.NetworkSystem
{
    /// <summary>
    /// A message without content (the ready message)
    /// </summary>
    public class EmptyMessage : MessageBase
    {
        public override void Deserialize(NetworkReader reader) { }
        public override void Serialize(NetworkWriter writer) { }
    }

    /// <summary>
    /// The error code handed to the error handler
    /// </summary>
    public class ErrorMessage : MessageBase
    {
        public int errorCode;

        public override void Deserialize(NetworkReader reader) { errorCode = reader.ReadUInt16(); }
        public override void Serialize(NetworkWriter writer) { writer.Write((ushort)errorCode); }
    }
}
