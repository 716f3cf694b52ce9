/*
 * Runs a shop stock on the server and pushes its contents to the clients listening to it. Clients
 * subscribe or unsubscribe by stock id through the two static handlers, which search every Stock
 * in the active scene. Items, quantities and prices are parallel arrays by index, with
 * maxQuantities aligned to items for refills, and weight tracks the total load against
 * totalWeight. AddStock and RemoveStock send the full stock on message 2100 to every listener,
 * while Update refills quantities on a timer and drops disconnected listeners.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Used both as the listen request, where only stockId matters, and as the stock contents sent back
/// on message 2100.
/// </summary>
public class ListenStockMessage : MessageBase
{
    public string stockId;
    public string[] items;
    public int[] qties;
    public int[] prices;
}

public class DontListenStockAnymoreMessage : MessageBase
{
    public string stockId;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(stockId);
    }

    public override void Deserialize(NetworkReader reader)
    {
        stockId = reader.ReadString();
    }
}

public class Stock : MonoBehaviour{

    /// <summary>
    /// Every Stock whose id matches gets the connection, and the full stock is sent right away so
    /// the new listener starts with current contents.
    /// </summary>
    public static void OnServerListenStock(NetworkMessage netMsg)
    {
        ListenStockMessage msg = netMsg.ReadMessage<ListenStockMessage>();

        Scene scene = SceneManager.GetActiveScene();
        foreach(GameObject go in scene.GetRootGameObjects())
        {
            foreach(Stock stock in go.GetComponentsInChildren<Stock>())
            {
                if(stock.stockId == msg.stockId)
                {
                    stock.listeners.Add(netMsg.conn);
                    stock.SendStockToClients(); // send first for activate stock
                }
            }
        }
    }

    public static void OnServerDontListenStockAnymore(NetworkMessage netMsg)
    {
        DontListenStockAnymoreMessage msg = netMsg.ReadMessage<DontListenStockAnymoreMessage>();

        Scene scene = SceneManager.GetActiveScene();
        foreach (GameObject go in scene.GetRootGameObjects())
        {
            foreach (Stock stock in go.GetComponentsInChildren<Stock>())
            {
                if (stock.stockId == msg.stockId)
                {
                    // Removes one entry of this connection from each matching stock.
                    stock.listeners.Remove(netMsg.conn);
                }
            }
        }
    }

    [Tooltip("Poids maximal du stock")]
    public float totalWeight = 500f;
    [Tooltip("Nombre d'heures avant réapprovisionnement")] // In hours
    public float nbHours = 6;
    [Tooltip("Identifiant réseau du stock")]
    public string stockId;
    [Tooltip("Objets disponibles dans le stock")]
    public Item[] items;
    [Tooltip("Nombre d'objets disponibles dans le stock")]
    public int[] quantities;
    [Tooltip("Nombre maximal d'objets dans le stock")]
    public int[] maxQuantities;
    [Tooltip("Prix d'achat des objets")]
    public int[] prices;
    [Tooltip("Objets disponibles à l'achat")]
    public Item[] buyableItems;
    [Tooltip("Prix de vente des objets par rapport aux prix initiaux")]
    public float tradeSellRate = 1f; // Price rate when player sell
    [Tooltip("Prix d'achat des objets par rapport aux prix initiaux")]
    public float tradeBuyRate = 1f; // Price rate when player buy
    [Tooltip("Réapprovisionnement actif ?")]
    public bool reloadQuantities = false;
    public List<NetworkConnection> listeners = new List<NetworkConnection>();

    /// <summary>
    /// Seconds accumulated on the server since the last refill.
    /// </summary>
    float qtyTimer = 0f;
    /// <summary>
    /// Current load: the sum of item.weight times quantity, kept in step by each change that goes
    /// through AddStock, RemoveStock or a refill.
    /// </summary>
    float weight = 0f;

    // Use this for initialization
    void Start () {
		// Keeps the buy rate at least as high as the sell rate, e.g. sell 1.2 and buy 1.0 becomes
		// buy 1.2.
		if(tradeBuyRate < tradeSellRate)
            tradeBuyRate = tradeSellRate;

        // init weight
        int i = 0;
        // Assumes quantities has an entry for each item.
        foreach(Item item in items) {
            weight += item.weight * quantities[i];
            i++;
        }
    }

    // Update is called once per frame
    void Update() {
        if (NetworkHandler.instance.isServer)
        {
            if (reloadQuantities)
            {
                qtyTimer += Time.deltaTime;
                // every nbHours reset quantities
                if (qtyTimer >= (nbHours * 3600))
                {
                    for (int i = 0; i < maxQuantities.Length; i++)
                    {
                        // Weight grows by the refilled amount before the quantity is overwritten.
                        // For example, weight 2, quantity 3 and max 10 adds 14.
                        weight += items[i].weight * (maxQuantities[i] - quantities[i]);
                        quantities[i] = maxQuantities[i];
                    }
                    qtyTimer = 0f;
                }
            }

            // Walks backwards so RemoveAt does not skip the next entry.
            for(int i = listeners.Count-1; i >= 0; i--)
            {
                if (!listeners[i].isConnected)
                    listeners.RemoveAt(i);
            }
        }
    }

    public void SetPrice(Item item, int price) {
        // Items not in the stock are ignored.
        int index = new List<Item>(items).IndexOf(item);
        if (index >= 0)
        {
            prices[index] = price;
        }
    }

    /// <summary>
    /// Falls back to the item's raw price when the item is not listed, has no price slot or has a
    /// negative price, as AddStock stores for new items without a cost. A price of 200 with buy
    /// rate 1.5 gives 300, truncated to an int.
    /// </summary>
    public int GetPrice(Item item, bool buyMode = true) {
        int index = new List<Item>(items).IndexOf(item);
        int price = index >= 0 && index < prices.Length ? prices[index] : item.GetRawPrice();
        if (price < 0) price = item.GetRawPrice();
        return (int)(price * (buyMode ? tradeBuyRate : tradeSellRate));
    }

    /// <summary>
    /// Refuses when the new weight would pass totalWeight. For example, at 490 of 500, adding 6
    /// items of weight 2 gives 502 and is rejected. A new item is appended to items, quantities and
    /// prices but not to maxQuantities; with no cost given its price is -1.
    /// </summary>
    public bool AddStock(Item item, int qty, int cost = -1) {
        // WEIGHT
        if (weight + item.weight * qty > totalWeight)
        {
            return false;
        }

        int i = 0;
        bool stock = false;
        foreach (Item _item in items)
        {
            if(_item == item)
            {
                quantities[i] += qty;
                if (cost >= 0) prices[i] = cost;
                stock = true;
            }
            i++;
        }
        if (!stock) // add item
        {
            items = Util.CreateCombinedArrayFrom<Item>(items, new Item[] { item });
            quantities = Util.CreateCombinedArrayFrom<int>(quantities, new int[] { qty });
            prices = Util.CreateCombinedArrayFrom<int>(prices, new int[] { cost });
        }

        weight += item.weight * qty;
        SendStockToClients();
        return true;
    }

    /// <summary>
    /// When buyableItems is empty any stocked item may be removed; otherwise the item must be in
    /// that list. Asking for more than is held returns false without touching weight or listeners.
    /// </summary>
    public bool RemoveStock(Item item, int qty) {
        // BUYABLE ITEM
        if (buyableItems.Length > 0)
        {
            bool buyableItem = false;
            foreach (Item _item_ in buyableItems)
            {
                if (_item_ == item)
                {
                    buyableItem = true;
                }
            }
            if (!buyableItem) return false;
        }

        int i = 0;
        bool stock = false;
        foreach (Item _item in items)
        {
            if (_item == item)
            {
                if ((quantities[i] - qty) < 0)
                {
                    return false;
                }
                quantities[i] -= qty;
                stock = true;
            }
            i++;
        }
        if (!stock) return false;

        weight -= item.weight * qty;
        SendStockToClients();
        return true;
    }

    /// <summary>
    /// Only the first matching entry changes, and weight and listeners are left as they are.
    /// </summary>
    public void SetStock(Item item, int qty) {
        int i = 0;
        foreach (Item _item in items)
        {
            if (_item == item)
            {
                quantities[i] = qty;
                return;
            }
            i++;
        }
    }

    /// <summary>
    /// Sends the item titles with the quantity and price arrays on message 2100 to each listener.
    /// </summary>
    public void SendStockToClients() {
        ListenStockMessage msg = new ListenStockMessage();
        msg.stockId = stockId;
        List<string> _items = new List<string>();
        foreach (Item item in this.items) {
            _items.Add(item.title);
        }
        msg.items = _items.ToArray();
        msg.qties = quantities;
        msg.prices = prices;

        foreach(NetworkConnection conn in listeners) {
            NetworkServer.SendToClient(conn.connectionId, 2100, msg);
        }
    }
}
