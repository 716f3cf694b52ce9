using UnityEngine;
using System.Collections;
using System;
using System.Text;
using System.Xml;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// The game network controller
/// </summary>
public class NetworkHandler : NetworkManager {
    /// <summary>
    /// Pointer to the network controller singleton
    /// </summary>
    public static NetworkHandler instance;
    /// <summary>
    /// Is this instance the server?
    /// </summary>
    public bool isServer;
    /// <summary>
    /// Used to know in which channel the server is running : Release (live), Development (dev) or Testing (test)
    /// </summary>
    public string channel="Development";
    /// <summary>
    /// Temporary pointer to the main menu UI controller
    /// </summary>
    private UIMainMenu mainMenu;
    /// <summary>
    /// Pointer to the network connection of this client instance
    /// </summary>
    private NetworkConnection connection;
    /// <summary>
    /// Is the server started?
    /// </summary>
    private bool serverStarted = false;

    /// <summary>
    /// This method is called to let the script that it has woken up
    /// </summary>
    void Awake()
    {
        // Init singleton: a handler kept from an earlier load of this scene gives way, its client closed
        if (instance) { instance.client?.Disconnect(); Destroy(instance.gameObject); }
        instance = this;
        // Set this game object as not destroyable
        DontDestroyOnLoad(gameObject);
        // Load the config file
        string configPath = Application.dataPath;
        // On macOS dataPath is inside the .app bundle, so two levels up reach the folder holding
        // the app. On Windows the data folder sits beside the executable, so one level up reaches
        // it. Other platforms read config.ini from dataPath itself.
        if (Application.platform == RuntimePlatform.OSXPlayer)
            configPath += "/../../";
        else if (Application.platform == RuntimePlatform.WindowsPlayer)
            configPath += "/../";
        Util.GetIniFile(configPath +  "/config.ini");
        // Address and port are set here after the ini is read, overriding any values on the
        // component. Client and server both use port 1616.
        networkAddress = "127.0.0.1";
        networkPort =1616;

        // Check if server
        isServer = Util.GetIniValue("isServer", "true").ToLower() == "true";
        // Set some properties if server
        if(isServer)
        {
            // web_domain must be stored before web_path is built from it. channel is read only
            // here, so changing it later does not change web_path.
            PlayerPrefs.SetString ("web_domain", Util.GetIniValue("web_domain", "https://game-portal.example"));
            // Customizing web path for channeled data
            PlayerPrefs.SetString("web_path", PlayerPrefs.GetString("web_domain") +"/wp-content/plugins/gameapi/api/"+channel+"/");
            // Limiting the fps at 60 ( to avoid physic problems )
            Application.targetFrameRate = 60;
        }
    }

	/// <summary>
	/// Start is called on the frame when a script is enabled just before
	/// any of the Update methods is called the first time.
	/// </summary>
	void Start () {
        // Start runs after every Awake in the scene, so the main menu object exists when Connect
        // looks it up.
        Connect ();
	}

    /// <summary>
    /// Is the server started?
    /// </summary>
    /// <returns><c>true</c> if the server is started; otherwise, <c>false</c>.</returns>
    public bool IsServerStarted()
    {
        return serverStarted;
    }


	/// <summary>
	/// Connect to the server ( or start it if the executable is the server )
	/// </summary>
    public void Connect()
    {
		// connection is set only in OnClientConnect and cleared on client disconnect or error.
		// Calls made while connected do nothing, and the server path never sets it.
		if (connection != null) {
			return;
		}
        // If it is the server
        if (isServer)
        {
			// Start it
			StartServer ();
        }
        else
        {
			// Find main menu
			mainMenu = GameObject.Find ("Menu principal").GetComponent<UIMainMenu> ();
			// Add message to panel
			mainMenu.SetNetworkStatus (false);
            Debug.Log("Connecting...");
			// Start client with server variables
			StartClient ();
        }
    }

	/// <summary>
    /// Wait 2 seconds to reconnect to the server if it just fail
    /// </summary>
    IEnumerator Reconnect()
    {
        // Connect returns early if a connection was made meanwhile.
        yield return new WaitForSeconds(2f);
        Connect ();
    }

	/// <summary>
	/// Update is called every frame, if the MonoBehaviour is enabled.
	/// </summary>
	void Update () {
	}

    /// <summary>
    /// Returns the current connection ( if client )
    /// </summary>
    /// <returns>The connection.</returns>
    public NetworkConnection GetConnection()
    {
        return connection;
    }

	/// <summary>
    /// Called when a client disconnects from the server
    /// </summary>
    /// <param name="conn">Pointer to the network connection</param>
    public override void OnServerDisconnect(NetworkConnection conn)
    {
        int conid = conn.connectionId;
        // Destroy player from all players groups
        if (conn.playerControllers.Count > 0) {
            GameObject playerobj = conn.playerControllers [0].gameObject;
            Player player = playerobj.GetComponent<Player> ();
            // Destroy all effects on player
            GameObject[] effcts = GameObject.FindGameObjectsWithTag ("Effect");
            Entity entity = playerobj.GetComponent<Entity> ();
            foreach (GameObject obj in effcts)
            {
                EntityEffect eff = obj.GetComponent<EntityEffect> ();
                if (eff.entity == entity) {
                    DestroyImmediate (eff.gameObject);
                }
            }
            // Remove player from all groups
            Scene scene2 = SceneManager.GetActiveScene ();
            foreach (GameObject obj in scene2.GetRootGameObjects ()) {
                PlayerGroup grp = obj.GetComponentInChildren<PlayerGroup> ();
                if (grp)
                {
                    foreach (PlayerGroup.PlayerGroupStruct st in grp.players)
                    {
                        if(st.player == player.netId)
                        {
                            // Stops scanning this group once the player has left it.
                            PlayerGroup.LeavePlayerGroup(new LeavePlayerGroupMessage { groupId = grp.netId, player = player.netId});
                            break;
                        }
                    }
                }
            }
            // Get document of the player
            XmlDocument doc = (XmlDocument)Game.players [conid];
            XmlNode pdoc = doc.GetElementsByTagName ("character") [0];
            // Stop all effects on player
            foreach (GameObject obj in GameObject.FindGameObjectsWithTag("Effect"))
            {
                EntityEffect eff = obj.GetComponent<EntityEffect> ();
                if (eff.entity == entity) {
                    eff.ServerStopEffect (entity);
                }
            }
            // Stop all effect about items
            XmlNodeList itms = doc.GetElementsByTagName ("item");
            // Equipped item effects are stopped before the stats are copied into the character
            // node further down.
            foreach (XmlNode nd in itms)
            {
                // If item is equiped
                if (nd.Attributes ["equiped"].Value == "1") {
                    // The item prefab is loaded from Resources/Items/ by the node's name
                    // attribute. Its EntityEffect components are stopped on this player's entity.
                    EntityEffect[] effcts2 = Resources.Load<Item>("Items/"+nd.Attributes["name"].Value).GetComponents<EntityEffect> ();
                    foreach (EntityEffect eff in effcts2)
                    {
                        eff.ServerStopEffect (entity);
                    }
                }
            }
            // Saving all skills on player
            XmlNodeList skls = doc.GetElementsByTagName("skill");
            Scene scene = SceneManager.GetActiveScene();
            foreach (GameObject obj in scene.GetRootGameObjects())
            {
                // Saving skill params
                Skill[] skillhodlers = obj.GetComponentsInChildren<Skill>();
                foreach (Skill skill in skillhodlers)
                {
                    foreach (XmlNode node in skls)
                    {
                        // Skills are matched by owner netId and title. The values are written back
                        // before the skill object is destroyed on all clients, and break assumes
                        // one node per skill name.
                        if(skill.owner == player.netId && skill.title == node.Attributes["name"].Value)
                        {
                            node.Attributes["level"].Value = skill.level.ToString();
                            node.Attributes["xp"].Value = skill.xp.ToString();
                            node.Attributes["barIndex"].Value = skill.barIndex.ToString();
                            NetworkServer.Destroy(skill.gameObject);
                            break;
                        }
                    }
                }
            }
            // Saving building buit by this player
            foreach (GameObject obj in GameObject.FindGameObjectsWithTag("Building"))
            {
                // Saving this building if its owner is the player
                Building build = obj.GetComponent<Building>();
                // Building ownership is the character id string from the XML, not the player's
                // netId.
                if(build && build.owner == pdoc.Attributes["id"].Value)
                {
                    // Looking at the building document
                    foreach (XmlNode node in doc.GetElementsByTagName("building"))
                    {
                        if(build.GetBuildingId () == node.Attributes["id"].Value)
                        {
                            // Setting XML values
                            node.Attributes["structure"].Value=build.structure.ToString();
                            break;
                        }
                    }
                }
            }
            // Looping on all map for caching principle
            int x = (int)(playerobj.transform.position.x / 50f);
            int y = (int)(playerobj.transform.position.y / 50f);
            int z = (int)playerobj.transform.position.z;
            // Off every tile, the player is saved in the area he was last put in
            bool onTile = Game.mapDocument.SelectSingleNode("//carte[@x=" + x + " and @y=" + y + " and @z=" + z + "]") != null;
            foreach (XmlNode n in Game.mapDocument.GetElementsByTagName("carte"))
            {
                int xa = Convert.ToInt32(n.Attributes["x"].Value);
                int ya = Convert.ToInt32(n.Attributes["y"].Value);
                int za = Convert.ToInt32(n.Attributes["z"].Value);
                // && binds tighter than ||, so this matches the exact tile, or, when the player
                // stands on no tile, the carte named after player.area. If neither matches, the
                // body never runs: nothing is posted and Game.players keeps this connection's
                // document.
                if (x == xa && y == ya && z == za || !onTile && n.Attributes["name"].Value == player.area)
                {
                    // Save data
                    // Destroy player
                    NetworkServer.Destroy(playerobj);
                    pdoc.Attributes["life"].Value = player.life.ToString();
                    pdoc.Attributes["lifeMax"].Value = player.lifeMax.ToString();
                    pdoc.Attributes["mana"].Value = player.mana.ToString();
                    pdoc.Attributes["manaMax"].Value = player.manaMax.ToString();
                    pdoc.Attributes["money"].Value = player.money.ToString();
                    pdoc.Attributes["hunger"].Value = player.hunger.ToString();
                    pdoc.Attributes["thirst"].Value = player.thirst.ToString();
                    pdoc.Attributes["strength"].Value = player.strength.ToString();
                    pdoc.Attributes["mind"].Value = player.mind.ToString();
                    pdoc.Attributes["stamina"].Value = player.stamina.ToString();
                    pdoc.Attributes["agility"].Value = player.agility.ToString();
                    pdoc.Attributes["karma"].Value = player.karma.ToString();
                    pdoc.Attributes["x"].Value = player.gameObject.transform.position.x.ToString();
                    pdoc.Attributes["y"].Value = player.gameObject.transform.position.y.ToString();
                    pdoc.Attributes["z"].Value = player.gameObject.transform.position.z.ToString();
                    pdoc.Attributes["instanceId"].Value = player.GetComponent<NetworkEntity>().instanceId.ToString();
                    pdoc.Attributes["map"].Value = n.Attributes["name"].Value;
                    WWWForm form = new WWWForm();
                    form.AddField("uid", Util.encrypt(pdoc.Attributes["id_user"].Value, "YOUR_ENCRYPTION_KEY"));
                    form.AddField("ivs", Util.ivs);
                    // Serialized after the skill, building and stat updates above, so the posted
                    // XML includes all of them.
                    form.AddField("playerData", doc.OuterXml);
                    // The form already holds the serialized XML, so removing the entry does not
                    // affect the save posted below.
                    Game.players.Remove(conid);
                    NetworkServer.DestroyPlayersForConnection(conn);
                    Debug.Log(doc.OuterXml);
                    StartCoroutine(WaitForPlayerSaved(form));
                    // Only the first matching carte saves. A second match would post again after
                    // the entry was removed from Game.players.
                    break;
                }
            }
        }
        // Runs for every disconnect, including connections that never spawned a player.
        base.OnServerDisconnect(conn);
    }

    /// <summary>
    /// Wait for the player data to be saved
    /// </summary>
    public IEnumerator WaitForPlayerSaved(WWWForm form)
    {
        // web_path is only set in Awake when isServer is true.
        UnityWebRequest www = UnityWebRequest.Post (PlayerPrefs.GetString("web_path") + "save_character.php", form);
        yield return www.SendWebRequest ();
        // Returning data
        if (www.isNetworkError || www.isHttpError)
        {
            Debug.Log (www.error);
        } else
        {
            Debug.Log (www.downloadHandler.text);
        }
    }

    /// <summary>
    /// Sets the client ready
    /// </summary>
    /// <param name="conn">Pointer to the network connection</param>
    public override void OnServerReady(NetworkConnection conn)
    {
        // Replaces the base behaviour: marks the client ready, then lets channel 0 queue up to 32
        // pending buffers.
        NetworkServer.SetClientReady(conn);
        conn.SetChannelOption(0, ChannelOption.MaxPendingBuffers, 32);
    }

    /// <summary>
    /// Called when client add player if server to a player's connection
    /// </summary>
    /// <param name="conn">Pointer to the network connection</param>
    /// <param name="playerControllerId">Player controller identifier.</param>
    /// <param name="extraMessageReader">Extra message reader.</param>
    public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId, NetworkReader extraMessageReader)
    {
        // Every player object spawns at the origin. extraMessageReader is not read.
        GameObject player = Instantiate(playerPrefab, Vector3.zero, Quaternion.identity);
        NetworkServer.AddPlayerForConnection(conn, player, playerControllerId);
    }

	/// <summary>
    /// Called when client connects to the server
    /// </summary>
    /// <param name="conn">Pointer to the network connection</param>
    public override void OnClientConnect(NetworkConnection conn)
    {
        // Disable main menu alert
        mainMenu.SetNetworkStatus(true);
        // Saving connection ID and host ID
        PlayerPrefs.SetInt("hostID", conn.hostId);
        PlayerPrefs.SetInt("conID", conn.connectionId);
        // Makes Connect a no-op until a disconnect or error clears this again.
        connection = conn;
    }

    /// <summary>
    /// Called when client disconnects from the server
    /// </summary>
    /// <param name="conn">Pointer to the network connection</param>
    public override void OnClientDisconnect(NetworkConnection conn)
    {
        client.Disconnect();
        // Cleared before Reconnect so the later Connect does not return early.
        connection = null;
        // Load first
        if (!SceneManager.GetActiveScene().name.Equals("connexion au jeu"))
        {
            DestroyImmediate(GameObject.Find("Son"));
            SceneManager.LoadScene("connexion au jeu");
        }
        // Retries after 2 seconds, also when the login scene was already active.
        StartCoroutine (Reconnect ());
    }

    /// <summary>
    /// Called when the client encounter a network error
    /// </summary>
    /// <param name="conn">Pointer to the network connection</param>
    /// <param name="errorCode">Error code.</param>
    public override void OnClientError(NetworkConnection conn, int errorCode) {
        Debug.Log("network status");
        Debug.Log(errorCode);
        client.Disconnect();
        // Same cleanup as OnClientDisconnect, so an error also leads to a reconnect attempt.
        connection = null;
        // Load first
        if (!SceneManager.GetActiveScene().name.Equals("connexion au jeu"))
        {
            DestroyImmediate(GameObject.Find("Son"));
            SceneManager.LoadScene("connexion au jeu");
        }
        StartCoroutine (Reconnect ());
    }
	/// <summary>
	/// Callback called when the client is started
	/// </summary>
    public override void OnStartClient(NetworkClient client) {
		// UIMainMenu.instance and Game.instance must exist when the client starts, since their
		// methods are registered directly.
		base.OnStartClient (client);
        // Registering common handlers
        client.RegisterHandler(1000, OnClientChatMessage);
        client.RegisterHandler(1001, UIMainMenu.instance.OnClientLogin);
        client.RegisterHandler(2002, Game.instance.OnClientDropItem);
        client.RegisterHandler(3000, OnClientQuestAction);
    }

    /// <summary>
    /// Callback called when the server is started
    /// </summary>
    public override void OnStartServer()
    {
        // Clients must send with these exact ids, or their messages have no handler.
        base.OnStartServer();
		// Registering moving sync or chatting sync message
		NetworkServer.RegisterHandler(500, Motion.OnServerMove);
		NetworkServer.RegisterHandler(501, Motion.OnServerMoveTo);
        NetworkServer.RegisterHandler(1000, UITchat.OnServerChatMessage);
        // Handling authentification
        NetworkServer.RegisterHandler(1001, OnServerClientLogin);
        NetworkServer.RegisterHandler(1002, OnServerClientRegister);
        NetworkServer.RegisterHandler(1003, OnServerCharacterRegister);
        NetworkServer.RegisterHandler(1004, OnServerCharacterDelete);
        NetworkServer.RegisterHandler(1005, OnServerCharacterSelect);
        NetworkServer.RegisterHandler(1006, OnServerCharacterList);
        // Player groups
        NetworkServer.RegisterHandler(1100, PlayerGroup.OnServerJoinPlayerGroup);
        NetworkServer.RegisterHandler(1101, PlayerGroup.OnServerLeavePlayerGroup);
        NetworkServer.RegisterHandler(1102, PlayerGroup.OnServerSetGroupFlag);
        // Loading and deleting character
        NetworkServer.RegisterHandler(1500, Player.OnServerLoadAppearance);
        NetworkServer.RegisterHandler(1501, Player.OnServerSetAppearance);
        NetworkServer.RegisterHandler(1550, Player.OnServerGetVariable);
        NetworkServer.RegisterHandler(1551, EnvironmentTrigger.OnServerTrigger);
        // Handling admin message about player
        NetworkServer.RegisterHandler(2000, OnServerAddItemsToPlayer);
        NetworkServer.RegisterHandler(2001, OnServerRemoveItemsFromPlayer);
        NetworkServer.RegisterHandler(2002, Area.OnServerPlayerDropItem);
        NetworkServer.RegisterHandler(2003, UIInventory.OnServerLoadPlayerItems);
        NetworkServer.RegisterHandler(2004, AreaItem.OnServerPickupItem);
        // Player trades
        NetworkServer.RegisterHandler(2010, UITrade.OnServerBuyItem);
        NetworkServer.RegisterHandler(2011, UITrade.OnServerSellItem);
        // Item equiping and using
        NetworkServer.RegisterHandler(2020, UIInventory.OnServerEquipItem);
        NetworkServer.RegisterHandler(2030, UIInventory.OnServerUseItem);
        NetworkServer.RegisterHandler(2040, OnServerCraftItem);
        // Handkling stock interface
        NetworkServer.RegisterHandler(2100, Stock.OnServerListenStock);
        NetworkServer.RegisterHandler(2101, Stock.OnServerDontListenStockAnymore);
        // Handling player trades
        NetworkServer.RegisterHandler(2110, UIPlayerTrade.OnServerPlayersTrade);
        // Handling building item on player message
        NetworkServer.RegisterHandler(2200, OnServerAddItemsToBuilding);
        NetworkServer.RegisterHandler(2201, OnServerRemoveItemsFromBuilding);
        NetworkServer.RegisterHandler(2203, UIBuilding.OnServerLoadBuildingItems);
        // Using some building scheme
        NetworkServer.RegisterHandler(2500, BuildingSchemeItem.OnServerBuildFromScheme);
        NetworkServer.RegisterHandler(2501, Building.OnServerRepairBuilding);
        // Saving item prices
        NetworkServer.RegisterHandler(2700, Building.OnServerSetBuildingItemPrice);
        // Handling all action about quests
        NetworkServer.RegisterHandler(3000, OnServerQuestAction);
        NetworkServer.RegisterHandler(3001, UIQuest.OnServerLoadPlayerQuests);
        // Handling add skill message for player on login
        NetworkServer.RegisterHandler(4000, OnServerAddSkillToPlayer);
        NetworkServer.RegisterHandler(4001, UISkill.OnServerSetSkillIndex);
        NetworkServer.RegisterHandler(4100, OnServerUseSkill);
        // Handling fishing action
        NetworkServer.RegisterHandler(5001, OnServerFishingAction);
        // Start loading scene on server when connected an ready
        serverStarted=true;
        // serverStarted is set before the scene load. LoadScene finishes on a later frame.
        SceneManager.LoadScene("carte du jeu");
    }

    /// <summary>
    /// Use the skill sent by player
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerUseSkill(NetworkMessage netMsg)
    {
        UseSkillMessage msg = netMsg.ReadMessage<UseSkillMessage>();
        GameObject user = NetworkServer.FindLocalObject(msg.user);
        // Acts only when the user object belongs to the sending connection, so one client cannot
        // use skills through another's object.
        if (user && user.GetComponent<NetworkIdentity>().connectionToClient == netMsg.conn) UISkill.ServerUseSkill(msg, null);
    }

    /// <summary>
    /// Gives the character list for this player
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerCharacterList(NetworkMessage netMsg)
    {
        CharacterListMessage msg = netMsg.ReadMessage<CharacterListMessage>();
        // The coroutine answers later on netMsg.conn, so the handler returns at once.
        StartCoroutine(UISelectCharacter.WaitForCharacterList(msg, netMsg.conn));
    }

    /// <summary>
    /// Invoked when a server has received login message from client
	/// </summary>
	/// <param name="netMsg">Net message.</param>
    void OnServerClientLogin(NetworkMessage netMsg)
    {
        // Read login message from client
        LoginMessage login = netMsg.ReadMessage<LoginMessage>();
        StartCoroutine(UIMainMenu.WaitForClientLogin(login, netMsg.conn));
    }

    /// <summary>
    /// Invoked when a server has received register message from client
	/// </summary>
	/// <param name="netMsg">Net message.</param>
    void OnServerClientRegister(NetworkMessage netMsg)
    {
        // Read register message from client
        RegisterMessage register = netMsg.ReadMessage<RegisterMessage>();
        StartCoroutine(UIRegister.WaitForClientRegister(register, netMsg.conn));
    }
    
    /// <summary>
    /// Invoked when a server has received customize message from client
	/// </summary>
	/// <param name="netMsg">Net message.</param>
    void OnServerCharacterRegister(NetworkMessage netMsg)
    {
        // Read customize message from client
        CreateCharacterMessage register = netMsg.ReadMessage<CreateCharacterMessage>();
        StartCoroutine(UICustomizeCharacter.WaitForCharacterRegister(register, netMsg.conn));
    }

    /// <summary>
    /// Delete a character from the character list
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerCharacterDelete(NetworkMessage netMsg)
    {
        DeleteCharacterMessage netmsg = netMsg.ReadMessage<DeleteCharacterMessage>();
        StartCoroutine(UISelectCharacter.WaitForCharacterDeletion(netmsg, netMsg.conn));
    }

    /// <summary>
    /// Select a character from the character list
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerCharacterSelect(NetworkMessage netMsg)
    {
        SelectCharacterMessage netmsg = netMsg.ReadMessage<SelectCharacterMessage>();
        StartCoroutine(UISelectCharacter.WaitForCharacterSelection(netmsg, netMsg.conn));
    }
    
    /// <summary>
	/// Adds the player document.
	/// </summary>
	/// <param name="req">The unity web request.</param>
    /// <param name="client">Client.</param>
    /// <param name="cid">Cid.</param>
    public bool AddPlayerDoc(UnityWebRequest req, NetworkConnection client, uint cid)
    {
        // LoadXml rejects a leading byte order mark, so it is stripped first. Malformed XML throws
        // here and nothing is registered.
        string docstring = Util.GetWithoutBom (req.downloadHandler.data);
        Debug.Log(docstring);
        XmlDocument document = new XmlDocument();
        document.LoadXml (docstring);
        bool toreturn = true;
        if (toreturn)
        {
            int conid = client.connectionId;
            // Overwrites any document already stored for this connection id.
            Game.players[conid] = document;
            Debug.Log ("registering player (with connection " + client.connectionId + ")");
        }
        // True whenever the text parsed.
        return toreturn;
    }

    /// <summary>
    /// Add an item to the player inventory
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerAddItemsToPlayer(NetworkMessage netMsg)
    {
        AddItemsToPlayerMessage addmsg = netMsg.ReadMessage<AddItemsToPlayerMessage>();
        UIInventory.AddItemsToPlayer(netMsg.conn, addmsg);
    }

    /// <summary>
    /// Remove an item from the player inventory
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerRemoveItemsFromPlayer(NetworkMessage netMsg)
    {
        RemoveItemsFromPlayerMessage rmmsg = netMsg.ReadMessage<RemoveItemsFromPlayerMessage>();
        UIInventory.RemoveItemsFromPlayer(netMsg.conn, rmmsg);
    }
    
    /// <summary>
    /// Add an item to the building inventory
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerAddItemsToBuilding(NetworkMessage netMsg)
    {
        AddItemsToBuildingMessage addmsg = netMsg.ReadMessage<AddItemsToBuildingMessage>();
        UIBuilding.AddItemsToBuilding(netMsg.conn, addmsg);
    }

    /// <summary>
    /// Remove an item from the building inventory
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerRemoveItemsFromBuilding(NetworkMessage netMsg)
    {
        RemoveItemsFromBuildingMessage rmmsg = netMsg.ReadMessage<RemoveItemsFromBuildingMessage>();
        UIBuilding.RemoveItemsFromBuilding(netMsg.conn, rmmsg);
    }

    /// <summary>
    /// Add a skill to the player
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    void OnServerAddSkillToPlayer(NetworkMessage netMsg)
    {
        AddSkillToPlayerMessage addmsg = netMsg.ReadMessage<AddSkillToPlayerMessage>();
        UISkill.ServerAddSkillToPlayer(netMsg.conn, addmsg.skill);
    }

    /// <summary>
    /// Return the player's character data
    /// </summary>
    /// <returns>The player data.</returns>
    /// <param name="conn">Connection.</param>
    public XmlNode GetPlayerData(NetworkConnection conn){
        int conid = conn.connectionId;
        XmlDocument document = (XmlDocument)Game.players [conid];
        // Null when no document is stored for this connection.
        if (document == null) {
            return null;
		}
        return document.GetElementsByTagName ("character") [0];
    }

	/// <summary>
    /// Tells all clients that a new tchat message have been sent by a client
    /// </summary>
    /// <param name="netMsg">Message received from client</param>
	void OnClientChatMessage(NetworkMessage netMsg) {
        // Chat that arrives before the chat UI exists is dropped.
        if (UITchat.instance == null) {
            return;
        }
		ChatMessage netmsg = netMsg.ReadMessage<ChatMessage>();
		GameObject player = ClientScene.FindLocalObject (netmsg.sender);
		// Chat from a sender not spawned on this client is dropped.
		if (!player) {
			return;
		}
		Entity entity = player.GetComponent<Entity> ();
		UITchat.instance.AddTchatMessage (netmsg.message,netmsg.channel,entity.title);
	}

    /// <summary>
    /// Server handler for all quest actions
    /// </summary>
    /// <param name="netMsg">net message</param>
    void OnServerQuestAction(NetworkMessage netMsg)
    {
        DialogAction.ServerHandleAction(netMsg.ReadMessage<DialogActionMessage>(), netMsg.conn.connectionId);
    }

    /// <summary>
    /// Server handler for all craft item messages
    /// </summary>
    /// <param name="netMsg">net message</param>
    public void OnServerCraftItem(NetworkMessage netMsg)
    {
        PlayerCraftMessage msg = netMsg.ReadMessage<PlayerCraftMessage>();
        // Getting recipe
        foreach (Recipe recp in Game.instance.recipes)
        {
            // The recipe is matched by product name. The loop stops at the first match even when
            // ingredients are missing, in which case nothing is crafted and nothing is answered.
            if (recp.product.name == msg.recipe)
            {
                // Check if player has good ingredients
                if (UIInventory.ServerPlayerHasItems(netMsg.conn.connectionId, recp.ingredients, recp.quantities))
                {
                    // Craft recipe
                    StartCoroutine(UICraft.ServerCraftItem(netMsg.conn, msg, recp));
                }
                break;
            }
        }
    }

    /// <summary>
    /// Server handler for fishing action messages
    /// </summary>
    /// <param name="netMsg">net message</param>
    public void OnServerFishingAction(NetworkMessage netMsg)
    {
        FishingAction.FishingActionMessage msg = netMsg.ReadMessage<FishingAction.FishingActionMessage>();
        GameObject playerObj = NetworkServer.FindLocalObject(msg.player);
        // Ignores fishing messages for a player object that the sending connection does not own.
        if (!playerObj || playerObj.GetComponent<NetworkIdentity>().connectionToClient != netMsg.conn) return;
        // Getting action
        NetworkAction action = ActionManager.instance.GetNetworkAction(msg.actionId);
        if (action)
        {
            if (!action.GetComponent<FishingAction>())
            {
                return;
            }
            // First set as not finished, send a delayed message
            if (!msg.finished)
            {
                // Waits between 2 and 10 seconds, then sends the same message back unchanged with
                // id 5001.
                float waitTime = UnityEngine.Random.Range(2f, 10f);
                StartCoroutine(WaitForFishingFinished(netMsg.conn, waitTime, msg));
            } else
            {
                // Consume item
                UseItemMessage useLure = new UseItemMessage() { item = msg.lure, offset=0, user =msg.player};
                // The lure and the rod are each used once, with offset 0, before the action runs.
                UIInventory.ServerUseItem(netMsg.conn, useLure);
                UseItemMessage useRod = new UseItemMessage() { item = msg.rod, offset = 0, user = msg.player };
                UIInventory.ServerUseItem(netMsg.conn, useRod);
                // Send to server a do action message
                NetworkActionMessage amsg = new NetworkActionMessage() { actionId = msg.actionId, player = msg.player };
                ActionManager.instance.ServerDoAction(amsg);
            }
        }
    }

    /// <summary>
    /// Waits for fishing finished
    /// </summary>
    /// <returns>The for fishing finished.</returns>
    /// <param name="seconds">Seconds.</param>
    /// <param name="msg">Message.</param>
    IEnumerator WaitForFishingFinished(NetworkConnection conn, float seconds, FishingAction.FishingActionMessage msg)
    {
        yield return new WaitForSeconds (seconds);
        NetworkServer.SendToClient(conn.connectionId, 5001, msg);
    }

    /// <summary>
    /// Client handle for all quest actions
    /// </summary>
    /// <param name="netMsg">net message</param>
    void OnClientQuestAction(NetworkMessage netMsg)
    {
        DialogAction.ClientHandleAction(netMsg.ReadMessage<DialogActionMessage>());
    }

    /// <summary>
    /// Send a message to all players
    /// </summary>
    /// <param name="netEntityObj">Net entity object.</param>
    /// <param name="msgType">Message type.</param>
    /// <param name="msg">Message.</param>
	public void SendToPlayers(GameObject netEntityObj, short msgType, MessageBase msg){
		// Is there a source entity given ?
		if (netEntityObj) {
			// Is the source a networked object
			NetworkEntity entity = netEntityObj.GetComponent<NetworkEntity>();
			// For a networked source, the message goes to the source itself if it is a player,
			// then to each observing probe's target. Probes without a target are skipped.
			if(entity){
				// Is the entity also a player
				if (entity.GetComponent<Player>()) {
					// Send it to him first
					NetworkServer.SendToClientOfPlayer (netEntityObj, msgType, msg);
				}
				// Broad it to all observers which are also players
				foreach (NetworkProbe probe in entity.observers) {
					if (probe.target) {
						NetworkServer.SendToClientOfPlayer (probe.target, msgType, msg);
					}
				}
				// Break there
				return;
			}
		}
		// Looping on all scene networkentities ( browsing the scene childs is efficient because server only )
		Scene scene = SceneManager.GetActiveScene ();
		// Without a networked source, every root object with a Player component receives it.
		foreach (GameObject obj in scene.GetRootGameObjects ()) {
			Player player = obj.GetComponent<Player> ();
			if (player) {
				NetworkServer.SendToClient (player.connectionToClient.connectionId, msgType, msg);
			}
		}
    }
}
