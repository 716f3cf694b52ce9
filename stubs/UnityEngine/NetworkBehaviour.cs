// Stand-in for Unity's UNet networking layer: NetworkBehaviour, the base of networked scripts (their netId, role
// and the OnStartServer / OnStartClient / OnStartLocalPlayer callbacks).
namespace UnityEngine.Networking
{
    /// <summary>
    /// A script of a networked object; the object's NetworkIdentity tells its netId and role.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity m_MyView;

        NetworkIdentity myView
        {
            get
            {
                if (m_MyView == null || m_MyView.gameObject != gameObject)
                {
                    m_MyView = GetComponent<NetworkIdentity>();
                }
                return m_MyView;
            }
        }

        /// <summary>
        /// The object's id, the same on the server and the clients
        /// </summary>
        public NetworkInstanceId netId { get { return myView == null ? NetworkInstanceId.Zero : myView.netId; } }

        /// <summary>
        /// Is this the server's object of a spawned object?
        /// </summary>
        public bool isServer { get { return myView != null && myView.isServer; } }

        /// <summary>
        /// Is this a client's object of a spawned object?
        /// </summary>
        public bool isClient { get { return myView != null && myView.isClient; } }

        /// <summary>
        /// Is this the player object of this client?
        /// </summary>
        public bool isLocalPlayer { get { return myView != null && myView.isLocalPlayer; } }

        /// <summary>
        /// On the server, the connection of the client whose player this object is
        /// </summary>
        public NetworkConnection connectionToClient { get { return myView == null ? null : myView.connectionToClient; } }

        /// <summary>
        /// Called on the server when the object is spawned
        /// </summary>
        public virtual void OnStartServer()
        {
        }

        /// <summary>
        /// Called on a client when it makes the object, after its SyncVars are set
        /// </summary>
        public virtual void OnStartClient()
        {
        }

        /// <summary>
        /// Called on the client whose player this object is
        /// </summary>
        public virtual void OnStartLocalPlayer()
        {
        }
    }
}
