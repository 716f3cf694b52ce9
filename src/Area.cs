/*
 * Area is a rectangular map zone whose bottom-left corner is its transform position and whose size
 * is width by height. When enabled it makes its AreaSpawn children spawn on the server, or builds
 * a minimap sprite on clients. Its 2D trigger tracks the players inside. On the server, a player
 * entering with a nonzero instance id gets copies of the area's base spawns, and those copies are
 * destroyed when the last player of that instance leaves. On clients, entering updates the
 * player's area, the shown map and the music. The item-drop flow also starts here: Update opens
 * the dropper, OnItemDropped sends message 2002, and the static server handler checks it, spawns
 * an AreaItem and relays the message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// Payload of message 2002. The item and quantity arrays are parallel, and the server handler reads
/// only index 0 of each. The server overwrites mapItems with the netId of the AreaItem it spawned
/// before relaying the message.
/// </summary>
public class DropItemsMessage : MessageBase
{
    public NetworkInstanceId dropper;
    public NetworkInstanceId[] mapItems;
    public string[] items;
    public int[] qties;
    public NetworkInstanceId owner;
}

[ExecuteInEditMode()]
public class Area : MonoBehaviour {
    [Tooltip("Nom de la zone")]
    public string areaName;

    [Tooltip("Pinceau")]
    public GameObject spawnedObject;
	[Tooltip("Ratio des sprites")]
	public float spriteRatio = 1f;

    [Tooltip("Longueur du sprite")]
    [Range(1, 100)]
    public int width = 60;

    [Tooltip("Largeur du sprite")]
    [Range(1, 100)]
    public int height = 60;

    [Range(0f, 1f)]
    [Tooltip("Taux de remplissage")]
    public float disparity = 0.01f;

    [Tooltip("Musique écoutée au passage sur la zone")]
    public string soundFileName = "";

    public bool isDeathArea = false;
    /// <summary>
    /// Static, so one value is shared by every Area. It holds the last track started, so walking
    /// into another area with the same track does not restart the music.
    /// </summary>
    private static string currentSound = "";

    /// <summary>
    /// Players currently inside the trigger. On exit this list decides whether an instanced spawn
    /// set is still used by someone.
    /// </summary>
    public List<Player> players = new List<Player>();


    void OnEnable()
    {
        if (NetworkHandler.instance.isServer)
        {
            SpawnObjects();
        }
        else
        {
            LoadMinimap();
        }
    }

    /// <summary>
    /// Reuses the "AreaMinimap" child or creates it as the first sibling, then centres and
    /// stretches it over the area. For width 60 and height 60 the position is (30,30) and the scale
    /// is (60,60). The division is integer, so width 61 still gives 30. The sprite is cleared first
    /// so an area without a texture shows nothing stale.
    /// </summary>
    public void LoadMinimap()
    {
        // Minimap
        Transform minimap = transform.Find("AreaMinimap");
        if (minimap is null)
        {
            GameObject obj = new GameObject("AreaMinimap");
            obj.transform.SetParent(transform);
            obj.transform.SetAsFirstSibling();
            obj.AddComponent<SpriteRenderer>();
            minimap = obj.transform;
        }

        minimap.gameObject.layer = LayerMask.NameToLayer("Minimap");

        minimap.localPosition = new Vector3(width / 2, height / 2, 0);
        minimap.localScale = new Vector3(width, height, 1);
        minimap.GetComponent<SpriteRenderer>().sprite = null;

        // The texture is looked up by the GameObject name, not by areaName.
        Texture2D areaMinimap = Resources.Load<Texture2D>("Minimap/" + name);

        if (areaMinimap)
        {
            // Using MinimapImageSize as pixels per unit, with a centred pivot, makes a texture
            // that size one unit wide. The width by height scale then stretches it over exactly
            // the area.
            Sprite areaMinimapSprite = Sprite.Create(areaMinimap, 
                new Rect(0, 0, areaMinimap.width, areaMinimap.height), 
                new Vector2(0.5f, 0.5f), MinimapCamera.MinimapImageSize);
            minimap.gameObject.GetComponent<SpriteRenderer>().sprite = areaMinimapSprite;
        }
    }

    // Area PAINT TOOLS FUNCS
    public void FillBySprite()
    {
    }

    public void AddSprite(Vector2 pos, bool add = true, string tile = null)
    {
    }
        
    public void RemoveObjects(Rect rect)
    {
    }

    public void RemoveSpritesByName(Rect rect, string tile = null)
    {
    }
    // END

    public void SpawnObjects()
    {
        // Spawn game things
        AreaSpawn[] spawns = GetComponentsInChildren<AreaSpawn>(true);
        // The true argument above includes inactive children, so disabled spawns are asked to
        // spawn as well.
        foreach (AreaSpawn spawn in spawns)
        {
            // Spawn in server
            spawn.SpawnNeededObjects();
        }
    }

    /// <summary>
    /// For an area at (10,20) of size 60×60, the rect covers x 10–70 and y 20–80. Rect.Contains on
    /// a Vector3 uses only x and y.
    /// </summary>
    bool IsObjectInArea(GameObject obj)
    {
        Rect r = new Rect(transform.position.x, transform.position.y, width, height);
        return r.Contains(obj.transform.position);
    }

    /// <summary>
    /// Only colliders carrying a Player count. The Contains check makes a repeated enter for a
    /// player already inside do nothing.
    /// </summary>
    void OnTriggerEnter2D(Collider2D col)
    {
        Player pl = col.GetComponent<Player>();
        if (pl)
        {
            NetworkEntity ei = pl.GetComponent<NetworkEntity>();

            // Player not in zone previously
            if (players.Contains(pl) == false)
            {
                players.Add(pl);

                // Instance id 0 is the shared world. Any other id gets its own copies of the
                // spawns.
                if (ei.instanceId != 0)
                {
                    if (NetworkHandler.instance.isServer)
                    {
                        // Spawn an instance for player
                        AreaSpawn[] spawns = GetComponentsInChildren<AreaSpawn>(true);
                        foreach (AreaSpawn s in spawns)
                        {
                            // Only the area's own spawns are copied: the copies for other instances are its children too
                            if (s.instanceId == 0)
                            {
                                // The copy is parented to the area so that OnTriggerExit2D later
                                // finds it among the children. Its instanceId is set before
                                // SpawnObjects so the spawned objects belong to that instance.
                                GameObject so = GameObject.Instantiate(s.gameObject, s.transform.position, s.transform.rotation) as GameObject;
                                so.transform.SetParent(transform);
                                AreaSpawn s2 = so.GetComponent<AreaSpawn>();
                                s2.instanceId = ei.instanceId;
                                s2.SpawnObjects();
                            }
                        }
                    }
                }

                // The server refreshes the areas near this one by name. A client only records the
                // area name on its copy of the Player.
                if (NetworkHandler.instance.isServer)
                {
                    World.instance.UpdateAreasNear(this.name);
                }
                else
                {
                    pl.Networkarea = this.name;

                    // UI updates and music change only for the player this client controls.
                    if (pl.isLocalPlayer)
                    {
                        // Test living things show
                        World.instance.UpdateForPlayer(pl);

                        // Test map show
                        UIGame.instance.SetCurrentMap(areaName);

                        // Test sound
                        if (soundFileName != currentSound && string.IsNullOrEmpty(soundFileName) == false)
                        {
                            // The track is fetched with its .mp3 extension swapped for .ogg, so
                            // "theme.mp3" requests "theme.ogg".
                            UISound.instance.PlayFromUrl("https://sounds.example/game/dist/Sounds/Compo/" + soundFileName.Replace(".mp3", ".ogg"), "music");
                            currentSound = soundFileName;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The player is removed before the loop below, so that loop checks only the players who remain
    /// inside.
    /// </summary>
    private void OnTriggerExit2D(Collider2D other)
    {
        Player pl = other.GetComponent<Player>();
        if (pl)
        {
            NetworkEntity ei = pl.GetComponent<NetworkEntity>();
            players.Remove(pl);

            // Destroy spawn instance
            if (ei.instanceId != 0)
            {
                if (NetworkHandler.instance.isServer)
                {
                    // Verify if other players use instanced spawn
                    bool isUnused = true;
                    foreach (Player p in players)
                    {
                        if (ei.instanceId == p.GetComponent<NetworkEntity>().instanceId)
                        {
                            isUnused = false;
                            break;
                        }
                    }

                    if (isUnused)
                    {
                        // Destroy spawn instance
                        AreaSpawn[] spawns = GetComponentsInChildren<AreaSpawn>(true);
                        // Only copies tagged with the leaving player's instance are destroyed. The
                        // base spawns keep id 0 and are never touched here, since this branch
                        // needs a nonzero id.
                        foreach (AreaSpawn s in spawns)
                        {
                            if (s.instanceId == ei.instanceId)
                            {
                                Destroy(s.gameObject);
                            }
                        }
                    }
                }
            }
        }
    }

    void OnGUI()
    {
    }

    /// <summary>
    /// Drops are rejected when the first quantity is not positive or the sender's connection does
    /// not hold that many of the first item. The prefab is loaded from Resources/Items/&lt;item
    /// name&gt;. The message is relayed as 2002 even when no prefab is found, in which case
    /// mapItems goes out as received.
    /// </summary>
    public static void OnServerPlayerDropItem(NetworkMessage netMsg)
    {
        DropItemsMessage message = netMsg.ReadMessage<DropItemsMessage>();
        if (message.qties[0] <= 0 || !UIInventory.ServerPlayerHasItem(netMsg.conn.connectionId, message.items[0], message.qties[0])) return;
        GameObject prefab = (GameObject)Resources.Load("Items/" + message.items[0]);

        GameObject dropper = NetworkServer.FindLocalObject(message.dropper);

        if (prefab != null)
        {
            // The sender's first player controller supplies the owner, and its position when the
            // dropper object is not found on the server.
            Player p = netMsg.conn.playerControllers[0].gameObject.GetComponent<Player>();
            Transform tr = dropper != null ? dropper.transform : p.transform;

            AreaItem aitem = prefab.GetComponent<Item>().ToAreaItem(message.qties[0], tr);
            // Owning the item makes AreaItem hide it from everyone except this player and their
            // group.
            aitem.Networkowner = p.netId;
            NetworkServer.Spawn(aitem.gameObject);
            // Clients receive the spawned object's netId instead of what the sender put in
            // mapItems.
            message.mapItems = new NetworkInstanceId[] { aitem.GetComponent<NetworkIdentity>().netId };

            // Remove items
            RemoveItemsFromPlayerMessage removeItemsMessage = new RemoveItemsFromPlayerMessage() {
                items = message.items,
                qties = message.qties,
            };
            UIInventory.RemoveItemsFromPlayer(netMsg.conn, removeItemsMessage);
        }

        // Send to all players
        NetworkHandler.instance.SendToPlayers(dropper, 2002, message);
    }

    /// <summary>
    /// Callback handed to the dropper by Update. The dropper is unset before its quantity is read.
    /// With a quantity of zero or less nothing is sent and the drag stays set.
    /// </summary>
    public void OnItemDropped()
    {
        UIItemDropper.instance.UnsetDropper();
        int qty = UIItemDropper.instance.GetDropperQuantity();

        if (qty <= 0) return;
        
        DropItemsMessage message = new DropItemsMessage()
        {
            dropper = Player.current.netId,
            items = new string[] { UIItemDropper.instance.item.item.name },
            qties = new int[] { qty },
        };
        // Only one item and quantity are sent, and the server checks them against the inventory.
        NetworkHandler.instance.client.Send(2002, message);

        UIInventoryItem.currentDrag = null;
    }

    /// <summary>
    /// Runs on every enabled Area. When the left button is released while an inventory item is
    /// being dragged, it opens the dropper at the cursor with this area's OnItemDropped as the
    /// callback.
    /// </summary>
    private void Update()
    {
        if(Input.GetMouseButtonUp(0))
        {
            if (UIInventoryItem.currentDrag)
            {
                Debug.Log("ONDROP");
                UIItemDropper.instance.SetDropper(
                Input.mousePosition,
                    UIInventoryItem.currentDrag,
                    OnItemDropped);
            }
        }
    }
}
