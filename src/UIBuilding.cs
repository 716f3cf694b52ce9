using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

/// <summary>
/// Inventory panel of a building, opened by its owner ("Ouvrir l'inventaire"): the building's stock, one
/// UIBuildingItem per item with its quantity and sale price. An item of the player's inventory dropped on the
/// panel goes into the stock (2200); a right click on a row takes the row back (2201); a left click selects it,
/// and the price then typed in the price field (in Cornes) becomes its sale price (2700, Building.OnServerSetBuildingItemPrice).
/// On the server, the static methods move the items between the player's save document and the building: its
/// Stock and its node in Game.worldDocument (&lt;buildingItem name qty equiped="0" sellPrice/&gt; children).
/// Only the building's owner may open it or move its items.
/// </summary>
public class UIBuilding : MonoBehaviour, IDropHandler {

    private const short SetItemPriceMsgType = 2700;

    public static UIBuilding instance;

    [Tooltip("Ligne d'un objet du bâtiment (UIBuildingItem)")]
    public GameObject itemPrefab;
    [Tooltip("Conteneur des objets du bâtiment")]
    public Transform itemsContainer;
    [Tooltip("Prix de vente (en Cornes) de l'objet choisi")]
    public InputField priceField;
    [Tooltip("Nom du bâtiment")]
    public Text titleText;

    private Building building;
    private UIBuildingItem selected;
    private List<UIBuildingItem> rows = new List<UIBuildingItem>();

    // Set at creation, so the handlers UIGame.Start registers find the panel even while it is hidden.
    UIBuilding() {
        instance = this;
    }

    void Start() {
        if (priceField) priceField.onEndEdit.AddListener(OnPriceEdited);
    }

    /// <summary>
    /// Shows the panel for the building and asks the server for its stock.
    /// </summary>
    public void Open(Building b) {
        building = b;
        ClearRows();
        if (titleText) titleText.text = b.title;
        if (priceField) priceField.text = "";
        gameObject.SetActive(true);
        NetworkHandler.instance.client.Send((short)MsgType.LoadBuildingItems, new AddItemsToBuildingMessage { building = b.netId });
    }

    /// <summary>
    /// Hides the panel.
    /// </summary>
    public void Close() {
        building = null;
        ClearRows();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Chooses the row whose price the price field shows and sets.
    /// </summary>
    public void Select(UIBuildingItem row) {
        selected = row;
        if (priceField) priceField.text = row.price.ToString();
    }

    /// <summary>
    /// Asks to take the whole row back into the player's inventory.
    /// </summary>
    public void Take(UIBuildingItem row) {
        if (!building) return;
        NetworkHandler.instance.client.Send((short)MsgType.RemoveBuildingItems, new RemoveItemsFromBuildingMessage {
            building = building.netId,
            items = new string[] { row.item.name },
            qties = new int[] { row.quantity }
        });
    }

    /// <summary>
    /// An item of the inventory dropped on the panel: ask how many to put in.
    /// </summary>
    public void OnDrop(PointerEventData eventData) {
        if (!building || eventData.pointerDrag == null) return;
        UIInventoryItem dragged = eventData.pointerDrag.GetComponent<UIInventoryItem>();
        if (!dragged) return;
        // Dropped here, not on the ground.
        UIInventoryItem.currentDrag = null;
        UIItemDropper.instance.SetDropper(eventData.position, dragged, OnItemDropped);
    }

    private void OnItemDropped() {
        UIItemDropper.instance.UnsetDropper();
        int qty = UIItemDropper.instance.GetDropperQuantity();
        if (qty <= 0 || !building) return;
        NetworkHandler.instance.client.Send((short)MsgType.AddBuildingItems, new AddItemsToBuildingMessage {
            building = building.netId,
            items = new string[] { UIItemDropper.instance.item.item.name },
            qties = new int[] { qty },
            prices = new int[] { -1 }
        });
    }

    private void OnPriceEdited(string text) {
        if (!building || !selected) return;
        int price;
        if (!int.TryParse(text, out price) || price < 0) {
            priceField.text = selected.price.ToString();
            return;
        }
        NetworkHandler.instance.client.Send(SetItemPriceMsgType, new BuildingItemSellMessage {
            building = building.netId,
            item = selected.item.name,
            sellPrice = price
        });
        selected.price = price;
        selected.Refresh();
    }

    // ---------------------------------------------------------------- client handlers

    /// <summary>
    /// Handler 2203: the building's whole stock.
    /// </summary>
    public void OnClientLoadBuildingItems(NetworkMessage netMsg) {
        AddItemsToBuildingMessage msg = netMsg.ReadMessage<AddItemsToBuildingMessage>();
        if (!IsOpenOn(msg.building)) return;
        ClearRows();
        for (int i = 0; i < msg.items.Length; i++) {
            NewRow(msg.items[i], i < msg.qties.Length ? msg.qties[i] : 0, i < msg.prices.Length ? msg.prices[i] : 0);
        }
    }

    /// <summary>
    /// Handler 2200: items the stock received.
    /// </summary>
    public void OnClientAddBuildingItems(NetworkMessage netMsg) {
        AddItemsToBuildingMessage msg = netMsg.ReadMessage<AddItemsToBuildingMessage>();
        if (!IsOpenOn(msg.building)) return;
        for (int i = 0; i < msg.items.Length; i++) {
            int qty = i < msg.qties.Length ? msg.qties[i] : 0;
            int price = i < msg.prices.Length ? msg.prices[i] : 0;
            UIBuildingItem row = FindRow(msg.items[i]);
            if (!row) {
                NewRow(msg.items[i], qty, price);
                continue;
            }
            row.quantity += qty;
            row.price = price;
            row.Refresh();
        }
    }

    /// <summary>
    /// Handler 2201: items taken from the stock.
    /// </summary>
    public void OnClientRemoveBuildingItems(NetworkMessage netMsg) {
        RemoveItemsFromBuildingMessage msg = netMsg.ReadMessage<RemoveItemsFromBuildingMessage>();
        if (!IsOpenOn(msg.building)) return;
        for (int i = 0; i < msg.items.Length; i++) {
            UIBuildingItem row = FindRow(msg.items[i]);
            if (!row) continue;
            row.quantity -= i < msg.qties.Length ? msg.qties[i] : 0;
            if (row.quantity > 0) {
                row.Refresh();
                continue;
            }
            rows.Remove(row);
            if (selected == row) selected = null;
            Destroy(row.gameObject);
        }
    }

    // ---------------------------------------------------------------- server

    /// <summary>
    /// Handler 2203: sends the owner the building's stock (items with a quantity, and their sale prices).
    /// </summary>
    public static void OnServerLoadBuildingItems(NetworkMessage netMsg) {
        AddItemsToBuildingMessage msg = netMsg.ReadMessage<AddItemsToBuildingMessage>();
        Building b = GetOwnedBuilding(netMsg.conn, msg.building);
        Stock stock = GetStock(b);
        if (!stock) return;

        List<string> names = new List<string>();
        List<int> qties = new List<int>();
        List<int> prices = new List<int>();
        for (int i = 0; i < stock.items.Length; i++) {
            if (!stock.items[i] || stock.quantities[i] <= 0) continue;
            names.Add(stock.items[i].name);
            qties.Add(stock.quantities[i]);
            prices.Add(SalePrice(stock, i));
        }
        NetworkServer.SendToClient(netMsg.conn.connectionId, (short)MsgType.LoadBuildingItems, new AddItemsToBuildingMessage {
            building = msg.building,
            items = names.ToArray(),
            qties = qties.ToArray(),
            prices = prices.ToArray()
        });
    }

    /// <summary>
    /// Moves items from the owner's inventory into the building: each item the player has enough of and the
    /// stock can carry (Stock.AddStock, weight limit) is added to the stock (a price of -1 keeps the stock's
    /// price), taken from the player (UIInventory.RemoveItemsFromPlayer) and written in the building's world
    /// node. Tells the client what the stock received (2200).
    /// </summary>
    public static void AddItemsToBuilding(NetworkConnection conn, AddItemsToBuildingMessage msg) {
        Building b = GetOwnedBuilding(conn, msg.building);
        Stock stock = GetStock(b);
        if (!stock || msg.items == null) return;
        Player player = GetPlayer(conn);

        List<string> names = new List<string>();
        List<int> qties = new List<int>();
        List<int> prices = new List<int>();
        for (int i = 0; i < msg.items.Length; i++) {
            int qty = msg.qties != null && i < msg.qties.Length ? msg.qties[i] : 0;
            if (qty <= 0 || string.IsNullOrEmpty(msg.items[i])) continue;
            Item item = Resources.Load<Item>("Items/" + msg.items[i]);
            if (!item || !UIInventory.ServerPlayerHasItem(conn.connectionId, item.name, qty)) continue;

            int price = msg.prices != null && i < msg.prices.Length ? msg.prices[i] : -1;
            if (!stock.AddStock(item, qty, price)) continue;

            UIInventory.RemoveItemsFromPlayer(conn, new RemoveItemsFromPlayerMessage {
                cid = player.cid,
                items = new string[] { item.name },
                qties = new int[] { qty }
            });

            int index = IndexOf(stock, item.name);
            WriteWorldNode(b, stock, index);
            names.Add(stock.items[index].name);
            qties.Add(qty);
            prices.Add(SalePrice(stock, index));
        }

        if (names.Count > 0) {
            NetworkServer.SendToClient(conn.connectionId, (short)MsgType.AddBuildingItems, new AddItemsToBuildingMessage {
                building = msg.building,
                items = names.ToArray(),
                qties = qties.ToArray(),
                prices = prices.ToArray()
            });
        }
    }

    /// <summary>
    /// Moves items from the building back to its owner: up to what the stock holds of each item, taken from the
    /// stock (Stock.RemoveStock), given to the player (UIInventory.AddItemsToPlayer) and written in the
    /// building's world node. Tells the client what was taken (2201).
    /// </summary>
    public static void RemoveItemsFromBuilding(NetworkConnection conn, RemoveItemsFromBuildingMessage msg) {
        Building b = GetOwnedBuilding(conn, msg.building);
        Stock stock = GetStock(b);
        if (!stock || msg.items == null) return;
        Player player = GetPlayer(conn);

        List<string> names = new List<string>();
        List<int> qties = new List<int>();
        for (int i = 0; i < msg.items.Length; i++) {
            int index = IndexOf(stock, msg.items[i]);
            if (index < 0) continue;
            int qty = Mathf.Min(msg.qties != null && i < msg.qties.Length ? msg.qties[i] : 0, stock.quantities[index]);
            Item item = stock.items[index];
            if (qty <= 0 || !stock.RemoveStock(item, qty)) continue;

            UIInventory.AddItemsToPlayer(conn, new AddItemsToPlayerMessage {
                cid = player.cid,
                items = new string[] { item.name },
                qties = new int[] { qty },
                equiped = new bool[] { false }
            });

            WriteWorldNode(b, stock, index);
            names.Add(item.name);
            qties.Add(qty);
        }

        if (names.Count > 0) {
            NetworkServer.SendToClient(conn.connectionId, (short)MsgType.RemoveBuildingItems, new RemoveItemsFromBuildingMessage {
                building = msg.building,
                items = names.ToArray(),
                qties = qties.ToArray()
            });
        }
    }

    // ---------------------------------------------------------------- helpers

    private bool IsOpenOn(NetworkInstanceId id) {
        return building && building.netId == id;
    }

    private void NewRow(string name, int qty, int price) {
        Item item = Resources.Load<Item>("Items/" + name);
        if (!item || qty <= 0) return;
        GameObject obj = Instantiate(itemPrefab, Vector3.zero, Quaternion.identity);
        obj.transform.SetParent(itemsContainer ? itemsContainer : transform, false);
        UIBuildingItem row = obj.GetComponent<UIBuildingItem>();
        if (!row) row = obj.AddComponent<UIBuildingItem>();
        row.item = item;
        row.quantity = qty;
        row.price = price;
        row.Refresh();
        rows.Add(row);
    }

    private UIBuildingItem FindRow(string name) {
        return rows.Find(r => r.item.name == name || r.item.title == name);
    }

    private void ClearRows() {
        foreach (UIBuildingItem row in rows) {
            if (row) Destroy(row.gameObject);
        }
        rows.Clear();
        selected = null;
    }

    private static Player GetPlayer(NetworkConnection conn) {
        if (conn == null || conn.playerControllers == null || conn.playerControllers.Count == 0) return null;
        GameObject obj = conn.playerControllers[0].gameObject;
        return obj ? obj.GetComponent<Player>() : null;
    }

    /// <summary>
    /// The building, if the connection's player owns it.
    /// </summary>
    private static Building GetOwnedBuilding(NetworkConnection conn, NetworkInstanceId id) {
        GameObject obj = NetworkServer.FindLocalObject(id);
        Building b = obj ? obj.GetComponent<Building>() : null;
        Player player = GetPlayer(conn);
        if (!b || !player || b.owner != player.cid.ToString()) return null;
        return b;
    }

    /// <summary>
    /// The building's stock, its arrays made whole (parallel, none null) so Stock can add and remove.
    /// </summary>
    private static Stock GetStock(Building b) {
        if (!b) return null;
        Stock stock = b.stock ? b.stock : b.GetComponent<Stock>();
        if (!stock) return null;
        if (stock.items == null) stock.items = new Item[0];
        if (stock.buyableItems == null) stock.buyableItems = new Item[0];
        int n = stock.items.Length;
        if (stock.quantities == null || stock.quantities.Length < n) {
            int[] quantities = new int[n];
            if (stock.quantities != null) System.Array.Copy(stock.quantities, quantities, stock.quantities.Length);
            stock.quantities = quantities;
        }
        if (stock.prices == null || stock.prices.Length < n) {
            int[] prices = new int[n];
            for (int i = 0; i < n; i++) prices[i] = stock.prices != null && i < stock.prices.Length ? stock.prices[i] : -1;
            stock.prices = prices;
        }
        return stock;
    }

    private static int IndexOf(Stock stock, string item) {
        for (int i = 0; i < stock.items.Length; i++) {
            if (stock.items[i] && (stock.items[i].name == item || stock.items[i].title == item)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Sale price of the stock's item at index: its own price, or the item's price if it has none (-1).
    /// </summary>
    private static int SalePrice(Stock stock, int index) {
        return stock.prices[index] >= 0 ? stock.prices[index] : stock.items[index].GetRawPrice();
    }

    /// <summary>
    /// Writes the quantity and price the stock has of the item at index into the building's world node
    /// (its &lt;item&gt; or &lt;buildingItem&gt; child with equiped="0", made if missing with an empty id, none being
    /// stored yet; kept at quantity 0 so World.SaveWorld still finds its id).
    /// </summary>
    private static void WriteWorldNode(Building b, Stock stock, int index) {
        if (Game.worldDocument == null || index < 0) return;
        XmlNode buildingNode = Building.GetBuildingNode(b);
        if (buildingNode == null) return;

        Item item = stock.items[index];
        XmlElement entry = null;
        foreach (XmlNode child in buildingNode.ChildNodes) {
            XmlElement e = child as XmlElement;
            if (e != null && e.GetAttribute("equiped") == "0" && (e.GetAttribute("name") == item.name || e.GetAttribute("name") == item.title)) {
                entry = e;
                break;
            }
        }

        if (entry == null) {
            if (stock.quantities[index] <= 0) return;
            entry = buildingNode.OwnerDocument.CreateElement("buildingItem");
            entry.SetAttribute("id", "");
            entry.SetAttribute("name", item.name);
            entry.SetAttribute("equiped", "0");
            buildingNode.AppendChild(entry);
        }
        entry.SetAttribute("qty", stock.quantities[index].ToString());
        entry.SetAttribute("sellPrice", stock.prices[index].ToString());
    }
}
