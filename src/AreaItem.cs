/*
 * AreaItem is a networked item lying on the map. The server destroys it after destroyAfter
 * seconds, and clients show it only to its owner, the owner's group, or everyone when it has no
 * owner. Hovering outlines it and shows the label made by Init. A left click within range sends
 * message 2004, which the static server handler checks again for distance and ownership before
 * granting the items and destroying the object.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Targetable))]
[RequireComponent(typeof(NetworkIdentity))]
public class AreaItem : NetworkBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Distance in world units, checked on both client and server.
    /// </summary>
    public static int maxDistanceFromPlayer = 2;
    public Item itemPrefab;
    public int quantity = 1;
    /// <summary>
    /// Lifetime in seconds, shared by all items.
    /// </summary>
    static int destroyAfter = 60;
    float timer = 0;
    UIAnimatedText label;

    [SyncVar]
    public NetworkInstanceId owner;
    /// Sets the owner SyncVar (written by the UNet weaver in Unity)
    public NetworkInstanceId Networkowner { get { return owner; } set { owner = value; } }

    /// <summary>
    /// The player is taken from the sending connection and the quantity from the AreaItem, so the
    /// player and quantity fields of the message are not used.
    /// </summary>
    public static void OnServerPickupItem(NetworkMessage netMsg)
    {
        PickupItemMessage msg = netMsg.ReadMessage<PickupItemMessage>();
        GameObject areaItemObj = NetworkServer.FindLocalObject(msg.item);
        GameObject playerObj = netMsg.conn.playerControllers[0].gameObject;

        if (areaItemObj)
        {
            float dist = Vector2.Distance(areaItemObj.transform.position, playerObj.transform.position);
            // For example, a distance of 2.5 against the limit of 2 ends the handler without
            // granting anything.
            if (dist > maxDistanceFromPlayer) return;

            AreaItem ai = areaItemObj.GetComponent<AreaItem>();
            Player p = playerObj.GetComponent<Player>();

            // Pickup is allowed when the owner id equals the player's group id or netId, or when
            // the owner is Invalid (unowned).
            if (ai.owner == p.groupId || ai.owner == p.netId || ai.owner == NetworkInstanceId.Invalid)
            {
                AddItemsToPlayerMessage addMsg = new AddItemsToPlayerMessage()
                {
                    cid = Game.characterId,
                    items = new string[] { ai.itemPrefab.name },
                    qties = new int[] { ai.quantity },
                    equiped = new bool[] { false }
                };

                UIInventory.AddItemsToPlayer(netMsg.conn, addMsg);

                // The map object is destroyed only after the items have been handed to the
                // inventory.
                NetworkServer.Destroy(areaItemObj); // Remove item in area
            }
        }
    }

    /// <summary>
    /// Creates the hover label 0.25 units above the item, hidden at first. It has to run before any
    /// pointer event, because OnPointerEnter and OnPointerExit use the label directly.
    /// </summary>
    public void Init()
    {
        this.label = UIGame.instance.AddAnimatedText(itemPrefab.title, Color.black, this.transform, new Vector3(0f, 0.25f, 0f), true);
        this.label.gameObject.SetActive(false);
    }

    // Update is called once per frame
    void Update () {
        // The timer advances only on the server. For example, once it passes 60 seconds the item
        // is network-destroyed for all clients.
        if (isServer)
        {
            timer += Time.deltaTime;
            if (timer > destroyAfter)
            {
                NetworkServer.Destroy(gameObject);
                timer = 0;
            }
        }
        else // Or clients
        {
            // Visibility is recomputed every frame from the same owner rule the server uses for
            // pickup.
            this.gameObject.SetActive(this.owner == Player.current.netId || this.owner == Player.current.groupId || this.owner == NetworkInstanceId.Invalid);
        }
	}

    public void OnPointerEnter(PointerEventData eventData)
    {
        GetComponent<Targetable>().SetOutline(true, Color.yellow);
        label.gameObject.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        GetComponent<Targetable>().SetOutline(false, Color.clear);
        label.gameObject.SetActive(false);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            Pickup();
        }
    }

    /// <summary>
    /// The client checks distance here too so out-of-range clicks send nothing. It also closes the
    /// context menu before sending.
    /// </summary>
    void Pickup()
    {
        float dist = Vector2.Distance(transform.position, Player.current.transform.position);
        if (dist > maxDistanceFromPlayer) return;

        UIGame.instance.contextMenu.gameObject.SetActive(false);

        PickupItemMessage message = new PickupItemMessage()
        {
            item = this.GetComponent<NetworkIdentity>().netId,
            player = Player.current.netId,
            quantity = this.quantity
        };
        NetworkHandler.instance.client.Send(2004, message);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }
}
