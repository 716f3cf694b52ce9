using UnityEngine;
using System.Xml;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System;


/// <summary>
/// Base for every item. Subclasses override Use on the client, and OnServerUse and ToDescription as
/// needed.
/// </summary>
public class Item : MonoBehaviour {


    // Type of item usage. Or just pure inventory filter. 
    public enum InventoryFilter
    {
        WEAPON,
        ARMOR,
        EDIBLE,
        RESOURCE,
        QUEST,
        PET_INVENTORY
    };

    // MONEY
    public enum Money
    {
        CORNES, LUMINES, CRANES
    };

    private static Sprite defaultIcon = null;

    private void Start()
    {
        // The fallback icon is loaded once and shared by all items that have no icon.
        if (!defaultIcon)
            defaultIcon = Resources.Load<Sprite>("Icons/questionmark");

        if (icon == null)
            icon = defaultIcon;
    }

    public enum EquipmentSlot { NECKLESS, LEFT_HAND, PANTS, SHOES, HAT, RIGHT_HAND, CHEST, OTHER }

    //--Equipment Info
    public string title; //Item name
    public Sprite icon; //Item icon
    public Sprite mapIcon; // Item icon on map
    public InventoryFilter filter;
    [SerializeField]
    public EquipmentSlot slotType;
    public bool isStackable = true;

    // Description of the item
    [TextArea(5, 10)]
    public string description;
    [Range(0, 1000)]
    public float weight = 1f;

    // Usages of the item
    [Range(0, 99999)]
    public int maxUsage = 100; // Max usages of the item
    public bool usageMode = true; // Usage mode, if true - Item will be destroyed after [maxUsage] times
    //-----

    //item cost
    [Range(0, 100)]
    public int cornes, lumines, cranes;

    /// <summary>
    /// Get a detailed desciption of this item
    /// </summary>
    /// <returns>String description of the item.</returns>
    public virtual string ToDescription()
    {
        return description;
    }

    /// <summary>
    /// Called when this item is used on the server
    /// </summary>
    /// <param name="msg">Network message containing information about the item usage.</param>
    /// <param name="item">Item xml node.</param>
    public virtual void OnServerUse(UseItemMessage msg, XmlNode item)
    {
        // get player gameobject
        GameObject player = NetworkServer.FindLocalObject(msg.user);

        // apply effect(s) on entity
        ItemEffect[] itemEffects = GetComponents<ItemEffect>();
        foreach (ItemEffect effect in itemEffects)
        {
            effect.ServerApplyEffect(msg.user, item);
        }

        // apply effect(s) on entity
        EntityEffect[] effects = GetComponents<EntityEffect>();
        foreach (EntityEffect effect in effects)
        {
            effect.ServerApplyEffect(player.GetComponent<Entity>());
        }

        // get current number of usages
        string strUsage = UIInventory.GetItemVariable(item, "usages");
        // A missing usage variable counts as 0, so the first use stores 1.
        if (string.IsNullOrEmpty(strUsage))
        {
            strUsage = "0";
        }

        // get player network identity
        NetworkIdentity identity = player.GetComponent<NetworkIdentity>();

        if (usageMode)
        {
            // increment usage
            int newUsage = System.Convert.ToInt32(strUsage) + 1;
            UIInventory.SetItemVariable(identity.netId, item, "usages", newUsage.ToString());

            // item expired ?
            if (newUsage >= maxUsage)
            {
                // get player
                Player _player = player.GetComponent<Player>();

                // remove [equiped] from XML
                if (item.Attributes["equiped"].Value == "1")
                {
                    // remove equiped
                    EquipItemMessage eMsg = new EquipItemMessage
                    {
                        item = name,
                        player = _player.netId,
                        equiped = false
                    };
                    UIInventory.ServerEquipItem(identity.connectionToClient, eMsg);
                }

                // remove item from XML
                RemoveItemsFromPlayerMessage msg_ = new RemoveItemsFromPlayerMessage
                {
                    cid = _player.cid,
                    items = new string[]{ name },
                    qties = new int[]{ 1 }
                };
                UIInventory.RemoveItemsFromPlayer(identity.connectionToClient, msg_);
            }
        }
    }

    /// <summary>
    /// Called when this item is used on the client
    /// </summary>
    public virtual void OnClientUse(NetworkInstanceId user)
    {
        EntityEffect[] effects = GetComponents<EntityEffect>();
        foreach (EntityEffect effect in effects)
        {
            effect.ClientApplyEffect();
        }
    }

    /// <summary>
    /// Called when a variable of the item is changed on client.
    /// </summary>
    /// <param name="variable">Changed variable.</param>
    public virtual void OnVariableChanged(UIInventoryItem item, string variable)
    {
        ItemEffect[] effects = GetComponents<ItemEffect>();
        foreach (ItemEffect effect in effects)
        {
            effect.OnVariableChanged(item, variable);
        }
    }

    // Get the raw price (Cornes + Lumines * 100 + Cranes * 10000)
    public int GetRawPrice()
    {
        // For example, 5 cornes, 3 lumines and 2 cranes give 5 + 300 + 20000 = 20305.
        return cornes + lumines * 100 + cranes * 10000;
    }

    public static int GetRawPrice(int[] money)
    {
        // Indexed in Money order, so the array needs at least three entries.
        return money[(int)Money.CORNES] + money[(int)Money.LUMINES] * 100 + money[(int)Money.CRANES] * 10000;
    }

    public int[] GetPrice()
    {
        return GetPrice(GetRawPrice());
    }

    /// <summary>
    /// This is the inverse of the raw price: 20305 gives 2 cranes, 3 lumines and 5 cornes.
    /// </summary>
    public static int[] GetPrice(int rawPrice)
    {
        int[] tab = new int[3];

        int N = rawPrice;
        int r = N / 10000; // cranes
        N = N % 10000;
        int y = N / 100; // lumines
        N = N % 100;
        int b = N; //cornes

        tab[(int)Money.CORNES] = b;
        tab[(int)Money.LUMINES] = y;
        tab[(int)Money.CRANES] = r;

        return tab;
    }

    /// <summary>
    /// Called when client uses this item.
    /// </summary>
    public virtual void Use(UIInventoryItem inventoryItem)
    {
    }

    /// <summary>
    /// Spawns a map pickup at a random point within 0.1 of the spawner and parents it to the
    /// spawner's parent.
    /// </summary>
    public AreaItem ToAreaItem(int qty, Transform spawner)
    {
        AreaItem area = GameObject.Instantiate(Game.instance.mapItemPrefab, Vector3.zero, Quaternion.identity).GetComponent<AreaItem>();
        area.itemPrefab = this;
        area.GetComponent<SpriteRenderer>().sprite = mapIcon != null ? mapIcon : icon;
        area.quantity = qty;

        Vector3 random = AreaSpawn.RandomPoint(new Vector2(spawner.position.x - 0.1f, spawner.position.y - 0.1f), new Vector2(spawner.position.x + 0.1f, spawner.position.y + 0.1f));
        area.transform.parent = spawner.parent;
        area.transform.position = random;
        // Without a map icon the inventory icon is shown at half scale.
        if(mapIcon == null)
            area.transform.localScale = new Vector3(0.5f, 0.5f, 1);
        return area;
    }
}
