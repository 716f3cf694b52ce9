/*
 * Holds the game world: the server loads the saved buildings from a web service at start, spawns
 * map areas over the network and posts the world and player documents back on a timer and on quit.
 * Clients register the prefabs and spawn handlers that let them instantiate what the server
 * spawns. Start parses Game.mapDocument from the resource file; LoadAreasNear,
 * RegisterSpawnHandler and SpawnArea read that document. Areas are switched on or off by their
 * distance from a player's area. Other scripts reach this class through the static instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

using System.Xml;
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using UnityEngine.Events;

public class World : MonoBehaviour {
    public static World instance;
    /// <summary>
    /// The singleton is assigned in Awake, so only a World living in the scene becomes the
    /// instance, not one the engine constructs for serialization.
    /// </summary>
    void Awake() {
        instance = this;
    }
    [Tooltip("Temps minimal avant le déchargement d'une carte")]
    public float timeBeforeAreaUnload= 5f;
    /// <summary>
    /// Seconds of accumulated frame time between automatic SaveWorld calls on the server.
    /// </summary>
    public float timeBeforeSaving = 100f;
    private float timerBeforeUnload;
    private float timerBeforeSaving;
    /// <summary>
    /// Names of the areas LoadArea has spawned. They let LoadArea skip an area already loaded, and
    /// the unload methods remove names from here so the area can be loaded again.
    /// </summary>
    private List<string> loadedMaps = new List<string>();
    /// <summary>
    /// Player documents fetched by LoadPlayer. SaveWorld posts each of them, and a document leaves
    /// the list only when its save request succeeds, so a failed save is tried again on the next
    /// save.
    /// </summary>
    public List<XmlDocument> playersToSave = new List<XmlDocument>();

    public void LoadMaps() {
    }
    /// <summary>
    /// Filled in Start from the children of the "Maps" object. GetAreaByName, GetNearestDeathArea,
    /// UpdateForPlayer and UpdateAreasNear search only this list.
    /// </summary>
    private List<Transform> maps = new List<Transform>();
    void Start () {
        Game.mapDocument = new XmlDocument();
        Game.mapDocument.LoadXml(Game.instance.resourceFile.text);
        // transform.Find returns null when no "Maps" child exists, and the foreach would then
        // throw.
        foreach (Transform child in transform.Find("Maps")) {
            maps.Add(child);
        }
        if (NetworkHandler.instance.isServer) {
            StartCoroutine(LoadWorld());
        } else {
            RegisterSpawnables();
        }
	}

    /// <summary>
    /// Client-side registration of every prefab the server may spawn: the map item, weather
    /// prefabs, each spawner's creatures, the creatures' skills and those drops that carry a
    /// NetworkIdentity. Passing true to GetComponentsInChildren also finds components on inactive
    /// areas.
    /// </summary>
    public void RegisterSpawnables() {
        if (Game.instance != null)
            ClientScene.RegisterPrefab(Game.instance.mapItemPrefab);
        var weathers = GetComponentsInChildren<Weather>(true);
        foreach (var weather in weathers) {
            foreach (var prefab in weather.weatherPrefabs) {
                ClientScene.RegisterPrefab(prefab);
            }
        }
        var areaSpawners = GetComponentsInChildren<AreaSpawn>(true);
        foreach (var spawn in areaSpawners) {
            if (spawn.spawnables != null)
                foreach(var creaturePrefab in spawn.spawnables) {
                    ClientScene.RegisterPrefab(creaturePrefab);
                    var entity = creaturePrefab.GetComponent<Entity>();
                    if (entity != null && entity.availableSkills != null) {
                        foreach (var skill in entity.availableSkills) {
                            ClientScene.RegisterPrefab(skill.gameObject);
                        }
                    }
                    var creature = creaturePrefab.GetComponent<Creature>();
                    if (creature != null) {
                        foreach (var dropPrefab in creature.drops) {
                            // Only register containers
                            if (dropPrefab.GetComponent<NetworkIdentity>() != null) {
                                ClientScene.RegisterPrefab(dropPrefab);
                            }
                        }
                    }
                }
        }
    }

    /// <summary>
    /// Returns the first map child whose GameObject name matches, or null.
    /// </summary>
    public Transform GetAreaByName(string name) {
        foreach (Transform child in maps) {
            if (child.gameObject.name == name) {
                return child;
            }
        }
        return null;
    }
    /// <summary>
    /// Distance is measured to each area's transform origin. A later area replaces the current
    /// choice only when it is strictly closer, so the first of two equally distant areas is kept.
    /// The result is null when no area is flagged as a death area.
    /// </summary>
    public Transform GetNearestDeathArea(Player p) {
        Transform nearest = null;
        float distanceMin = Mathf.Infinity;
        foreach (Transform child in maps) {
            Area area = child.GetComponent<Area>();
            float distance = Vector2.Distance(p.transform.position, child.position);

            if (area.isDeathArea) {
                if (nearest == null || distance < distanceMin) {
                    nearest = child;
                    distanceMin = distance;
                }
            }
        }
        return nearest;
    }
    /// <summary>
    /// For example, with the player's area at (0, 0), an area at (50, 50) lies 70.710678 away and
    /// is switched on, while one at (100, 0) is not. Areas that fall outside the distance or the z
    /// check are only switched off when their Area lists no players.
    /// </summary>
    public void UpdateForPlayer(Player p) {
        Transform areaObj = GetAreaByName(p.area);
        foreach (Transform child in maps) {
            Area area = child.GetComponent<Area>();
            if (Vector2.Distance(areaObj.transform.position, area.transform.position) <= 70.71068f
             && Mathf.Approximately(areaObj.position.z, child.localPosition.z)) {
                child.gameObject.SetActive(true);
            } else if (area.players.Count == 0) {
                child.gameObject.SetActive(false);
            }
        }
    }
    /// <summary>
    /// Same distance test as UpdateForPlayer, without the z comparison, so areas on other layers
    /// within range are switched on as well.
    /// </summary>
    public void UpdateAreasNear(string name) {
        Transform areaObj = GetAreaByName(name);
        foreach (Transform child in maps) {
            float distance = Vector2.Distance(areaObj.position, child.position);
            Area childArea = child.GetComponent<Area>();
            if (distance <= 70.71068f) {
                childArea.gameObject.SetActive(true);
            } else if (childArea.players.Count == 0) {
                childArea.gameObject.SetActive(false);
            }
        }
    }
    /// <summary>
    /// When a connected player already has this character id, the cached document is returned at
    /// once from Game.players, keyed by connection id. Otherwise the method starts a web fetch and
    /// returns null, and the result only shows up later in playersToSave, when the callback runs.
    /// </summary>
    public XmlDocument LoadPlayer(uint characterId, UnityAction action) {
        GameObject[] entities = GameObject.FindGameObjectsWithTag("Player");
        foreach (GameObject entity in entities) {
            Player p = entity.GetComponent<Player>();
            if (p && p.cid == characterId) {
                return (XmlDocument)Game.players[p.connectionToClient.connectionId];
            }
        }
        WWWForm form = new WWWForm();
        form.AddField("password", Util.encrypt("savePlayer","ENCRYPTION_KEY_PLACEHOLDER"));
        form.AddField("cid", characterId.ToString());
        form.AddField("ivs", Util.ivs);

        StartCoroutine(LoadPlayer(form, action));
        return null;
    }
    private IEnumerator LoadPlayer(WWWForm form, UnityAction action) {
        UnityWebRequest www = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "select_character.php", form);
        yield return www.SendWebRequest();
        if(www.isNetworkError || www.isHttpError) {
            Debug.LogError(www.error);
            action.Invoke();
        }
        else {
            // The byte-order mark is stripped before parsing, and LoadXml throws on a body that is
            // not valid XML.
            string response = Util.GetWithoutBom(www.downloadHandler.data);
            Debug.Log(response);
            XmlDocument player = new XmlDocument();
            player.LoadXml(response);
            
            playersToSave.Add(player);
            Debug.Log("player loaded in memory");
            // The callback runs here and on a network or HTTP error, where no document is added.
            action.Invoke();
        }
    }

    /// <summary>
    /// Only clients register these handlers: one for each "carte" node, using the assetId of its
    /// prefab under Resources/Maps. A missing prefab is logged and skipped.
    /// </summary>
    public void RegisterSpawnHandler() {
        if (!NetworkHandler.instance.isServer) {
            
            foreach (XmlNode node in Game.mapDocument.GetElementsByTagName("carte")) {
                GameObject prefab = Resources.Load<GameObject>("Maps/" + node.Attributes["name"].Value);
                if (!prefab) {
                    Debug.LogError("Register spawn for " + node.Attributes["name"].Value);
                    continue;
                }
                ClientScene.RegisterSpawnHandler(prefab.GetComponent<NetworkIdentity>().assetId, SpawnArea, UnspawnArea);
            }
        }
    }
    /// <summary>
    /// The assetId is matched against each node's assetId attribute, not against a loaded prefab. A
    /// match instantiates the prefab and gives the copy the map name, which name lookups such as
    /// GetAreaByName rely on. When no node matches, the method returns null.
    /// </summary>
    public GameObject SpawnArea(Vector3 position, NetworkHash128 assetId) {
        foreach (XmlNode node in Game.mapDocument.GetElementsByTagName("carte")) {
            if (NetworkHash128.Parse(node.Attributes["assetId"].Value).Equals(assetId)) {
                GameObject g = Instantiate(Resources.Load<GameObject>("Maps/" + node.Attributes["name"].Value), position, Quaternion.identity);
                g.name = node.Attributes["name"].Value;
                return g;
            }
        }
        return null;
    }

    // Fonction appelée lorsque l'objet est détérminstancié
    public void UnspawnArea(GameObject spawned) {
        Destroy(spawned);
    }

    /// <summary>
    /// Only the save timer is limited to the server. On any instance, the building placement
    /// preview follows the mouse in world coordinates.
    /// </summary>
    void Update () {
        if (NetworkHandler.instance.isServer) {
            timerBeforeSaving += Time.deltaTime;
            if (timerBeforeSaving > timeBeforeSaving) {
                SaveWorld();
                timerBeforeSaving = 0;
            }
        }

        if (BuildingSchemeItem.current) {
            var p = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            BuildingSchemeItem.current.SetFloatingBuilding(p.x, p.y);
        }
	}

    // Fonction utilisée seulement sur le serveur pour le moment
    public void LoadArea(string name) {
        if (!NetworkHandler.instance.isServer) return;
        if (loadedMaps.Contains(name)) {
            return;
        }
        // Resources.Load returns null for an unknown path, and the "as" cast also gives null when
        // the asset is not a GameObject.
        GameObject prefab = Resources.Load("Maps/" + name) as GameObject;
        if (!prefab) {
            Debug.Log(name + " could not be loaded");
            return;
        }

        // The area is created at the prefab's own position and tagged "Area", which lets the
        // lookups through FindGameObjectsWithTag find it. Spawning with the prefab's assetId sends
        // clients to the handler that RegisterSpawnHandler set up for SpawnArea.
        var m = Instantiate(prefab, prefab.transform.localPosition, Quaternion.identity);
        
        m.tag = "Area";
        m.name = name;
        m.gameObject.SetActive(true);
        NetworkServer.Spawn(m, m.GetComponent<NetworkIdentity>().assetId);
        
        loadedMaps.Add(name);
        Debug.Log(name + " loaded");
    }

    private void UnloadArea(string name) {
        if (!NetworkHandler.instance.isServer) return;
        if (!loadedMaps.Contains(name)) {
            return;
        }
        GameObject[] maps = GameObject.FindGameObjectsWithTag("Area");
        foreach (GameObject map in maps) {
            // Component.name is the GameObject's name, which LoadArea set to the map name. Only
            // the first match is destroyed.
            if (map.GetComponent<Area>().name == name) {
                NetworkServer.Destroy(map);
                loadedMaps.Remove(name);
                break;
            }
        }
    }

    /// <summary>
    /// Reads the grid coordinates of the named map and loads every map on the same z whose x and y
    /// each differ by at most one cell, the named map included. For example, a map at (3, 5, 0)
    /// loads x from 2 to 4 and y from 4 to 6, up to nine maps. An unknown name leaves the
    /// coordinates at (0, 0, 0), so the maps around the origin are loaded.
    /// </summary>
    public void LoadAreasNear(string area) {
        Debug.Log("LoadAreasNear " + area);
        int x = 0;
        int y = 0;
        int z = 0;

        foreach (XmlNode node in Game.mapDocument.GetElementsByTagName("carte")) {
            if (node.Attributes["name"].Value == area) {
                x = Convert.ToInt32(node.Attributes["x"].Value);
                y = Convert.ToInt32(node.Attributes["y"].Value);
                z = Convert.ToInt32(node.Attributes["z"].Value);
                break;
            }
        }

        foreach (XmlNode node in Game.mapDocument.GetElementsByTagName("carte")) {
            int _x = Convert.ToInt32(node.Attributes["x"].Value);
            int _y = Convert.ToInt32(node.Attributes["y"].Value);
            int _z = Convert.ToInt32(node.Attributes["z"].Value);
            bool xOk = (_x == x || _x == x - 1 || _x == x + 1);
            bool yOk = (_y == y || _y == y - 1 || _y == y + 1);
            bool zOk = (_z == z);

            if (xOk && yOk && zOk) {
                string name = node.Attributes["name"].Value;
                LoadArea(name);
            }
        }
    }
    /// <summary>
    /// Matches on the Area component's areaName field, not on the GameObject name.
    /// </summary>
    public Area GetArea(string areaName) {
        GameObject[] areas = GameObject.FindGameObjectsWithTag("Area");
        foreach (GameObject area in areas) {
            Area a = area.GetComponent<Area>();
            if (a.areaName == areaName) {
                return a;
            }
        }
        return null;
    }
    /// <summary>
    /// Destroys every tagged area on this z layer at once and only on the local instance, since it
    /// does not go through NetworkServer.Destroy.
    /// </summary>
    public void UnloadAreas(float zindex) {
        GameObject[] areas = GameObject.FindGameObjectsWithTag("Area");
        foreach (GameObject area in areas) {
            if (Mathf.Approximately(area.transform.position.z, zindex)) {
                loadedMaps.Remove(area.name);
                DestroyImmediate(area);
            }
        }
    }

    /// <summary>
    /// An area is kept while any player is within 100 units of its center, found from its origin
    /// plus half its width and height. For example, an area at (0, 0) that is 40 wide and 20 high
    /// has its center at (20, 10), so a player at (110, 10), 90 away, keeps it loaded.
    /// </summary>
    public void UnloadAreas(bool force = false, float exceptZIndex = 0) {
        GameObject[] areas = GameObject.FindGameObjectsWithTag("Area");
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");

        foreach (GameObject area in areas) {
            Area a = area.GetComponent<Area>();
            Vector3 pos = new Vector3(a.width / 2f, a.height / 2f, 0);
            bool canUnload = true;
            foreach (GameObject player in players) {
                if (Vector2.Distance(player.transform.position, area.transform.position + pos) < 100.0f) {
                    canUnload = false;
                }
            }

            if (canUnload) {
                loadedMaps.Remove(area.name);
                NetworkServer.Destroy(area);
            }
        }
    }

    /// <summary>
    /// Server start-up: each "building" node becomes an instance of
    /// Resources/Buildings/&lt;name&gt; at its x and y. The method gives the instance a
    /// NetworkEntity carrying the saved instanceId, sets the building id and owner cid, then spawns
    /// it. On a request error it only logs, and no buildings are created.
    /// </summary>
    IEnumerator LoadWorld() {
        UnityWebRequest www = UnityWebRequest.Get(PlayerPrefs.GetString("web_path") + "load_world.php");

        yield return www.SendWebRequest();
        if(www.isNetworkError || www.isHttpError) {
            Debug.Log(www.error);
        }
        else {
            // Chargement des bâtiments
            string response = Util.GetWithoutBom(www.downloadHandler.data);
            Game.worldDocument = new XmlDocument();
            Game.worldDocument.LoadXml(response);
            foreach (XmlNode node in Game.worldDocument.GetElementsByTagName("building")) {
                Building prefab = Resources.Load<Building>("Buildings/" + node.Attributes["name"].Value);
                Vector3 pos = new Vector3(Util.ToFloat(node.Attributes["x"].Value), Util.ToFloat(node.Attributes["y"].Value), 0);
                GameObject newBuild = Instantiate(prefab.gameObject, pos, Quaternion.identity);
                Building build = newBuild.GetComponent<Building>();
                var ne = newBuild.AddComponent<NetworkEntity>();
                ne.instanceId = Convert.ToInt32(node.Attributes["instanceId"].Value);
                build.SetBuildingId(node.Attributes["id"].Value);
                build.Networkowner = node.Attributes["cid"].Value;
                NetworkServer.Spawn(newBuild);
            }
        }
    }

    private void OnApplicationQuit() {
        if (NetworkHandler.instance.isServer) {
            SaveWorld();
        }
    }

    /// <summary>
    /// Builds a document with the root element "world", holding "groups" (each group's member cids,
    /// joined by commas), "buildings" and an empty "character" element. Player documents are posted
    /// one by one, and the world document is posted last.
    /// </summary>
    public void SaveWorld() {
        XmlDocument xmlDoc = new XmlDocument();

        XmlElement root = xmlDoc.CreateElement("buildings");
        XmlElement worldNode = xmlDoc.CreateElement("world");

        GameObject[] groups = GameObject.FindGameObjectsWithTag("PlayerGroup");



        XmlElement groupsNode = xmlDoc.CreateElement("groups");

        foreach (var group in groups) {
            var pgroup = group.GetComponent<PlayerGroup>();
            XmlElement groupNode = xmlDoc.CreateElement("group");
            var playersCids = new List<string>();
            foreach (var player in pgroup.players) {
                // Each group member's network id is resolved to its live object in order to read
                // the character id.
                var go = NetworkServer.FindLocalObject(player.player);
                playersCids.Add(go.GetComponent<Player>().cid.ToString());
            }

            var attr = xmlDoc.CreateAttribute("players");
            attr.Value = string.Join(",", playersCids.ToArray());
            groupNode.Attributes.Append(attr);
            groupsNode.AppendChild(groupNode);
        }

        worldNode.AppendChild(groupsNode);

        GameObject[] buildings = GameObject.FindGameObjectsWithTag("Building");
        foreach (GameObject building in buildings) {
            Building b = building.GetComponent<Building>();
            if (b == null) continue;
            
            // Importing with deep set to false copies the element and its attributes but no
            // children. Item nodes and stock nodes are appended as children below.
            XmlNode node = xmlDoc.ImportNode(Building.GetBuildingNode(b), false);

            // The saved instanceId is overwritten with the live NetworkEntity value, so a building
            // moved to another instance is saved with its current one.
            var attr = node.Attributes["instanceId"];
            attr.Value = building.GetComponent<NetworkEntity>().instanceId.ToString();

            var itemNodes = Building.GetBuildingItemNodes(b, true);
            foreach (var item in itemNodes) {
                node.AppendChild(xmlDoc.ImportNode(item, true));
            }
            var definitionNodes = Building.GetBuildingItemNodes(b, false);
            var i = 0;
            // i walks stock.quantities and stock.prices in step with stock.items, so the three
            // lists share one order.
            foreach (Item item in b.stock.items) {
                XmlNode itemNode = xmlDoc.CreateNode(XmlNodeType.Element, "buildingItem", "");
                // The first definition whose name equals the item title supplies the id attribute.
                // When none matches, the node is written without an id.
                foreach (var definition in definitionNodes) {
                    if (definition.Attributes["name"].Value == item.title) {
                        XmlAttribute idAttr = xmlDoc.CreateAttribute("id");
                        idAttr.Value = definition.Attributes["id"].Value;
                        itemNode.Attributes.Append(idAttr);
                        break;
                    }
                }
                XmlAttribute attrName = xmlDoc.CreateAttribute("name");
                attrName.Value = item.title;
                itemNode.Attributes.Append(attrName);
                XmlAttribute attrQty = xmlDoc.CreateAttribute("qty");
                attrQty.Value = b.stock.quantities[i].ToString();
                itemNode.Attributes.Append(attrQty);
                XmlAttribute attrEquiped = xmlDoc.CreateAttribute("equiped");
                attrEquiped.Value = "0";
                itemNode.Attributes.Append(attrEquiped);
                XmlAttribute attrSellPrice = xmlDoc.CreateAttribute("sellPrice");
                attrSellPrice.Value = b.stock.prices[i].ToString();
                itemNode.Attributes.Append(attrSellPrice);
                node.AppendChild(itemNode);
                i++;
            }
            root.AppendChild(node);
        }
        worldNode.AppendChild(root);

        XmlElement playerRoot = xmlDoc.CreateElement("character");
        
        // SavePlayer removes a document from playersToSave only after its request yields, so the
        // list is not changed while this loop runs over it.
        foreach (var player in playersToSave) {
            XmlNode node = player.GetElementsByTagName("character").Item(0);
            WWWForm _form = new WWWForm();
            _form.AddField("uid", Util.encrypt(node.Attributes["uid"].Value, "ENCRYPTION_KEY_PLACEHOLDER"));
            _form.AddField("ivs", Util.ivs);
            _form.AddField("playerData", player.OuterXml);
            Debug.Log(player.OuterXml);
            Debug.Log("Saving " + node.Attributes["name"]?.Value);
            StartCoroutine(SavePlayer(_form, player));
        }

        worldNode.AppendChild(playerRoot);

        xmlDoc.AppendChild(worldNode);
        WWWForm form = new WWWForm();
        
        form.AddField("password", Util.encrypt("saveWorld","ENCRYPTION_KEY_PLACEHOLDER"));
        form.AddField("saveData", xmlDoc.OuterXml);
        form.AddField("ivs", Util.ivs);
        Debug.Log(xmlDoc.OuterXml);
        StartCoroutine(SaveWorld(form));
    }

    private IEnumerator SavePlayer(WWWForm form, XmlDocument player) {
        UnityWebRequest www = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "save_character.php", form);

        yield return www.SendWebRequest();
        if(www.isNetworkError || www.isHttpError) {
            Debug.LogError(www.error);
        }
        else {
            Debug.Log(Util.GetWithoutBom(www.downloadHandler.data));
            // Removal happens only here, on success; on a failure the document stays in
            // playersToSave and is sent again by the next SaveWorld.
            World.instance.playersToSave.Remove(player);
            Debug.Log("saved player");
        }
    }
    private IEnumerator SaveWorld(WWWForm form) {
        UnityWebRequest www = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "save_world.php", form);

        yield return www.SendWebRequest();
        if(www.isNetworkError || www.isHttpError) {
            Debug.Log(www.error);
        }
        else {
            string response = Util.GetWithoutBom(www.downloadHandler.data);
            Debug.Log("Saving world");
            Debug.Log(response);
        }
    }
    /// <summary>
    /// Removes the building from each in-memory player document: the first "building" node whose
    /// cid equals the owner and whose id equals the building id is taken out of the document's
    /// first "buildings" element. The networked object is destroyed afterwards.
    /// </summary>
    public void RemoveBuilding(Building building) {
        // Retirer de la base de données
        foreach (DictionaryEntry ee in Game.players) {
            XmlDocument val = (XmlDocument)ee.Value;
            XmlNodeList buildingRoot = val.GetElementsByTagName("buildings");
            foreach (XmlNode b in val.GetElementsByTagName("building")) {
                // The owner's building with this building's id is removed, at most one per player
                // document.
                if (b.Attributes["cid"].Value == building.owner && b.Attributes["id"].Value == building.GetBuildingId()) {
                    buildingRoot[0].RemoveChild(b);
                    // GetElementsByTagName returns a live list, so the loop stops right after the
                    // removal instead of going on over the changed list.
                    break;
                }
            }
        }
        // Retirer de l'instance du serveur
        NetworkServer.Destroy(building.gameObject);
    }
}
