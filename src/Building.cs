/*
 * A networked building that syncs its structure points and owner, shows an HP bar on clients,
 * sells items from its Stock and lets its owner repair it over time. The repair works as a loop.
 * The client's Repair sends a RepairBuildingMessage, and ServerRepairBuilding checks ownership and
 * stores the sender and message. Update on the server then calls ServerRepair every
 * timeBeforeRepair seconds, and each step's result goes back to clients, where OnClientRepair
 * swaps in the "Maillet" weapon and plays the attack animation. The loop ends when ServerRepair
 * clears repairMsg, because items ran short or structure reached structureMax. On the server,
 * Start fills the Stock from this building's unequipped item nodes in Game.worldDocument, matched
 * by bid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

[RequireComponent(typeof(Stock))]
[RequireComponent(typeof(SpriteRenderer))]
public class Building : NetworkBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SyncVar, Tooltip("Points de structure du bâtiment")]
    public float structure = 1;
    /// Sets the structure SyncVar (written by the UNet weaver in Unity)
    public float Networkstructure { get { return structure; } set { structure = value; } }
    [SyncVar, Tooltip("Points de structure max. du bâtiment")]
    public float structureMax = 500;
    [Tooltip("Intitulé du bâtiment")]
    public string title;
    [Tooltip("Propriétaire du bâtiment"), SyncVar]
    public string owner;
    /// Sets the owner SyncVar (written by the UNet weaver in Unity)
    public string Networkowner { get { return owner; } set { owner = value; } }
    /// <summary>
    /// Building id that matches the id attribute of a building element in Game.worldDocument;
    /// Update also builds the Stock id from it.
    /// </summary>
    [SyncVar] string bid;
    public bool sellMode;

    [Tooltip("Le bâtiment possède t'il un intérieur ?")]
    public bool hasInterior;

    /// <summary>
    /// neededItems and neededItemsQties are parallel arrays read by the same index, and the ratios
    /// between the quantities set the cost of each repair step.
    /// </summary>
    [Tooltip("Objets requis pour la construction du bâtiment")]
    public Item[] neededItems;
    [Tooltip("Quantité d'objets requis pour la construction du bâtiment")]
    public int[] neededItemsQties;

    UIProgressBar hpBar;
    public Stock stock;
    bool isPlacing = false;
    bool isTrigger = false;
    float timerRepair = 0;

    /// <summary>
    /// Set by ServerRepairBuilding on the server; while repairMsg is non-null, Update keeps calling
    /// ServerRepair.
    /// </summary>
    NetworkConnection playerRepairConnection;
    RepairBuildingMessage repairMsg;

    /// <summary>
    /// Seconds between server repair steps, recomputed from the Construction skill level after each
    /// paid step.
    /// </summary>
    float timeBeforeRepair = 2;
    string currentPlayerWeapon = "";

    public static void OnServerSetBuildingItemPrice(NetworkMessage netMsg)
    {
        BuildingItemSellMessage sellMsg = netMsg.ReadMessage<BuildingItemSellMessage>();
        ServerSetBuildingItemPrice(netMsg.conn, sellMsg);
    }

    /// <summary>
    /// Only the owner may change a price: the first player controller of the sending connection
    /// must have a cid whose string equals owner. The item asset is loaded from Resources under
    /// Items/ by the name in the message.
    /// </summary>
    public static void ServerSetBuildingItemPrice(NetworkConnection conn, BuildingItemSellMessage sellMsg)
    {
        GameObject buildingObject = NetworkServer.FindLocalObject(sellMsg.building);
        Building building = buildingObject ? buildingObject.GetComponent<Building>() : null;
        GameObject playerObject = conn.playerControllers.Count > 0 ? conn.playerControllers[0].gameObject : null;
        Player player = playerObject ? playerObject.GetComponent<Player>() : null;

        if (building && player && building.owner == player.cid.ToString())
        {
            string path = "Items/" + sellMsg.item;
            Item itemAsset = Resources.Load<Item>(path);

            building.stock.SetPrice(itemAsset, sellMsg.sellPrice);
        }
    }

    public static void OnServerRepairBuilding(NetworkMessage netMsg)
    {
        RepairBuildingMessage msg = netMsg.ReadMessage<RepairBuildingMessage>();

        ServerRepairBuilding(msg, netMsg.conn);
    }

    public static void ServerRepairBuilding(RepairBuildingMessage msg, NetworkConnection conn)
    {
        GameObject b = NetworkServer.FindLocalObject(msg.building);
        Building building = b ? b.GetComponent<Building>() : null;
        GameObject p = NetworkServer.FindLocalObject(msg.player);
        Player player = p ? p.GetComponent<Player>() : null;
        // Rejects the request unless both objects exist, the player belongs to the sending
        // connection and the player owns the building.
        if (!building || !player || player.connectionToClient != conn || building.owner != player.cid.ToString()) return;

        // Storing the message starts the loop in Update; a later request replaces the stored one
        // without resetting timerRepair.
        building.playerRepairConnection = conn;
        building.repairMsg = msg;
    }

    //repair
    public bool ServerRepair()
    {
        // The smallest required quantity becomes the number of steps from empty to full. For
        // example, quantities {10, 20} give a minimum of 10, so each step costs 1 and 2 of those
        // items and restores structureMax / 10 = 50 with the default 500.
        int i = 0;
        int minItemQty = 0;
        foreach(Item item in neededItems)
        {
            if (neededItemsQties[i] < minItemQty || minItemQty == 0)
            {
                minItemQty = neededItemsQties[i];
            }
            i++;
        }

        // An empty neededItems array passes this check but leaves hasNeededItems false, so the
        // repair stops after one reply.
        if (minItemQty == 0 && neededItems.Length != 0)
        {
            Debug.LogError("The building " + this.name + " have incorrect needed items quantities");
            return false;
        }

        List<string> itemsToRemove = new List<string>();
        List<int> itemsQtiesToRemove = new List<int>();

        bool hasNeededItems = minItemQty > 0;

        i = 0;
        foreach(Item item in neededItems)
        {
            // Floored ratio to the smallest quantity, e.g. 25 against a minimum of 10 costs 2 per
            // step.
            int calculatedNeededItemQty = Mathf.FloorToInt((float)neededItemsQties[i] / minItemQty);
            // Stops at the first missing item; the partly filled removal lists are only used when
            // every item was found.
            if (!UIInventory.ServerPlayerHasItem(playerRepairConnection.connectionId, item.name, calculatedNeededItemQty))
            {
                hasNeededItems = false;
                break;
            }

            itemsToRemove.Add(item.name);
            itemsQtiesToRemove.Add(calculatedNeededItemQty);
            i++;
        }

        GameObject playerObject = NetworkServer.FindLocalObject(repairMsg.player);

        if (hasNeededItems)
        {
            // Structure is capped at structureMax. Reaching the cap turns hasNeededItems false, so
            // this step is still paid for but the client is told to stop and the loop ends.
            structure += structureMax / minItemQty;
            
            if (structure >= structureMax)
            {
                structure = structureMax;
                hasNeededItems = false;
            }

            Player playerRepairer = playerObject.GetComponent<Player>();
            RemoveItemsFromPlayerMessage removeMsg = new RemoveItemsFromPlayerMessage
            {
                cid = playerRepairer.cid,
                qties = itemsQtiesToRemove.ToArray(),
                items = itemsToRemove.ToArray()
            };
            UIInventory.RemoveItemsFromPlayer(playerRepairConnection, removeMsg);

            UseSkillMessage useSkillMsg = new UseSkillMessage
            {
                user = this.repairMsg.player,
                target = this.repairMsg.player,
                title = "Construction"
            };

            // The Construction skill is added to the player on their first repair, then fetched
            // again so its level can be read.
            Skill repairSkill = UISkill.ServerGetSkill(useSkillMsg.title, useSkillMsg.user);
            if (!repairSkill)
            {
                UISkill.ServerAddSkillToPlayer(playerRepairConnection, useSkillMsg.title);
                repairSkill = UISkill.ServerGetSkill(useSkillMsg.title, useSkillMsg.user);
            }

            // The natural log of the level shortens the wait: level 1 gives 2 s and level 3 about
            // 0.9 s. Levels above about 7.4 give a value below zero, so a step runs every frame.
            timeBeforeRepair = 2 - Mathf.Log(repairSkill.level);

            UISkill.ServerUseSkill(useSkillMsg, repairSkill);
        }

        // res tells clients whether to keep the repair pose; the same message object is sent again
        // on every step.
        repairMsg.res = hasNeededItems;
        NetworkHandler.instance.SendToPlayers(playerObject, (short)MessageService.OnClientRepairBuilding, repairMsg);

        if (!hasNeededItems)
        {
            // Clearing the message stops Update from calling ServerRepair again.
            repairMsg = null;
        }

        return hasNeededItems;
    }

    void Start()
    {
        // Only clients create the HP bar, which is why ShowInfo and HideInfo return early on the
        // server.
        if (this.isClient)
        {
            hpBar = UIGame.instance.AddProgressBar(structure / structureMax, 25f, Color.green, Color.red, this.gameObject, new Vector3(0f, 0.85f, 0f));
            HideInfo();
            NetworkHandler.instance.client.RegisterHandler((short)MessageService.OnClientRepairBuilding, OnClientRepair);
        }

        stock = GetComponent<Stock>();
        if (!stock)
        {
            stock = gameObject.AddComponent<Stock>();
        }

        //set items and quantities for the server stock
        if (this.isServer)
        {
            if (stock)
            {
                // sellPrice is parsed before the asset check, and items whose asset fails to load
                // are left out, so the three arrays stay aligned by index.
                List<System.Xml.XmlNode> buildingItemNodes = GetBuildingItemNodes(this, false);

                //begin updateprices
                List<Item> items = new List<Item>();
                List<int> quantities = new List<int>();
                List<int> prices = new List<int>();

                foreach (System.Xml.XmlNode buildingItem in buildingItemNodes)
                {
                    string path = "Items/" + buildingItem.Attributes["name"].Value;
                    Item itemAsset = Resources.Load<Item>(path);

                    int sellPrice = Convert.ToInt32(buildingItem.Attributes["sellPrice"].Value);

                    if (itemAsset)
                    {
                        items.Add(itemAsset);
                        quantities.Add(Convert.ToInt32(buildingItem.Attributes["qty"].Value));
                        prices.Add(sellPrice);
                    }
                }

                stock.items = items.ToArray();
                stock.quantities = quantities.ToArray();
                stock.prices = prices.ToArray();
            }
        }
    }

    public void SetBuildingId(string id)
    {
        bid = id;
    }

    public string GetBuildingId()
    {
        return this.bid;
    }

    /// <summary>
    /// Client entry point of the repair loop: asks the server to repair with the local player and
    /// closes the context menu.
    /// </summary>
    public void Repair()
    {
        RepairBuildingMessage msg = new RepairBuildingMessage();
        msg.building = this.netId;
        msg.player = Player.current.netId;

        NetworkHandler.instance.client.Send((short)MessageService.OnClientRepairBuilding, msg);

        UIGame.instance.contextMenu.gameObject.SetActive(false);
    }

    public void OnClientRepair(NetworkMessage netMsg)
    {
        repairMsg = netMsg.ReadMessage<RepairBuildingMessage>();
        // One handler serves every building (the last one registered): act for the building named in the reply
        GameObject buildingObject = ClientScene.FindLocalObject(repairMsg.building);
        Building building = buildingObject ? buildingObject.GetComponent<Building>() : this;

        GameObject playerObject = ClientScene.FindLocalObject(repairMsg.player);
        if (playerObject)
        {
            Player player = playerObject.GetComponent<Player>();
            Motion playerMotion = player.GetComponent<Motion>();

            // Records the weapon held before repairing, but only while none is stored, so the
            // original weapon can be given back when the repair ends.
            if (string.IsNullOrEmpty(building.currentPlayerWeapon))
            {
                building.currentPlayerWeapon = player.GetWeapon();
            }
            
            if (repairMsg.res == true)
            {
                // Equips the mallet once and freezes the player's movement for the duration of the
                // repair.
                if (!player.GetWeapon().Equals("Maillet"))
                {
                    player.LoadWeapon("Maillet");
                    playerMotion.NetworkcanMove = false;
                    playerMotion.StopMotion();
                }
                
                Animator[] animators = playerObject.GetComponentsInChildren<Animator>();
                foreach (Animator anim in animators)
                {
                    if (anim.runtimeAnimatorController == null)
                        continue;

                    foreach (AnimatorControllerParameter param in anim.parameters)
                    {
                        if (param.name == "attack")
                        {
                            anim.SetInteger("attack", 1);
                        }
                        else if (param.name == "attackSpeed")
                        {
                            anim.SetFloat("attackSpeed", 1);
                        }
                    }

                    // Evaluating the animator with zero time applies the new attack value before
                    // the state length is read for the reset timer.
                    anim.Update(0);
                    AnimatorStateInfo animStateInfo = anim.GetCurrentAnimatorStateInfo(0);
                    // The coroutine runs on the named building and sets attack back to 0 after one
                    // state length, which ends the swing.
                    building.StartCoroutine(WaitForRepairFinished(anim, animStateInfo.length, "attack"));
                }
            }
            else
            {
                // A false result ends the repair on the client: the earlier weapon comes back and
                // movement is allowed again.
                player.LoadWeapon(building.currentPlayerWeapon, true);
                playerMotion.NetworkcanMove = true;
            }
        }
    }

    public IEnumerator WaitForRepairFinished(Animator animator, float length, string parameter)
    {
        yield return new WaitForSeconds(length);
        if (animator.runtimeAnimatorController != null)
        {
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                if (param.name == parameter)
                {
                    animator.SetInteger(parameter, 0);
                }
            }
        }
    }

    void OnTargeted()
    {
        ShowInfo();
    }

    void OnUntargeted()
    {
        HideInfo();
    }

    void OpenBuilding()
    {
        UIGame.instance.contextMenu.gameObject.SetActive(false);
        UIBuilding.instance.Open(this);
    }

    void OnSellMode()
    {
        UIGame.instance.contextMenu.gameObject.SetActive(false);
        this.stock = GetComponent<Stock>();
        UITrade.instance.Open(this.stock);
    }

    void Update()
    {
        if (this.stock)
        {
            // The Stock id is rebuilt every frame from bid, so it follows a bid set after Start.
            this.stock.stockId = "STOCK_BUILDING_" + bid;
        }

        if (hpBar)
        {
            hpBar.value = structure / structureMax;
        }

        // Runs on release of ContextualMenu while the local player is inside the trigger and no
        // input field has focus. The owner gets repair and inventory actions; anyone else gets the
        // trade action only when sellMode is set.
        if(isTrigger == true && Input.GetButtonUp("ContextualMenu") && UIGame.instance.InputHasFocus() == false)
        {
            if (Game.characterId.ToString() == owner)
            {
                UIGame.instance.contextMenu.AddAction("Réparer", Repair);
                UIGame.instance.contextMenu.AddAction("Ouvrir l'inventaire", OpenBuilding);
            }
            else if (sellMode)
            {
                UIGame.instance.contextMenu.AddAction("Mode marchand", OnSellMode);
            }
        }

        if (this.isServer)
        {
            if(repairMsg != null)
            {
                // The timer advances only while a request is stored, and each time it reaches
                // timeBeforeRepair one repair step runs.
                timerRepair += Time.deltaTime;
                if (timerRepair >= timeBeforeRepair)
                {
                    timerRepair = 0;
                    ServerRepair();
                }
            }
        }
    }

    public void OnDestroyed(GameObject destroyer)
    {
        World.instance.RemoveBuilding(this);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (isPlacing)
        {
            return;
        }

        Targetable targetable = GetComponent<Targetable>();
        // Hover shows or hides the bar only for buildings other than the player's current target,
        // so leaving a targeted building keeps its bar visible.
        if (targetable && targetable != Player.current.target)
        {
            ShowInfo();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (isPlacing)
        {
            return;
        }

        Targetable targetable = GetComponent<Targetable>();
        if (targetable && targetable != Player.current.target)
        {
            HideInfo();
        }
    }


    public void OnPointerClick(PointerEventData eventData)
    {
        if (isPlacing)
        {
            // While this building is the placement preview, a right click cancels placement and a
            // left click places it at the mouse's world position.
            if (eventData.button == PointerEventData.InputButton.Right)
            {  //stop placing building with right click
                BuildingSchemeItem.current.RemoveFloatingBuilding();
                BuildingSchemeItem.current = null;
            }
            else if (eventData.button == PointerEventData.InputButton.Left)
            {  //place building with left click
                Vector3 pos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                BuildingSchemeItem.current.Pose(pos.x, pos.y);
            }
        }
        else
        {
            Player.current.SetTarget(GetComponent<Targetable>());
        }
    }
    
    public void ShowInfo()
    {
        if (this.isServer)
            return;
        
        // A building with no structure left never shows its bar.
        if(structure <= 0)
        {
            HideInfo();
            return;
        }
        
        hpBar.gameObject.SetActive(true);
    }

    public void HideInfo()
    {
        if (this.isServer)
            return;

        hpBar.gameObject.SetActive(false);
    }

    public void SetPlacing(bool placing)
    {
        isPlacing = placing;
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        Player player = collision.GetComponent<Player>();
        if (player && player == Player.current)
        {
            isTrigger = true;
        }
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        Player player = collision.GetComponent<Player>();
        // Leaving the trigger also closes the building window that the context menu opens.
        if (player && player == Player.current && isTrigger == true)
        {
            isTrigger = false;
            UIBuilding.instance.Close();
        }
    }

    /// <summary>
    /// Linear search of every building element in the world document by id; returns null when none
    /// matches.
    /// </summary>
    public static System.Xml.XmlNode GetBuildingNode(Building building)
    {
        System.Xml.XmlNodeList entityNodes = Game.worldDocument.GetElementsByTagName("building");
        foreach (System.Xml.XmlNode entityNode in entityNodes)
        {
            if (entityNode.Attributes["id"].Value == building.GetBuildingId())
            {
                return entityNode;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the children of the matching building whose equiped attribute is "1" when equiped is
    /// true, or "0" when it is false. Any other value is excluded, and each child needs that
    /// attribute. Returns null when no building matches.
    /// </summary>
    public static System.Collections.Generic.List<System.Xml.XmlNode> GetBuildingItemNodes(Building building, bool equiped = false)
    {
        System.Xml.XmlNodeList entityNodes = Game.worldDocument.GetElementsByTagName("building");
        foreach (System.Xml.XmlNode entityNode in entityNodes)
        {
            if (entityNode.Attributes["id"].Value == building.GetBuildingId())
            {
                System.Collections.Generic.List<System.Xml.XmlNode> items = new System.Collections.Generic.List<System.Xml.XmlNode>();

                foreach (System.Xml.XmlNode node in entityNode.ChildNodes)
                {
                    if ((node.Attributes["equiped"].Value == "1" && equiped == true) || (node.Attributes["equiped"].Value == "0" && equiped == false))
                    {
                        items.Add(node);
                    }
                }

                return items;
            }
        }
        return null;
    }
}
