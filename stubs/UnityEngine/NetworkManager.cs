// Stand-in for Unity's UNet networking layer: NetworkManager, which starts the server or the client and calls
// its virtual callbacks in UNet's order.
using UnityEngine.Networking.NetworkSystem;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Starts the server (StartServer) or a client (StartClient) on networkAddress:networkPort and turns the
    /// network events into its callbacks:
    /// server: StartServer → OnStartServer, then per client OnServerReady, OnServerAddPlayer, OnServerDisconnect;
    /// client: StartClient → OnStartClient(client), then OnClientConnect, OnClientDisconnect or OnClientError.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Address the server listens on and the client connects to
        /// </summary>
        public string networkAddress = "localhost";
        /// <summary>
        /// Port the server listens on and the client connects to
        /// </summary>
        public int networkPort = 7777;
        /// <summary>
        /// The prefab of the player object made for each client
        /// </summary>
        public GameObject playerPrefab;
        /// <summary>
        /// The client started by StartClient
        /// </summary>
        public NetworkClient client;

        /// <summary>
        /// Calls OnStartServer, then listens; false if it cannot listen
        /// </summary>
        public bool StartServer()
        {
            OnStartServer();
            if (!NetworkServer.Listen(networkAddress, networkPort))
            {
                Debug.LogError("StartServer listen failed.");
                return false;
            }
            NetworkServer.RegisterHandler(NetSystemMsg.Disconnect, OnServerDisconnectInternal);
            NetworkServer.RegisterHandler(NetSystemMsg.Ready, OnServerReadyMessageInternal);
            NetworkServer.RegisterHandler(NetSystemMsg.AddPlayer, OnServerAddPlayerMessageInternal);
            return true;
        }

        /// <summary>
        /// Makes a client, starts connecting it and calls OnStartClient(client)
        /// </summary>
        public NetworkClient StartClient()
        {
            if (string.IsNullOrEmpty(networkAddress))
            {
                Debug.LogError("Must set the Network Address field in the manager");
                return null;
            }
            client = new NetworkClient();
            client.RegisterHandler(NetSystemMsg.Connect, OnClientConnectInternal);
            client.RegisterHandler(NetSystemMsg.Disconnect, OnClientDisconnectInternal);
            client.RegisterHandler(NetSystemMsg.Error, OnClientErrorInternal);
            if (playerPrefab != null)
            {
                ClientScene.RegisterPrefab(playerPrefab);
            }
            client.Connect(networkAddress, networkPort);
            OnStartClient(client);
            return client;
        }

        void OnServerDisconnectInternal(NetworkMessage netMsg)
        {
            OnServerDisconnect(netMsg.conn);
        }

        void OnServerReadyMessageInternal(NetworkMessage netMsg)
        {
            OnServerReady(netMsg.conn);
        }

        void OnServerAddPlayerMessageInternal(NetworkMessage netMsg)
        {
            AddPlayerMessage msg = netMsg.ReadMessage<AddPlayerMessage>();
            OnServerAddPlayer(netMsg.conn, msg.playerControllerId, new NetworkReader(msg.msgData));
        }

        void OnClientConnectInternal(NetworkMessage netMsg)
        {
            OnClientConnect(netMsg.conn);
        }

        void OnClientDisconnectInternal(NetworkMessage netMsg)
        {
            OnClientDisconnect(netMsg.conn);
        }

        void OnClientErrorInternal(NetworkMessage netMsg)
        {
            ErrorMessage msg = netMsg.ReadMessage<ErrorMessage>();
            OnClientError(netMsg.conn, msg.errorCode);
        }

        /// <summary>
        /// Called when the server starts (before it listens)
        /// </summary>
        public virtual void OnStartServer()
        {
        }

        /// <summary>
        /// Called when the client is made (before it is connected)
        /// </summary>
        public virtual void OnStartClient(NetworkClient client)
        {
        }

        /// <summary>
        /// Called on the server when a client leaves; destroys its player objects
        /// </summary>
        public virtual void OnServerDisconnect(NetworkConnection conn)
        {
            NetworkServer.DestroyPlayersForConnection(conn);
            if (conn.lastError != NetworkError.Ok)
            {
                Debug.LogError("ServerDisconnected due to error: " + conn.lastError);
            }
        }

        /// <summary>
        /// Called on the server when a client is ready; makes it ready (it gets the current objects)
        /// </summary>
        public virtual void OnServerReady(NetworkConnection conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        /// <summary>
        /// Called on the server when a client asks for a player; makes one from playerPrefab
        /// </summary>
        public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId, NetworkReader extraMessageReader)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            if (playerPrefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab.");
                return;
            }
            GameObject player = Object.Instantiate(playerPrefab, Vector3.zero, Quaternion.identity);
            NetworkServer.AddPlayerForConnection(conn, player, playerControllerId);
        }

        /// <summary>
        /// Called on the client when it is connected; becomes ready and asks for a player
        /// </summary>
        public virtual void OnClientConnect(NetworkConnection conn)
        {
            ClientScene.AddPlayer(conn, 0);
        }

        /// <summary>
        /// Called on the client when the connection to the server ends or cannot be made; stops the client
        /// </summary>
        public virtual void OnClientDisconnect(NetworkConnection conn)
        {
            if (client != null)
            {
                client.Disconnect();
                client = null;
            }
            if (conn.lastError != NetworkError.Ok && conn.lastError != NetworkError.Timeout)
            {
                Debug.LogError("ClientDisconnected due to error: " + conn.lastError);
            }
        }

        /// <summary>
        /// Called on the client on a network error
        /// </summary>
        public virtual void OnClientError(NetworkConnection conn, int errorCode)
        {
        }
    }
}
