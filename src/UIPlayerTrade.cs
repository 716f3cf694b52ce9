/*
 * Runs a two-player trade window whose whole state is one PlayerTradeMessage that is sent back and
 * forth. Each client edits only its own side through AddItem, Trade or CloseClients and sends the
 * full message. The server's OnServerPlayersTrade relays it to both players. When both finished
 * flags are set, and each side still holds what it offers, the server also moves the items first.
 * On each client, OnClientPlayersTrade opens the window on first contact, closes it when the trade
 * ends, and otherwise copies the message into tradeMsg and redraws both stock panels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class UIPlayerTrade : MonoBehaviour, IDropHandler {
    public static UIPlayerTrade instance;

    public InputField playerCornesField;
    public InputField playerLuminesField;
    public InputField playerCranesField;
    public Text playerCornes;
    public Text playerLumines;
    public Text playerCranes;

    public GameObject playerTradeItemPrefab;

    public GameObject playerStock;
    public GameObject otherPlayerStock;

    public Button tradeBtn;

    /// <summary>
    /// Local copy of the trade; null while no window is open, and every client action mutates and
    /// resends it, so Open must run first.
    /// </summary>
    PlayerTradeMessage tradeMsg;

    UIPlayerTrade() {
        instance = this;
    }
    
    /// <summary>
    /// Server side: only a connection belonging to one of the two named players is accepted, and
    /// anything that fails a check is dropped without a reply.
    /// </summary>
    public static void OnServerPlayersTrade(NetworkMessage netMsg) {
        PlayerTradeMessage msg = netMsg.ReadMessage<PlayerTradeMessage>();

        GameObject playerObj = NetworkServer.FindLocalObject(msg.player);
        GameObject otherPlayerObj = NetworkServer.FindLocalObject(msg.otherPlayer);

        // Either netId may refer to an object that no longer exists on the server, such as a
        // player who disconnected.
        if(playerObj == null || otherPlayerObj == null) return;

        Player player = playerObj.GetComponent<Player>();
        Player otherPlayer = otherPlayerObj.GetComponent<Player>();

        if(player == null || otherPlayer == null) return;
        if(netMsg.conn != player.connectionToClient && netMsg.conn != otherPlayer.connectionToClient) return;

        // Check if both players finished the trade
        if(msg.firstPlayerFinished && msg.secondPlayerFinished ) {
            // Both offers are rechecked against server inventories at completion, since the
            // quantities come from clients; a failed check returns before the relay, so neither
            // window closes.
            if(!HoldsOffer(player, msg.playerItems, msg.playerQties) || !HoldsOffer(otherPlayer, msg.otherPlayerItems, msg.otherPlayerQties)) return;
            // Add / Remove the items
            RemoveItemsFromPlayerMessage removeMsgPlayer = new RemoveItemsFromPlayerMessage { items = msg.playerItems, qties = msg.playerQties };
            // Each player loses their own offer and receives the other's: player gives playerItems
            // and gets otherPlayerItems, and the reverse for otherPlayer.
            UIInventory.RemoveItemsFromPlayer(player.connectionToClient, removeMsgPlayer);

            AddItemsToPlayerMessage addMsgPlayer = new AddItemsToPlayerMessage { items = msg.otherPlayerItems, equiped = null, qties = msg.otherPlayerQties };
            UIInventory.AddItemsToPlayer(player.connectionToClient, addMsgPlayer);


            RemoveItemsFromPlayerMessage removeMsgOtherPlayer = new RemoveItemsFromPlayerMessage { items = msg.otherPlayerItems, qties = msg.otherPlayerQties };
            UIInventory.RemoveItemsFromPlayer(otherPlayer.connectionToClient, removeMsgOtherPlayer);

            AddItemsToPlayerMessage addMsgOtherPlayer = new AddItemsToPlayerMessage { items = msg.playerItems, equiped = null, qties = msg.playerQties };
            UIInventory.AddItemsToPlayer(otherPlayer.connectionToClient, addMsgOtherPlayer);
        }

        // Send trade message to both clients
        NetworkServer.SendToClient(player.connectionToClient.connectionId, (short)CustomMsgType.PlayersTrade, msg);
        // Both clients get the same message even when nothing moved, so each window mirrors the
        // latest offer and finished flags.
        NetworkServer.SendToClient(otherPlayer.connectionToClient.connectionId, (short)CustomMsgType.PlayersTrade, msg);
    }

    // Whether the player holds all he offers
    static bool HoldsOffer(Player p, string[] items, int[] qties) {
        // A null items array counts as offering nothing; qties is read at the same index, so it
        // must be at least as long as items, and a negative amount fails the check.
        for(int i = 0; items != null && i < items.Length; i++) {
            if(qties[i] < 0 || !UIInventory.ServerPlayerHasItem(p.connectionToClient.connectionId, items[i], qties[i])) return false;
        }
        return true;
    }

    public void Trade() {
        // The initiator (tradeMsg.player) owns firstPlayerFinished and the other side owns
        // secondPlayerFinished; the server moves items only once both are true.
        if(tradeMsg.player == Player.current.netId) {
            tradeMsg.firstPlayerFinished = true;
        } else {
            tradeMsg.secondPlayerFinished = true;
        }

        NetworkHandler.instance.client.Send((short)CustomMsgType.PlayersTrade, tradeMsg);
    }

    public void Open(Player otherPlayer, PlayerTradeMessage msg = null) {

        instance.gameObject.SetActive(true);

        // A null msg means the local player starts the trade: an empty offer naming self as player
        // is sent, and the server relays it to the target so their window opens.
        if(msg == null) {
            // Send to server to start a trade session
            tradeMsg = new PlayerTradeMessage {
                player = Player.current.netId,
                otherPlayer = otherPlayer.netId,

                firstPlayerFinished = false,
                secondPlayerFinished = false,

                playerItems = new string[0],
                otherPlayerItems = new string[0],

                playerQties = new int[0],
                otherPlayerQties = new int[0],

                closed = false
            };

            NetworkHandler.instance.client.Send((short)CustomMsgType.PlayersTrade, tradeMsg);

        } else {
            // Used by the receiving side, which already built its own message mirroring the
            // initiator.
            tradeMsg = msg;
        }
    }

    public void CloseClients() {
        // Sent through the server so both windows see closed and call Close; the local window
        // closes only when that relay comes back.
        tradeMsg.closed = true;
        NetworkHandler.instance.client.Send((short)CustomMsgType.PlayersTrade, tradeMsg);
    }

    public void Close() {
        instance.gameObject.SetActive(false);
        // Clearing tradeMsg lets the next incoming message start a new session.
        tradeMsg = null;
    }
    
    public void OnClientPlayersTrade(NetworkMessage netMsg) {
        PlayerTradeMessage msg = netMsg.ReadMessage<PlayerTradeMessage>();
        
        // First contact: this client has no session and is the named target, so it opens the
        // window with a fresh message keeping the sender as player; if the sender's object isn't
        // found locally, the message is ignored.
        if(tradeMsg == null && msg.otherPlayer == Player.current.netId) {
            GameObject playerGON = ClientScene.FindLocalObject(msg.player);
            
            if(playerGON) {
                PlayerTradeMessage tradeMessage = new PlayerTradeMessage {
                    player = msg.player,
                    otherPlayer = Player.current.netId,

                    firstPlayerFinished = false,
                    secondPlayerFinished = false,

                    playerItems = new string[0],
                    otherPlayerItems = new string[0],

                    playerQties = new int[0],
                    otherPlayerQties = new int[0],

                    closed = false
                };

                Open(playerGON.GetComponent<Player>(), tradeMessage);
            }

            return;
        }

        // If the trade was closed or finished, close the window
        if(msg.closed || (msg.firstPlayerFinished && msg.secondPlayerFinished)) {
            // Completion closes the window on both clients; items were already moved by the server
            // before this relay.
            Close();
            return;
        }

        // Update local info
        tradeMsg.firstPlayerFinished = msg.firstPlayerFinished;
        tradeMsg.secondPlayerFinished = msg.secondPlayerFinished;

        tradeMsg.playerItems = msg.playerItems;
        tradeMsg.otherPlayerItems = msg.otherPlayerItems;

        tradeMsg.playerQties = msg.playerQties;
        tradeMsg.otherPlayerQties = msg.otherPlayerQties;

        // Update displayed info
        if(msg.player == Player.current.netId) {
            // The local player's side always goes to playerStock: here it is the player arrays,
            // otherwise the otherPlayer arrays.
            ShowPlayerStock(msg.playerItems, msg.playerQties);
            ShowOtherPlayerStock(msg.otherPlayerItems, msg.otherPlayerQties);

        } else {

            ShowPlayerStock(msg.otherPlayerItems, msg.otherPlayerQties);
            ShowOtherPlayerStock(msg.playerItems, msg.playerQties);
        }
    }

    void ShowPlayerStock(string[] items, int[] qties) {
        
        // Clean UI
        for(int i = playerStock.transform.childCount - 1; i >= 0; i--)
        {
            // Children are destroyed from the last index down because DestroyImmediate removes
            // each one at once, which shifts the later indices.
            GameObject.DestroyImmediate(playerStock.transform.GetChild(i).gameObject);
        }
        
        // index walks qties in step with items, including skipped entries, so amounts stay
        // aligned; e.g. items {"Cornes","Sword"} with qties {5,1} skips Cornes, moves index to 1
        // and shows Sword x1.
        int index = 0;

        foreach(string itemStr in items) {

            // Currency entries get no item tile here; the local amounts stay visible in the input
            // fields that SetMoney writes.
            if(itemStr.Equals("Cornes") || itemStr.Equals("Lumines") || itemStr.Equals("Cranes")) {
                index++;
                continue;
            }

            Item item = Resources.Load<Item>("Items/" + itemStr);

            GameObject playerTradeItemGON = GameObject.Instantiate(playerTradeItemPrefab, Vector3.zero, Quaternion.identity);
            playerTradeItemGON.transform.SetParent(playerStock.transform, false);

            UIPlayerTradeItem playerTradeItem = playerTradeItemGON.GetComponent<UIPlayerTradeItem>();

            playerTradeItem.item = item;
            // Item comes from Resources at "Items/" plus the name; the tile shows the amount from
            // the parallel array.
            playerTradeItem.qty = qties[index];
            playerTradeItem.Init();

            index++;
        }
    }
    
    void ShowOtherPlayerStock(string[] items, int[] qties) {
        
        // Clean UI
        for(int i = otherPlayerStock.transform.childCount - 1; i >= 0; i--)
        {
            GameObject.DestroyImmediate(otherPlayerStock.transform.GetChild(i).gameObject);
        }
        
        int index = 0;

        foreach(string itemStr in items) {

            // In the other player's panel, currency entries write their amounts to the
            // playerCornes, playerLumines and playerCranes labels instead of creating tiles.
            if(itemStr.Equals("Cornes")) {
                playerCornes.text = qties[index].ToString();
            } else if(itemStr.Equals("Lumines")) {
                playerLumines.text = qties[index].ToString();
            } else if(itemStr.Equals("Cranes")) {
                playerCranes.text = qties[index].ToString();
            } else {

                Item item = Resources.Load<Item>("Items/" + itemStr);

                GameObject playerTradeItemGON = GameObject.Instantiate(playerTradeItemPrefab, Vector3.zero, Quaternion.identity);
                playerTradeItemGON.transform.SetParent(otherPlayerStock.transform, false);

                UIPlayerTradeItem playerTradeItem = playerTradeItemGON.GetComponent<UIPlayerTradeItem>();

                playerTradeItem.item = item;
                playerTradeItem.qty = qties[index];
                playerTradeItem.Init();
            }

            index++;
        }
    }

    public void SetMoney() {
        // Unparsed slots stay at the int default 0, so an empty field counts as 0, and a
        // non-numeric one is reset to 0 by the catch blocks.
        int[] inputs = new int[3];

        // Get Values from UI
        if(!string.IsNullOrEmpty(playerCornesField.text)) {
            try {
                inputs[0] = Convert.ToInt32(playerCornesField.text);
            } catch {
                inputs[0] = 0;
            }
        }

        if(!string.IsNullOrEmpty(playerLuminesField.text)) {
            try {
                inputs[1] = Convert.ToInt32(playerLuminesField.text);
            } catch {
                inputs[1] = 0;
            }
        }

        if(!string.IsNullOrEmpty(playerCranesField.text)) {
            try {
                inputs[2] = Convert.ToInt32(playerCranesField.text);
            } catch {
                inputs[2] = 0;
            }
        }

        // Check money
        if(Item.GetRawPrice(inputs) > Player.current.money) {
            // Give max how player can
            inputs = Item.GetPrice(Player.current.money);
        }

        // Cap the value to 99
        if(inputs[0] > 99) {
            // The 99 cap is applied to the Cornes and Lumines slots after the money check; Cranes
            // keeps the value it has.
            inputs[0] = 99;
        }

        if(inputs[1] > 99) {
            inputs[1] = 99;
        }

        // Show the values kept, so an empty or non-numeric field reads 0
        playerCornesField.text = inputs[0].ToString();
        // Writing the kept values back also makes each field hold plain integer text for the Add*
        // methods to parse.
        playerLuminesField.text = inputs[1].ToString();
        playerCranesField.text = inputs[2].ToString();
    }

    public void AddCornes(string qtyStr) {
        // SetMoney runs first so the field holds a checked integer string; eraseQty replaces any
        // earlier amount instead of adding to it, e.g. typing 5 then 7 offers 7, not 12.
        SetMoney();

        AddItem("Cornes", Convert.ToInt32(playerCornesField.text), true);
    }

    public void AddLumines(string qtyStr) {
        SetMoney();

        AddItem("Lumines", Convert.ToInt32(playerLuminesField.text), true);
    }

    public void AddCranes(string qtyStr) {
        SetMoney();

        AddItem("Cranes", Convert.ToInt32(playerCranesField.text), true);
    }

    public void OnDrop(PointerEventData eventData) {
        // Only drags that come from an inventory item start a trade entry; other drops are
        // ignored.
        if(eventData.pointerDrag != null) {
            UIInventoryItem draggedItem = eventData.pointerDrag.GetComponent<UIInventoryItem>();
            
            if(draggedItem) {
                // A quantity picker opens at the drop point and calls OnItemDropped when
                // confirmed; clearing currentDrag ends the inventory drag.
                UIItemDropper.instance.SetDropper(eventData.position, draggedItem, OnItemDropped);
                UIInventoryItem.currentDrag = null;
            }
        }
    }

    public void OnItemDropped() {
        UIItemDropper.instance.UnsetDropper();
        
        // A zero or negative choice adds nothing; otherwise the amount adds to any quantity
        // already offered under that item's title.
        int qty = UIItemDropper.instance.GetDropperQuantity();
        
        if(qty <= 0) return;
        AddItem(UIItemDropper.instance.item.item.title, qty);
    }

    public void AddItem(string item, int quantity, bool eraseQty = false) {
        string[] playerItemsNow;
        int[] playerQtiesNow;

        // The local player edits only their own side: the player arrays if they started the trade,
        // the otherPlayer arrays otherwise.
        if(tradeMsg.player == Player.current.netId) {
            playerItemsNow = tradeMsg.playerItems;
            playerQtiesNow = tradeMsg.playerQties;
        } else {
            playerItemsNow = tradeMsg.otherPlayerItems;
            playerQtiesNow = tradeMsg.otherPlayerQties;
        }

        // The arrays are copied into lists, edited, and then stored back as new arrays.
        List<string> itemsList = new List<string>(playerItemsNow);
        List<int> qtiesList = new List<int>(playerQtiesNow);

        // Search to index of item
        int index = itemsList.IndexOf(item);
        // Matching is by exact name; e.g. offering {"Sword"} x1, AddItem("Sword", 2) gives x3,
        // while a new name is appended with its quantity.
        if(index >= 0) {

            if(eraseQty) {
                qtiesList[index] = quantity;
            } else {
                qtiesList[index] += quantity;
            }
        
        // Or add it
        } else {
            itemsList.Add(item);
            qtiesList.Add(quantity);
        }

        // Change lists
        if(tradeMsg.player == Player.current.netId) {
            tradeMsg.playerItems = itemsList.ToArray();
            tradeMsg.playerQties = qtiesList.ToArray();

            // Any change to an offer clears both finished flags, so both players must confirm the
            // new terms again before the server moves anything.
            tradeMsg.firstPlayerFinished = false;
            tradeMsg.secondPlayerFinished = false;
        } else {
            tradeMsg.otherPlayerItems = itemsList.ToArray();
            tradeMsg.otherPlayerQties = qtiesList.ToArray();

            tradeMsg.secondPlayerFinished = false;
            tradeMsg.firstPlayerFinished = false;
        }

        NetworkHandler.instance.client.Send((short)CustomMsgType.PlayersTrade, tradeMsg);
    }
}
