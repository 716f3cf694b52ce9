/*
 * Handles buying and selling between a player and a Stock. The client opens a stock with Open,
 * which registers interest under id 2100 and gets the contents back in OnRefreshed. Buy and Sell
 * send BuyItemMessage under 2010 or SellItemMessage under 2011. The server handlers check the
 * stock, the player's money or items and the Commerce skill, move items and currency, and echo the
 * message back with res set to 1 on success. OnBuy then requests the stock again, OnSell rebuilds
 * the sell list from the inventory, and Close stops listening with id 2101.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections;
using System.Xml;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

/// <summary>
/// Request and reply for a purchase: the server sets res to 0 on failure and 1 on success.
/// </summary>
public class BuyItemMessage : MessageBase {
    public string stockId;
    public string item;
    public int qty;
    public int res;
    public BuyItemMessage(){

    }

    /// <summary>
    /// The field order here must match Deserialize. qty and res travel as packed unsigned integers
    /// and are cast back to int on read.
    /// </summary>
    public override void Serialize(NetworkWriter writer){
        writer.Write(stockId);
        writer.Write(item);
        writer.WritePackedUInt32((uint)qty);
        writer.WritePackedUInt32((uint)res);
    }

    public override void Deserialize(NetworkReader reader){
        stockId = reader.ReadString();
        item = reader.ReadString();
        qty = (int)reader.ReadPackedUInt32();
        res = (int)reader.ReadPackedUInt32();
    }
}

/// <summary>
/// Same wire layout as BuyItemMessage, used with id 2011.
/// </summary>
public class SellItemMessage : MessageBase {
    public string stockId;
    public string item;
    public int qty;
    public int res;
    public SellItemMessage(){

    }

    public override void Serialize(NetworkWriter writer){
        writer.Write(stockId);
        writer.Write(item);
        writer.WritePackedUInt32((uint)qty);
        writer.WritePackedUInt32((uint)res);
    }

    public override void Deserialize(NetworkReader reader){
        stockId = reader.ReadString();
        item = reader.ReadString();
        qty = (int)reader.ReadPackedUInt32();
        res = (int)reader.ReadPackedUInt32();
    }
}
public class UITrade : MonoBehaviour {

    public static UITrade instance;
    public GameObject tradeItemPrefab;
    public GameObject stockContainer;
    private Stock stock;
    public GameObject btnSell;

    UITrade(){
        instance = this;
    }
    /// <summary>
    /// Looks for the first Stock in the active scene with the requested stockId, prices the order,
    /// and replies once under id 2010. If no stock matches, no reply is sent.
    /// </summary>
    public static void OnServerBuyItem(NetworkMessage netMsg){
        BuyItemMessage stockMessage = netMsg.ReadMessage<BuyItemMessage>();
        stockMessage.res = 0;
        Scene scene = SceneManager.GetActiveScene();
        foreach (GameObject go in scene.GetRootGameObjects ()) {
            foreach (Stock st in go.GetComponentsInChildren<Stock>()) {
                if (st.stockId == stockMessage.stockId) {
                    Item referencedItem = Resources.Load<Item> ("Items/" + stockMessage.item);
                    if(referencedItem != null){
                        Player p = netMsg.conn.playerControllers[0].gameObject.GetComponent<Player>();                                                                   
                        UseSkillMessage skillMessage = new UseSkillMessage{ user = p.netId, target = p.netId, title = "Commerce"};
                        Skill s = UISkill.ServerGetSkill(skillMessage.title,skillMessage.user);
                        if(!s){
                            // A player without the Commerce skill is given it first, so s is set
                            // before its level is read.
                            UISkill.ServerAddSkillToPlayer(netMsg.conn, skillMessage.title);
                            s = UISkill.ServerGetSkill(skillMessage.title,skillMessage.user);
                        }
                        // The discount is the natural log of the skill level divided by four:
                        // level 1 gives 0, level 2 about 0.17, and level 55 about 1.
                        float discount = Mathf.Log(s.level)/4; 
                        Building b = st.GetComponent<Building>();
                        int cost = -1;
                        if (b) {
                            // Stocks on a Building use the stock's own price for the item, with no
                            // skill discount.
                            cost = st.GetPrice(referencedItem, true) * stockMessage.qty;
                        }else{
                            // Worked case: raw price 100, quantity 3, level 2 gives 300 minus
                            // (int)(0.173*300), which is 300 - 51 = 249, then scaled by
                            // tradeBuyRate.
                            cost = referencedItem.GetRawPrice()*stockMessage.qty  - (int)(discount*referencedItem.GetRawPrice()*stockMessage.qty);
                            cost = (int)(cost*st.tradeBuyRate);
                        }                        
                        // Money is checked first, then quantity and stock. Items leave the stock
                        // only when RemoveStock succeeds, and only then does any currency move.
                        if(p.money  >= cost){
                            if(stockMessage.qty > 0){
                                if(st.RemoveStock(referencedItem, stockMessage.qty)){
                                    // Item.GetPrice splits the cost into three amounts that line
                                    // up with the three currency item names used below.
                                    int[] prices = Item.GetPrice(cost);
                                    if (b) {       
                                        uint cid = System.Convert.ToUInt32(b.owner);
                                        // The building owner's saved money is credited through
                                        // this callback, which is passed to LoadPlayer. When
                                        // LoadPlayer returns non-null, every connected Player with
                                        // that cid also gets the currency as items.
                                        UnityAction method = () => World.instance.StartCoroutine(SavePlayerMoney(cid, cost));
                                        if(World.instance.LoadPlayer(cid, method) != null){
                                            foreach (GameObject o in GameObject.FindGameObjectsWithTag("Player")) {
                                                Player owner = o.GetComponent<Player>();
                                                if (owner && owner.cid == cid) UIInventory.AddItemsToPlayer(owner.connectionToClient, new AddItemsToPlayerMessage{cid = cid, items = new string[] { "Cornes", "Lumines", "Cranes" }, qties = prices});
                                            }
                                        }
                                    }
                                    RemoveItemsFromPlayerMessage removeMessage = new RemoveItemsFromPlayerMessage{cid = p.cid, items = new string[] { "Cornes", "Lumines", "Cranes" }, qties = prices };
                                    UIInventory.RemoveItemsFromPlayer (netMsg.conn, removeMessage);
                                    AddItemsToPlayerMessage addMessage = new AddItemsToPlayerMessage{cid = p.cid, items = new string[]{stockMessage.item}, qties = new int[]{stockMessage.qty}, equiped = new bool[] { false }};
                                    UIInventory.AddItemsToPlayer (netMsg.conn, addMessage);   
                                    stockMessage.res = 1;                     
                                    // The skill is used only after a completed purchase.
                                    UISkill.ServerUseSkill(skillMessage,s);
                                }
                            }                            
                        }
                    }
                    NetworkServer.SendToClient(netMsg.conn.connectionId, 2010, stockMessage);
                    return;
                }
            }
        }

    }


    /// <summary>
    /// Adds cost to the money attribute of the character element whose id matches characterId, in
    /// each pending XML in playersToSave. All the work happens before the single yield, in the
    /// coroutine's first step.
    /// </summary>
    public static IEnumerator SavePlayerMoney(uint characterId, int cost){
        foreach(XmlDocument xml in World.instance.playersToSave){
            XmlNode ch = xml.GetElementsByTagName("character") [0];
            if(ch.Attributes["id"].Value == characterId.ToString()){
                ch.Attributes["money"].Value = (System.Convert.ToInt32(ch.Attributes["money"].Value) + cost).ToString();
            }
        }
        yield return null;
    }

    /// <summary>
    /// Unlike the buy handler, this keeps scanning every stock and always replies under id 2011,
    /// with res 0 when no stock has that id.
    /// </summary>
    public static void OnServerSellItem(NetworkMessage netMsg){
        SellItemMessage stockMessage = netMsg.ReadMessage<SellItemMessage>();
        stockMessage.res = 0;
        Scene scene = SceneManager.GetActiveScene();
        foreach (GameObject go in scene.GetRootGameObjects ()) {
            foreach (Stock st in go.GetComponentsInChildren<Stock>()) {
                if (st.stockId == stockMessage.stockId) {
                    GameObject co = (GameObject)Resources.Load ("Items/" + stockMessage.item);
                    if (co) {                    
                        Item referencedItem = co.GetComponent<Item> ();
                        if (referencedItem != null) {
                            Player p = netMsg.conn.playerControllers[0].gameObject.GetComponent<Player>();                                                                   
                            UseSkillMessage skillMessage = new UseSkillMessage{ user = p.netId, target = p.netId, title = "Commerce"};
                            Skill s = UISkill.ServerGetSkill(skillMessage.title,skillMessage.user);
                            if(!s){
                                UISkill.ServerAddSkillToPlayer(netMsg.conn, skillMessage.title);
                                s = UISkill.ServerGetSkill(skillMessage.title,skillMessage.user);
                            }
                            float discount = Mathf.Log(s.level)/4; 
                            int worth;

                            // The sell value adds the skill discount instead of subtracting it:
                            // raw 100, quantity 3 and level 2 give 300 + 51 = 351 before
                            // tradeSellRate.
                            worth = referencedItem.GetRawPrice()*stockMessage.qty+(int) (discount*referencedItem.GetRawPrice()*stockMessage.qty);
                            // The checks short-circuit in order, so AddStock only runs once the
                            // player is known to hold the quantity.
                            if(stockMessage.qty > 0 && UIInventory.ServerPlayerHasItem(netMsg.conn.connectionId, referencedItem.name, stockMessage.qty) && st.AddStock(referencedItem, stockMessage.qty)){
                                worth = (int)(worth * st.tradeSellRate);
                                RemoveItemsFromPlayerMessage removeMessage = new RemoveItemsFromPlayerMessage{cid = p.cid, items = new string[]{stockMessage.item}, qties = new int[]{stockMessage.qty}, allowEquiped = true};
                                UIInventory.RemoveItemsFromPlayer (netMsg.conn, removeMessage);
                                AddItemsToPlayerMessage addMessage = new AddItemsToPlayerMessage{cid = p.cid, items = new string[]{"Cornes", "Lumines", "Cranes"}, qties = Item.GetPrice(worth)};
                                UIInventory.AddItemsToPlayer (netMsg.conn, addMessage);    
                                stockMessage.res = 1;                         
                                UISkill.ServerUseSkill(skillMessage,s);
                            }
                        }
                    }
                }
            }
        }
        NetworkServer.SendToClient(netMsg.conn.connectionId, 2011, stockMessage);
    }
    /// <summary>
    /// Sends the listen request again; the stock contents come back through OnRefreshed.
    /// </summary>
    public void ShowBuyingPanel () {             
        ListenStockMessage message = new ListenStockMessage { stockId = stock.stockId };
        NetworkHandler.instance.client.Send (2100, message);
    }

    /// <summary>
    /// Lists the player's inventory with a per-unit sell price: the raw price plus the Commerce
    /// discount share, times tradeSellRate. For example, raw 40 at level 2 gives 40 + 6 = 46 before
    /// the rate.
    /// </summary>
    public void ShowSellingPanel () {
        foreach (Transform child in stockContainer.transform) {
           Destroy(child.gameObject);  
        }

        foreach (UIInventoryItem inventoryItem in UIInventory.instance.GetUIInventoryItems()) {
            GameObject prefab = Instantiate (tradeItemPrefab, Vector3.zero, Quaternion.identity);
            prefab.transform.SetParent (stockContainer.transform, false);
            UITradeItem tradeItem = prefab.GetComponent<UITradeItem>();
            int price = inventoryItem.item.GetRawPrice() + (int)(GetItemDiscount(inventoryItem.item)*inventoryItem.item.GetRawPrice());
            price = (int)(price * stock.tradeSellRate);
            tradeItem.Init(inventoryItem.item, inventoryItem.quantity, price, true);
        }
    }

    /// <summary>
    /// Uses the local player's Commerce skill with the same log-over-four curve as the server;
    /// without the skill the discount is 0.
    /// </summary>
    public float GetItemDiscount(Item it){
        float discount = 0;
            Skill s = UISkill.instance.GetSkill("Commerce");
            if(s){
                discount = Mathf.Log(s.level)/4; 
            }
        return discount;
    }

    /// <summary>
    /// stock must be set here before any refresh or trade call, since those methods read it. The
    /// sell flag shows or hides the sell button.
    /// </summary>
    public void Open (Stock s, bool sell = true) {
        btnSell.gameObject.SetActive(sell);
        stock = s;
        ListenStockMessage message = new ListenStockMessage { stockId = stock.stockId };
        NetworkHandler.instance.client.Send (2100, message);
    }

    /// <summary>
    /// The stop-listening message is sent only when a stock was opened.
    /// </summary>
    public void Close () {
        gameObject.SetActive (false);
        if(stock){
            DontListenStockAnymoreMessage message = new DontListenStockAnymoreMessage ();
            message.stockId = stock.stockId;
            NetworkHandler.instance.client.Send (2101, message);
        }    
    }

    public void OnRefreshed (NetworkMessage netMsg) {
        ListenStockMessage message = netMsg.ReadMessage<ListenStockMessage> ();  

        foreach (Transform child in stockContainer.transform) {
           Destroy(child.gameObject);  
        }
        int curItemPos = 0;
        List<Item> itemsList = new List<Item>();
        // Items missing under Resources are stored as null, which keeps itemsList aligned with the
        // quantity and price arrays from the message.
        foreach(string item in message.items){
            Item referencedItem = Resources.Load<Item> ("Items/" + item);
            itemsList.Add(referencedItem);
        }
        stock.items = itemsList.ToArray();
        stock.quantities = message.qties;
        stock.prices = message.prices;
        foreach (string i in message.items) {
            Debug.Log(i);
            // curItemPos advances on every path so qties stays indexed by the same position as
            // items. Entries with no quantity get no row.
            if (message.qties[curItemPos] <= 0) {
                curItemPos++;
                continue;    
            }
            GameObject co = (GameObject)Resources.Load ("Items/" + i);
            if (co) {
                Item referencedItem = co.GetComponent<Item> ();
                GameObject prefab = Instantiate (tradeItemPrefab, Vector3.zero, Quaternion.identity);
                prefab.transform.SetParent (stockContainer.transform, false);
                UITradeItem tradeItem = prefab.GetComponent<UITradeItem>();
                Building b = stock.GetComponent<Building>();
                int price = -1;
                if (b) {
                    price = stock.GetPrice(referencedItem, true);
                }else{
                    // Same per-unit pricing as the server's buy handler.
                    price = referencedItem.GetRawPrice()  - (int)(referencedItem.GetRawPrice()*GetItemDiscount(referencedItem));
                    price = (int)(price*stock.tradeBuyRate);
                }
                tradeItem.Init(referencedItem, message.qties[curItemPos], price);
            }
            curItemPos++;
        }
        // The panel becomes visible only after the first refresh, not in Open.
        this.gameObject.SetActive (true);
    }

    public void Buy (UITradeItem tradeItem) {
        int qty = 0;
        try{
            // Text that does not parse leaves qty at 0, which the check below rejects, along with
            // anything above maxQty.
            qty = System.Convert.ToInt32(tradeItem.itemQty.text);
        }catch{

        }
        if (qty <= tradeItem.maxQty && qty > 0) {
            BuyItemMessage message = new BuyItemMessage { stockId = stock.stockId, item = tradeItem.item.name, qty = qty};
            NetworkHandler.instance.client.Send (2010, message);
        }
    }

    public void Sell (UITradeItem tradeItem) {
        int qty = 0;
        try{
            qty = System.Convert.ToInt32(tradeItem.itemQty.text);
        }catch{

        }        
        if (qty <= tradeItem.maxQty && qty > 0) {
            SellItemMessage message = new SellItemMessage { stockId = stock.stockId, item = tradeItem.item.name, qty = qty};
            NetworkHandler.instance.client.Send (2011, message);
            Debug.Log("send msg");
        }
    }
    /// <summary>
    /// On success, the sell list is rebuilt from the current inventory.
    /// </summary>
    public void OnSell (NetworkMessage netMsg) {
        SellItemMessage message = netMsg.ReadMessage<SellItemMessage>();
        Debug.Log(message.res);
        if (message.res==1) {
            ShowSellingPanel();
        }
    }

    /// <summary>
    /// On success, the buy list is refreshed by asking the server for the stock again.
    /// </summary>
    public void OnBuy (NetworkMessage netMsg) {
        BuyItemMessage message = netMsg.ReadMessage<BuyItemMessage>();
        if (message.res==1) {
            ShowBuyingPanel();
        }
    }
}
