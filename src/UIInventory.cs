using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

/// <summary>
/// The player's inventory.
/// On the server, the static methods keep each character's items in its save document
/// (Game.players[connectionId]): one &lt;item name qty equiped&gt; node per stack, under &lt;items&gt;, whose
/// &lt;variable name value/&gt; children are the item's variables ("usages", "filledWith"...). Every change is
/// sent to the owner's client, which applies the same rules to its panel.
/// On the client, the panel keeps one UIInventoryItem per stack, in the order of the nodes in the document,
/// and shows the money and the weight.
/// Offsets: the stacks of one item are counted worn ones first, then the others, each in document order.
/// </summary>
public class UIInventory : MonoBehaviour {

    public static UIInventory instance;

    [Tooltip("Objet de l'inventaire (UIInventoryItem, Image de l'icône, enfant Text pour la quantité)")]
    public GameObject itemPrefab;
    [Tooltip("Conteneur des objets de l'inventaire")]
    public Transform itemsContainer;
    [Tooltip("Argent : Cornes")]
    public Text cornesText;
    [Tooltip("Argent : Lumines")]
    public Text luminesText;
    [Tooltip("Argent : Cranes")]
    public Text cranesText;
    [Tooltip("Poids porté")]
    public Text weightText;

    /// Money items, in Item.Money order.
    private static readonly string[] moneyNames = { "Cornes", "Lumines", "Cranes" };
    private static Dictionary<string, Item> loadedItems = new Dictionary<string, Item>();

    private List<UIInventoryItem> stacks = new List<UIInventoryItem>();
    private int shownMoney = -1;

    // Set at creation, so the handlers UIGame.Start registers find the panel even while it is hidden.
    UIInventory() {
        instance = this;
    }

    /// <summary>
    /// The money is a SyncVar of the player: refresh the labels when its value arrives.
    /// </summary>
    void Update() {
        if (Player.current && Player.current.money != shownMoney) {
            UpdateMoney();
        }
    }

    // ---------------------------------------------------------------- server

    /// <summary>
    /// Gives items to the player: money ("Cornes", "Lumines", "Cranes") goes to Player.money; a stackable item
    /// joins the first stack of it that is not worn and has no variables, or makes a new node; an item that
    /// does not stack makes one node per unit. An entry marked equiped is then worn. Tells the client (AddItemsToPlayer).
    /// </summary>
    public static void AddItemsToPlayer(NetworkConnection conn, AddItemsToPlayerMessage msg) {
        XmlDocument doc = GetDocument(conn);
        if (doc == null || msg == null || msg.items == null) return;
        Player player = GetPlayer(conn);

        List<string> names = new List<string>();
        List<int> qties = new List<int>();
        List<string> obtained = new List<string>();
        List<XmlElement> toWear = new List<XmlElement>();

        for (int i = 0; i < msg.items.Length; i++) {
            int qty = msg.qties != null && i < msg.qties.Length ? msg.qties[i] : 0;
            if (qty <= 0 || string.IsNullOrEmpty(msg.items[i])) continue;
            string obtainedAt = msg.obtainedAt != null && i < msg.obtainedAt.Length && msg.obtainedAt[i] != null ? msg.obtainedAt[i] : "";

            int money = MoneyIndex(msg.items[i]);
            if (money >= 0) {
                ChangeMoney(doc, player, MoneyValue(money, qty));
                names.Add(msg.items[i]); qties.Add(qty); obtained.Add("");
                continue;
            }

            Item prefab = LoadItem(msg.items[i]);
            if (!prefab) {
                Debug.LogWarning("UIInventory: objet inconnu " + msg.items[i]);
                continue;
            }
            XmlElement node = AddNodes(doc, prefab, qty, obtainedAt);
            names.Add(prefab.name); qties.Add(qty); obtained.Add(obtainedAt);

            bool equiped = msg.equiped != null && i < msg.equiped.Length && msg.equiped[i];
            if (equiped && prefab is WearableItem) toWear.Add(node);
        }

        if (names.Count > 0) {
            NetworkServer.SendToClient(conn.connectionId, (short)MsgType.AddItemsToPlayer, new AddItemsToPlayerMessage {
                cid = msg.cid,
                items = names.ToArray(),
                qties = qties.ToArray(),
                equiped = new bool[names.Count],
                obtainedAt = obtained.ToArray()
            });
        }

        foreach (XmlElement node in toWear) {
            string name = node.GetAttribute("name");
            ServerEquipItem(conn, new EquipItemMessage {
                player = player ? player.netId : NetworkInstanceId.Invalid,
                item = name,
                offset = ItemNodes(doc, name).IndexOf(node),
                equiped = true
            });
        }

        UpdateServerWeight(doc, player);
    }

    /// <summary>
    /// Takes items from the player: money lowers Player.money (not below 0); items are taken from the stacks
    /// not worn first, then, if allowEquiped, from the worn ones (which are taken off). Tells the client
    /// (RemoveItemsFromPlayer) what was taken.
    /// </summary>
    public static void RemoveItemsFromPlayer(NetworkConnection conn, RemoveItemsFromPlayerMessage msg) {
        XmlDocument doc = GetDocument(conn);
        if (doc == null || msg == null || msg.items == null) return;
        Player player = GetPlayer(conn);

        List<string> names = new List<string>();
        List<int> qties = new List<int>();

        for (int i = 0; i < msg.items.Length; i++) {
            int qty = msg.qties != null && i < msg.qties.Length ? msg.qties[i] : 0;
            if (qty <= 0 || string.IsNullOrEmpty(msg.items[i])) continue;

            int money = MoneyIndex(msg.items[i]);
            if (money >= 0) {
                ChangeMoney(doc, player, -MoneyValue(money, qty));
                names.Add(msg.items[i]); qties.Add(qty);
                continue;
            }

            int removed = RemoveNodes(doc, player, msg.items[i], qty, msg.allowEquiped);
            if (removed > 0) {
                Item prefab = LoadItem(msg.items[i]);
                names.Add(prefab ? prefab.name : msg.items[i]); qties.Add(removed);
            }
        }

        if (names.Count > 0) {
            NetworkServer.SendToClient(conn.connectionId, (short)MsgType.RemoveItemsFromPlayer, new RemoveItemsFromPlayerMessage {
                cid = msg.cid,
                items = names.ToArray(),
                qties = qties.ToArray(),
                allowEquiped = msg.allowEquiped
            });
        }

        UpdateServerWeight(doc, player);
    }

    /// <summary>
    /// The first node of the item in the player's document (a worn one first), or null.
    /// </summary>
    public static XmlNode GetItemNode(NetworkConnection conn, string item) {
        XmlDocument doc = GetDocument(conn);
        if (doc == null) return null;
        List<XmlElement> nodes = ItemNodes(doc, item);
        return nodes.Count > 0 ? nodes[0] : null;
    }

    /// <summary>
    /// Value of a variable of an item node (its &lt;variable name value/&gt; child), or null if it has none.
    /// </summary>
    public static string GetItemVariable(XmlNode item, string var) {
        XmlElement variable = FindVariable(item, var);
        return variable != null ? variable.GetAttribute("value") : null;
    }

    /// <summary>
    /// Value of a variable of a stack in the client's panel, or null if it has none.
    /// </summary>
    public static string GetItemVariable(UIInventoryItem item, string var) {
        if (!item || item.variables == null) return null;
        foreach (UIInventoryItem.KeyValueEntry entry in item.variables) {
            if (entry.key == var) return entry.value;
        }
        return null;
    }

    /// <summary>
    /// Writes a variable of an item node and tells the owner's client (LoadPlayerItemVars).
    /// With applyEffects the client gets the changed variable alone and calls Item.OnVariableChanged for it;
    /// without, it gets all the variables of the item as a silent reload.
    /// </summary>
    public static void SetItemVariable(NetworkInstanceId player, XmlNode item, string var, string val, bool applyEffects = true) {
        XmlElement node = item as XmlElement;
        if (node == null || string.IsNullOrEmpty(var)) return;
        if (val == null) val = "";

        XmlElement variable = FindVariable(node, var);
        if (variable == null) {
            variable = node.OwnerDocument.CreateElement("variable");
            variable.SetAttribute("name", var);
            node.AppendChild(variable);
        }
        variable.SetAttribute("value", val);

        // Item no longer in the inventory, or player gone: nothing to tell.
        if (node.ParentNode == null) return;
        GameObject playerObj = NetworkServer.FindLocalObject(player);
        NetworkIdentity identity = playerObj ? playerObj.GetComponent<NetworkIdentity>() : null;
        if (!identity || identity.connectionToClient == null) return;

        string name = node.GetAttribute("name");
        LoadItemVarsMessage msg = new LoadItemVarsMessage {
            item = name,
            offset = ItemNodes(node.OwnerDocument, name).IndexOf(node)
        };
        if (applyEffects) {
            msg.variableKeys = new string[] { var };
            msg.variableValues = new string[] { val };
            msg.erase = false;
        } else {
            FillVariables(node, msg);
            msg.erase = true;
        }
        NetworkServer.SendToClient(identity.connectionToClient.connectionId, (short)MsgType.LoadPlayerItemVars, msg);
    }

    /// <summary>
    /// Whether the player has at least qty of the item, all stacks together (money: at least that much money).
    /// </summary>
    public static bool ServerPlayerHasItem(int connId, string item, int qty) {
        XmlDocument doc = Game.players[connId] as XmlDocument;
        if (doc == null || string.IsNullOrEmpty(item)) return false;

        int money = MoneyIndex(item);
        if (money >= 0) {
            XmlElement character = doc.GetElementsByTagName("character")[0] as XmlElement;
            int has = 0;
            if (character != null) int.TryParse(character.GetAttribute("money"), out has);
            return has >= MoneyValue(money, qty);
        }

        int count = 0;
        foreach (XmlElement node in ItemNodes(doc, item)) {
            count += Quantity(node);
        }
        return count >= qty;
    }

    /// <summary>
    /// Whether the player has every item with its quantity (items[i] at least qties[i]).
    /// </summary>
    public static bool ServerPlayerHasItems(int connId, Item[] items, int[] qties) {
        if (items == null) return true;
        for (int i = 0; i < items.Length; i++) {
            if (!items[i]) continue;
            int qty = qties != null && i < qties.Length ? qties[i] : 1;
            if (!ServerPlayerHasItem(connId, items[i].name, qty)) return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the stack at msg.offset of the item (the first one if the offset is out of range): calls
    /// Item.OnServerUse and tells the client (ClientUseItem). Without a connection (a server-side caller), the
    /// connection of msg.user is used. Returns the item, or null if the player has none.
    /// </summary>
    public static Item ServerUseItem(NetworkConnection conn, UseItemMessage msg) {
        if (msg == null) return null;
        if (conn == null) {
            GameObject userObj = NetworkServer.FindLocalObject(msg.user);
            NetworkIdentity identity = userObj ? userObj.GetComponent<NetworkIdentity>() : null;
            if (identity) conn = identity.connectionToClient;
        }
        XmlDocument doc = GetDocument(conn);
        if (doc == null) return null;

        List<XmlElement> nodes = ItemNodes(doc, msg.item);
        if (nodes.Count == 0) return null;
        int offset = msg.offset >= 0 && msg.offset < nodes.Count ? msg.offset : 0;
        XmlElement node = nodes[offset];
        string name = node.GetAttribute("name");
        Item prefab = LoadItem(name);
        if (!prefab) return null;

        prefab.OnServerUse(msg, node);

        NetworkServer.SendToClient(conn.connectionId, (short)MsgType.ClientUseItem, new UseItemMessage {
            user = msg.user,
            item = name,
            offset = offset
        });
        return prefab;
    }

    /// <summary>
    /// Wears (msg.equiped) or takes off a wearable item: the stack at msg.offset, or the first one in the other
    /// state. Wearing takes off what is worn in the same slot (except OTHER) and splits one item off a stack.
    /// Calls WearableItem.OnServerEquip / OnServerUnequip, sets Player.currentWeapon for the RIGHT_HAND slot and
    /// tells the client (ClientEquipItem) with the offset the stack had before the change.
    /// </summary>
    public static void ServerEquipItem(NetworkConnection conn, EquipItemMessage msg) {
        XmlDocument doc = GetDocument(conn);
        if (doc == null || msg == null) return;
        Player player = GetPlayer(conn);
        if (!player) {
            GameObject playerObj = NetworkServer.FindLocalObject(msg.player);
            if (playerObj) player = playerObj.GetComponent<Player>();
        }

        List<XmlElement> nodes = ItemNodes(doc, msg.item);
        XmlElement node = msg.offset >= 0 && msg.offset < nodes.Count && IsEquiped(nodes[msg.offset]) != msg.equiped ? nodes[msg.offset] : null;
        if (node == null) node = nodes.Find(n => IsEquiped(n) != msg.equiped);
        if (node == null) return;

        string name = node.GetAttribute("name");
        WearableItem wearable = LoadItem(name) as WearableItem;
        if (!wearable) return;

        if (msg.equiped) {
            if (player && ((player.genre == "Male" && !wearable.genderMale) || (player.genre == "Female" && !wearable.genderFemale))) return;

            // One item per slot: take off the one worn there.
            if (wearable.slotType != Item.EquipmentSlot.OTHER) {
                List<XmlElement> worn = new List<XmlElement>();
                foreach (XmlNode other in doc.GetElementsByTagName("item")) {
                    XmlElement e = other as XmlElement;
                    if (e == null || !IsEquiped(e)) continue;
                    Item otherItem = LoadItem(e.GetAttribute("name"));
                    if (otherItem && otherItem.slotType == wearable.slotType) worn.Add(e);
                }
                foreach (XmlElement e in worn) {
                    string otherName = e.GetAttribute("name");
                    ServerEquipItem(conn, new EquipItemMessage {
                        player = msg.player,
                        item = otherName,
                        offset = ItemNodes(doc, otherName).IndexOf(e),
                        equiped = false
                    });
                }
            }
        }

        int offset = ItemNodes(doc, name).IndexOf(node);
        if (msg.equiped && Quantity(node) > 1) {
            // Only one item of the stack is worn; it becomes the last node.
            node.SetAttribute("qty", (Quantity(node) - 1).ToString());
            XmlElement one = (XmlElement)node.CloneNode(true);
            one.SetAttribute("qty", "1");
            node.ParentNode.AppendChild(one);
            node = one;
        }
        node.SetAttribute("equiped", msg.equiped ? "1" : "0");

        if (player) {
            if (msg.equiped) wearable.OnServerEquip(player.netId);
            else wearable.OnServerUnequip(player.netId);
            if (wearable.slotType == Item.EquipmentSlot.RIGHT_HAND) {
                player.currentWeapon = msg.equiped ? name : "";
            }
        }

        NetworkServer.SendToClient(conn.connectionId, (short)MsgType.ClientEquipItem, new EquipItemMessage {
            player = player ? player.netId : msg.player,
            item = name,
            offset = offset,
            equiped = msg.equiped
        });
    }

    /// <summary>
    /// Handler 2003: sends the player's items (LoadPlayerItems, one entry per node in document order), then
    /// the variables of each item that has some (LoadPlayerItemVars).
    /// </summary>
    public static void OnServerLoadPlayerItems(NetworkMessage netMsg) {
        LoadPlayerItemsMessage request = netMsg.ReadMessage<LoadPlayerItemsMessage>();
        XmlDocument doc = GetDocument(netMsg.conn);
        if (doc == null) return;

        List<XmlElement> all = new List<XmlElement>();
        foreach (XmlNode node in doc.GetElementsByTagName("item")) {
            XmlElement e = node as XmlElement;
            if (e != null && LoadItem(e.GetAttribute("name"))) all.Add(e);
        }

        AddItemsToPlayerMessage msg = new AddItemsToPlayerMessage {
            cid = request.cid,
            items = new string[all.Count],
            qties = new int[all.Count],
            equiped = new bool[all.Count],
            obtainedAt = new string[all.Count]
        };
        for (int i = 0; i < all.Count; i++) {
            msg.items[i] = all[i].GetAttribute("name");
            msg.qties[i] = Quantity(all[i]);
            msg.equiped[i] = IsEquiped(all[i]);
            msg.obtainedAt[i] = all[i].GetAttribute("obtainedAt");
        }
        NetworkServer.SendToClient(netMsg.conn.connectionId, (short)MsgType.LoadPlayerItems, msg);

        foreach (XmlElement node in all) {
            LoadItemVarsMessage vars = new LoadItemVarsMessage {
                item = node.GetAttribute("name"),
                offset = ItemNodes(doc, node.GetAttribute("name")).IndexOf(node),
                erase = true
            };
            FillVariables(node, vars);
            if (vars.variableKeys.Length > 0) {
                NetworkServer.SendToClient(netMsg.conn.connectionId, (short)MsgType.LoadPlayerItemVars, vars);
            }
        }

        UpdateServerWeight(doc, GetPlayer(netMsg.conn));
    }

    /// <summary>
    /// Handler 2020: a player wears or takes off an item.
    /// </summary>
    public static void OnServerEquipItem(NetworkMessage netMsg) {
        EquipItemMessage msg = netMsg.ReadMessage<EquipItemMessage>();
        ServerEquipItem(netMsg.conn, msg);
    }

    /// <summary>
    /// Handler 2030: a player uses an item, on himself.
    /// </summary>
    public static void OnServerUseItem(NetworkMessage netMsg) {
        UseItemMessage msg = netMsg.ReadMessage<UseItemMessage>();
        Player player = GetPlayer(netMsg.conn);
        if (player) msg.user = player.netId;
        ServerUseItem(netMsg.conn, msg);
    }

    // ---------------------------------------------------------------- client

    /// <summary>
    /// Handler 2000: items given to the player, added to the panel as the server added them.
    /// </summary>
    public void OnClientAddPlayerItems(NetworkMessage netMsg) {
        AddItemsToPlayerMessage msg = netMsg.ReadMessage<AddItemsToPlayerMessage>();
        for (int i = 0; i < msg.items.Length; i++) {
            int qty = i < msg.qties.Length ? msg.qties[i] : 0;
            if (qty <= 0) continue;

            if (MoneyIndex(msg.items[i]) >= 0) {
                if (UINotification.instance) UINotification.instance.AddMoney(msg.items[i], qty);
                continue;
            }
            Item prefab = LoadItem(msg.items[i]);
            if (!prefab) continue;
            string obtainedAt = i < msg.obtainedAt.Length ? msg.obtainedAt[i] : "";

            if (prefab.isStackable) {
                UIInventoryItem stack = stacks.Find(s => IsItem(s, prefab.name) && !s.isEquiped && s.variables.Count == 0);
                if (stack) stack.quantity += qty;
                else NewStack(prefab, qty, false, obtainedAt);
            } else {
                for (int n = 0; n < qty; n++) NewStack(prefab, 1, false, obtainedAt);
            }
            if (UINotification.instance) UINotification.instance.AddItem(prefab, qty);
        }
        UpdateMoney();
        RefreshWeight();
    }

    /// <summary>
    /// Handler 2001: items taken from the player, taken from the panel as the server took them.
    /// </summary>
    public void OnClientRemovePlayerItems(NetworkMessage netMsg) {
        RemoveItemsFromPlayerMessage msg = netMsg.ReadMessage<RemoveItemsFromPlayerMessage>();
        for (int i = 0; i < msg.items.Length; i++) {
            int qty = i < msg.qties.Length ? msg.qties[i] : 0;
            if (qty <= 0) continue;

            if (MoneyIndex(msg.items[i]) >= 0) {
                if (UINotification.instance) UINotification.instance.AddMoney(msg.items[i], qty, false);
                continue;
            }
            List<UIInventoryItem> order = stacks.FindAll(s => IsItem(s, msg.items[i]) && !s.isEquiped);
            if (msg.allowEquiped) order.AddRange(stacks.FindAll(s => IsItem(s, msg.items[i]) && s.isEquiped));

            Item prefab = null;
            int left = qty;
            foreach (UIInventoryItem stack in order) {
                if (left <= 0) break;
                prefab = stack.item;
                int take = Mathf.Min(left, stack.quantity);
                stack.quantity -= take;
                left -= take;
                if (stack.quantity <= 0) {
                    stacks.Remove(stack);
                    Destroy(stack.gameObject);
                }
            }
            if (prefab && UINotification.instance) UINotification.instance.AddItem(prefab, qty - left, false);
        }
        UpdateMoney();
        RefreshWeight();
    }

    /// <summary>
    /// Handler 2003: the whole inventory, one stack per entry, replacing what the panel held.
    /// </summary>
    public void OnClientLoadPlayerItems(NetworkMessage netMsg) {
        AddItemsToPlayerMessage msg = netMsg.ReadMessage<AddItemsToPlayerMessage>();
        foreach (UIInventoryItem stack in stacks) {
            if (stack) Destroy(stack.gameObject);
        }
        stacks.Clear();

        for (int i = 0; i < msg.items.Length; i++) {
            Item prefab = LoadItem(msg.items[i]);
            int qty = i < msg.qties.Length ? msg.qties[i] : 0;
            if (!prefab || qty <= 0) continue;
            NewStack(prefab, qty, i < msg.equiped.Length && msg.equiped[i], i < msg.obtainedAt.Length ? msg.obtainedAt[i] : "");
        }
        UpdateMoney();
        RefreshWeight();
    }

    /// <summary>
    /// Handler 2005: variables of a stack. erase: they replace its variables, silently (a load);
    /// otherwise they are set one by one and Item.OnVariableChanged is called for each.
    /// </summary>
    public void OnClientLoadPlayerItemsVars(NetworkMessage netMsg) {
        LoadItemVarsMessage msg = netMsg.ReadMessage<LoadItemVarsMessage>();
        UIInventoryItem stack = StackAt(msg.item, msg.offset);
        if (!stack) return;

        if (msg.erase) stack.variables.Clear();
        for (int i = 0; i < msg.variableKeys.Length; i++) {
            string key = msg.variableKeys[i];
            UIInventoryItem.KeyValueEntry entry = new UIInventoryItem.KeyValueEntry {
                key = key,
                value = i < msg.variableValues.Length ? msg.variableValues[i] : ""
            };
            int index = stack.variables.FindIndex(v => v.key == key);
            if (index < 0) stack.variables.Add(entry);
            else stack.variables[index] = entry;
        }
        if (msg.erase) return;
        foreach (string key in msg.variableKeys) {
            stack.item.OnVariableChanged(stack, key);
        }
    }

    /// <summary>
    /// Handler 2020: a stack worn or taken off, as the server did it (wearing one item of a stack splits it).
    /// </summary>
    public void OnClientEquipItem(NetworkMessage netMsg) {
        EquipItemMessage msg = netMsg.ReadMessage<EquipItemMessage>();
        List<UIInventoryItem> order = Stacks(msg.item);
        UIInventoryItem stack = msg.offset >= 0 && msg.offset < order.Count && order[msg.offset].isEquiped != msg.equiped ? order[msg.offset] : null;
        if (!stack) stack = order.Find(s => s.isEquiped != msg.equiped);
        if (!stack) return;

        if (msg.equiped && stack.quantity > 1) {
            stack.quantity--;
            UIInventoryItem one = NewStack(stack.item, 1, true, stack.obtainedAt);
            one.variables.AddRange(stack.variables);
            one.name = stack.name;
        } else {
            stack.isEquiped = msg.equiped;
        }
    }

    /// <summary>
    /// Handler 2030: an item was used; plays its effects on the client.
    /// </summary>
    public void OnClientUseItem(NetworkMessage netMsg) {
        UseItemMessage msg = netMsg.ReadMessage<UseItemMessage>();
        UIInventoryItem stack = StackAt(msg.item, msg.offset);
        Item prefab = stack ? stack.item : LoadItem(msg.item);
        if (prefab) prefab.OnClientUse(msg.user);
    }

    /// <summary>
    /// The offset-th stack of the item (by name or title) that is worn or not as asked; offset -1: the first.
    /// </summary>
    public UIInventoryItem GetUIInventoryItem(string title, int offset, bool equiped) {
        int n = 0;
        foreach (UIInventoryItem stack in stacks) {
            if (!IsItem(stack, title) || stack.isEquiped != equiped) continue;
            if (offset < 0 || n == offset) return stack;
            n++;
        }
        return null;
    }

    /// <summary>
    /// The offset-th stack of the item that is worn or not as asked; offset -1: the first.
    /// </summary>
    public UIInventoryItem GetUIInventoryItem(Item item, int offset, bool equiped) {
        return item ? GetUIInventoryItem(item.name, offset, equiped) : null;
    }

    /// <summary>
    /// Offset of a stack among the stacks of its item (worn ones first), as the server counts them.
    /// </summary>
    public int GetUIInventoryItemOffset(UIInventoryItem item) {
        if (!item || !item.item) return 0;
        return Mathf.Max(0, Stacks(item.item.name).IndexOf(item));
    }

    /// <summary>
    /// All the stacks of the panel, in inventory order.
    /// </summary>
    public List<UIInventoryItem> GetUIInventoryItems() {
        return new List<UIInventoryItem>(stacks);
    }

    /// <summary>
    /// Whether the player has at least one of the item.
    /// </summary>
    public bool HasItem(Item item) {
        return HasItem(item, 1);
    }

    /// <summary>
    /// Whether the player has at least qty of the item, all stacks together.
    /// </summary>
    public bool HasItem(Item item, int qty) {
        return item && HasItem(item.name, qty);
    }

    /// <summary>
    /// Whether the player has at least qty of the item named or titled so (money: at least that much money).
    /// </summary>
    public bool HasItem(string title, int qty) {
        if (string.IsNullOrEmpty(title)) return false;
        int money = MoneyIndex(title);
        if (money >= 0) return Player.current && Player.current.money >= MoneyValue(money, qty);

        int count = 0;
        foreach (UIInventoryItem stack in stacks) {
            if (IsItem(stack, title)) count += stack.quantity;
        }
        return count >= qty;
    }

    /// <summary>
    /// Shows the player's money, split in Cranes, Lumines and Cornes.
    /// </summary>
    public void UpdateMoney() {
        if (!Player.current) return;
        shownMoney = Player.current.money;
        int[] price = Item.GetPrice(shownMoney);
        if (cornesText) cornesText.text = price[(int)Item.Money.CORNES].ToString();
        if (luminesText) luminesText.text = price[(int)Item.Money.LUMINES].ToString();
        if (cranesText) cranesText.text = price[(int)Item.Money.CRANES].ToString();
    }

    /// <summary>
    /// Shows the player's weight (Player.GetWeight, set by Player.SetWeight) and the weight he can carry.
    /// </summary>
    public void UpdateWeight() {
        if (!Player.current || !weightText) return;
        weightText.text = "Poids : " + System.Math.Round(Player.current.GetWeight(), 1)
            + " / " + System.Math.Round(Player.current.GetTotalWeight(), 1) + " kg";
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// New stack at the end of the panel.
    /// </summary>
    private UIInventoryItem NewStack(Item prefab, int qty, bool equiped, string obtainedAt) {
        GameObject obj = Instantiate(itemPrefab, Vector3.zero, Quaternion.identity);
        obj.transform.SetParent(itemsContainer ? itemsContainer : transform, false);
        obj.name = prefab.title;
        UIInventoryItem stack = obj.GetComponent<UIInventoryItem>();
        if (!stack) stack = obj.AddComponent<UIInventoryItem>();
        stack.item = prefab;
        stack.quantity = qty;
        stack.isEquiped = equiped;
        stack.obtainedAt = obtainedAt ?? "";
        stack.variables = new List<UIInventoryItem.KeyValueEntry>();
        Image icon = obj.GetComponent<Image>();
        if (icon) icon.sprite = prefab.icon;
        stacks.Add(stack);
        return stack;
    }

    /// <summary>
    /// The stacks of the item, worn ones first, each in panel order.
    /// </summary>
    private List<UIInventoryItem> Stacks(string item) {
        List<UIInventoryItem> order = stacks.FindAll(s => IsItem(s, item) && s.isEquiped);
        order.AddRange(stacks.FindAll(s => IsItem(s, item) && !s.isEquiped));
        return order;
    }

    private UIInventoryItem StackAt(string item, int offset) {
        List<UIInventoryItem> order = Stacks(item);
        return offset >= 0 && offset < order.Count ? order[offset] : null;
    }

    private static bool IsItem(UIInventoryItem stack, string item) {
        return stack && stack.item && !string.IsNullOrEmpty(item) && (stack.item.name == item || stack.item.title == item);
    }

    /// <summary>
    /// Client: sums the weight of the stacks and gives it to the player.
    /// </summary>
    private void RefreshWeight() {
        if (!Player.current) return;
        float weight = 0f;
        foreach (UIInventoryItem stack in stacks) {
            weight += stack.item.weight * stack.quantity;
        }
        ApplyWeight(Player.current, weight);
    }

    /// <summary>
    /// Server: sums the weight of the player's item nodes and gives it to the player.
    /// </summary>
    private static void UpdateServerWeight(XmlDocument doc, Player player) {
        if (!player) return;
        float weight = 0f;
        foreach (XmlNode node in doc.GetElementsByTagName("item")) {
            XmlElement e = node as XmlElement;
            Item prefab = e != null ? LoadItem(e.GetAttribute("name")) : null;
            if (prefab) weight += prefab.weight * Quantity(e);
        }
        ApplyWeight(player, weight);
    }

    /// <summary>
    /// Player.SetWeight frees the player whenever the load is bearable; a freeze set elsewhere (repairing,
    /// fishing) is kept unless the load itself went over or back under the limit.
    /// </summary>
    private static void ApplyWeight(Player player, float weight) {
        Motion motion = player.GetComponent<Motion>();
        bool wasOver = player.GetWeight() > player.GetTotalWeight();
        bool couldMove = motion ? motion.canMove : true;
        player.SetWeight(weight);
        bool over = weight > player.GetTotalWeight();
        if (motion && !over && !wasOver) motion.canMove = couldMove;
    }

    private static XmlDocument GetDocument(NetworkConnection conn) {
        return conn != null ? Game.players[conn.connectionId] as XmlDocument : null;
    }

    private static Player GetPlayer(NetworkConnection conn) {
        if (conn == null || conn.playerControllers == null || conn.playerControllers.Count == 0) return null;
        GameObject obj = conn.playerControllers[0].gameObject;
        return obj ? obj.GetComponent<Player>() : null;
    }

    /// <summary>
    /// The item prefab Resources/Items/&lt;name&gt;, or null.
    /// </summary>
    private static Item LoadItem(string name) {
        if (string.IsNullOrEmpty(name)) return null;
        Item item;
        if (loadedItems.TryGetValue(name, out item) && item) return item;
        item = Resources.Load<Item>("Items/" + name);
        if (item) loadedItems[name] = item;
        return item;
    }

    /// <summary>
    /// Whether a node's item is the item named (by prefab name or title) key.
    /// </summary>
    private static bool IsItem(string nodeName, string key) {
        if (string.IsNullOrEmpty(nodeName) || string.IsNullOrEmpty(key)) return false;
        if (nodeName == key) return true;
        Item a = LoadItem(nodeName);
        if (!a) return false;
        if (a.title == key) return true;
        Item b = LoadItem(key);
        return b && b.name == a.name;
    }

    /// <summary>
    /// The item's nodes in the document, worn ones first, each in document order (the order offsets count in).
    /// </summary>
    private static List<XmlElement> ItemNodes(XmlDocument doc, string item) {
        List<XmlElement> worn = new List<XmlElement>();
        List<XmlElement> others = new List<XmlElement>();
        foreach (XmlNode node in doc.GetElementsByTagName("item")) {
            XmlElement e = node as XmlElement;
            if (e == null || !IsItem(e.GetAttribute("name"), item)) continue;
            if (IsEquiped(e)) worn.Add(e);
            else others.Add(e);
        }
        worn.AddRange(others);
        return worn;
    }

    /// <summary>
    /// Adds qty of the item to the document (see AddItemsToPlayer) and returns the last node changed.
    /// </summary>
    private static XmlElement AddNodes(XmlDocument doc, Item prefab, int qty, string obtainedAt) {
        if (prefab.isStackable) {
            foreach (XmlElement e in ItemNodes(doc, prefab.name)) {
                if (!IsEquiped(e) && !HasVariables(e)) {
                    e.SetAttribute("qty", (Quantity(e) + qty).ToString());
                    return e;
                }
            }
            return AppendNode(doc, prefab.name, qty, obtainedAt);
        }
        XmlElement last = null;
        for (int n = 0; n < qty; n++) {
            last = AppendNode(doc, prefab.name, 1, obtainedAt);
        }
        return last;
    }

    private static XmlElement AppendNode(XmlDocument doc, string name, int qty, string obtainedAt) {
        XmlNode container = doc.GetElementsByTagName("items")[0];
        if (container == null) container = doc.GetElementsByTagName("character")[0];
        if (container == null) container = doc.DocumentElement;
        XmlElement node = doc.CreateElement("item");
        node.SetAttribute("name", name);
        node.SetAttribute("qty", qty.ToString());
        node.SetAttribute("equiped", "0");
        if (!string.IsNullOrEmpty(obtainedAt)) node.SetAttribute("obtainedAt", obtainedAt);
        container.AppendChild(node);
        return node;
    }

    /// <summary>
    /// Takes up to qty of the item (see RemoveItemsFromPlayer); returns how many were taken.
    /// </summary>
    private static int RemoveNodes(XmlDocument doc, Player player, string item, int qty, bool allowEquiped) {
        List<XmlElement> nodes = ItemNodes(doc, item);
        List<XmlElement> order = nodes.FindAll(e => !IsEquiped(e));
        if (allowEquiped) order.AddRange(nodes.FindAll(e => IsEquiped(e)));

        int left = qty;
        foreach (XmlElement node in order) {
            if (left <= 0) break;
            int has = Quantity(node);
            int take = Mathf.Min(left, has);
            left -= take;
            if (take < has) {
                node.SetAttribute("qty", (has - take).ToString());
                continue;
            }
            node.ParentNode.RemoveChild(node);
            if (IsEquiped(node) && player) {
                WearableItem wearable = LoadItem(node.GetAttribute("name")) as WearableItem;
                if (wearable) {
                    wearable.OnServerUnequip(player.netId);
                    if (wearable.slotType == Item.EquipmentSlot.RIGHT_HAND) player.currentWeapon = "";
                }
            }
        }
        return qty - left;
    }

    private static void ChangeMoney(XmlDocument doc, Player player, int delta) {
        XmlElement character = doc.GetElementsByTagName("character")[0] as XmlElement;
        int money = 0;
        if (player) money = player.money;
        else if (character != null) int.TryParse(character.GetAttribute("money"), out money);
        money = Mathf.Max(0, money + delta);
        if (player) player.money = money;
        if (character != null) character.SetAttribute("money", money.ToString());
    }

    private static int MoneyIndex(string name) {
        return System.Array.IndexOf(moneyNames, name);
    }

    /// <summary>
    /// Raw value (in Cornes) of qty coins of the money at index, as Item.GetRawPrice counts it.
    /// </summary>
    private static int MoneyValue(int index, int qty) {
        int[] price = new int[moneyNames.Length];
        price[index] = qty;
        return Item.GetRawPrice(price);
    }

    private static bool IsEquiped(XmlElement node) {
        return node.GetAttribute("equiped") == "1";
    }

    private static int Quantity(XmlElement node) {
        int qty;
        return int.TryParse(node.GetAttribute("qty"), out qty) ? qty : 0;
    }

    private static bool HasVariables(XmlElement node) {
        foreach (XmlNode child in node.ChildNodes) {
            if (child is XmlElement) return true;
        }
        return false;
    }

    private static XmlElement FindVariable(XmlNode item, string var) {
        if (item == null || string.IsNullOrEmpty(var)) return null;
        foreach (XmlNode child in item.ChildNodes) {
            XmlElement e = child as XmlElement;
            if (e != null && e.GetAttribute("name") == var) return e;
        }
        return null;
    }

    private static void FillVariables(XmlElement node, LoadItemVarsMessage msg) {
        List<string> keys = new List<string>();
        List<string> values = new List<string>();
        foreach (XmlNode child in node.ChildNodes) {
            XmlElement e = child as XmlElement;
            if (e == null) continue;
            keys.Add(e.GetAttribute("name"));
            values.Add(e.GetAttribute("value"));
        }
        msg.variableKeys = keys.ToArray();
        msg.variableValues = values.ToArray();
    }
}
