/*
 * Lets a player place one building of a scheme's type, from preview on the client to creation on
 * the server. On the client, Use opens a floating preview and makes this item the static current
 * one. SetFloatingBuilding moves the preview and colours its outline by collision, and Pose sends
 * a request on message 2500. On the server, OnServerBuildFromScheme checks the player's XML for
 * the scheme item and for an existing building of that title, then tests for overlap. A built
 * building is recorded in both the player and world documents and spawned, and the same message
 * comes back with res -1 (already owned), 0 (blocked) or 1 (built).
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Xml;
using System.Linq;

public class BuildingSchemeItem : Item
{
    /// <summary>
    /// The item whose preview is on screen, or null when none is. Being static, it lets a new Use
    /// remove the preview of any other scheme first, so at most one preview exists.
    /// </summary>
    public static BuildingSchemeItem current = null;

    public static void OnServerBuildFromScheme(NetworkMessage netMsg)
    {
        BuildFromSchemeMessage msg = netMsg.ReadMessage<BuildFromSchemeMessage>();
        // The same id picks the player's cached XML document and addresses the reply.
        int connectionId = netMsg.conn.connectionId;
        // xml cache
        XmlDocument netDoc = (XmlDocument)Game.players[connectionId];
        // find item
        foreach (XmlNode _item in netDoc.GetElementsByTagName("item"))
        {
            // The client sets msg.scheme from the item's object name in Pose, so a build goes
            // ahead only if the player's XML lists an item of that name.
            if (_item.Attributes["name"].Value == msg.scheme)
            {
                // get building sheme item
                BuildingSchemeItem building = Resources.Load<BuildingSchemeItem>("Items/" + msg.scheme);
                // If no prefab loads under that name, the loop goes on to later items and, with no
                // other match, no reply is sent.
                if (building)
                {
                    XmlNodeList buildingsNode = netDoc.GetElementsByTagName("buildings");
                    // check if already has one
                    foreach (XmlNode building_ in netDoc.GetElementsByTagName("building"))
                    {
                        // Duplicates are matched by building title, not by scheme name; a match
                        // sets res to -1, which skips the build but still sends a reply.
                        if (building_.Attributes["name"].Value == building.schemeBuilding.title)
                        {
                            msg.res = -1;
                        }
                    }
                    // building builidng
                    if (msg.res == 0)
                    {
                        // The first character node supplies the owner id and the instanceId given
                        // to the new building.
                        XmlNode character = netDoc.GetElementsByTagName("character")[0];
                        // The building is instantiated at the requested spot before the overlap
                        // test because OverlapCollider checks a collider where it currently
                        // stands.
                        GameObject buildingGameObject = GameObject.Instantiate(building.schemeBuilding.gameObject, new Vector3(msg.x, msg.y, 0f), Quaternion.identity);
                        // check collisions
                        Collider2D[] cols = new Collider2D[1];
                        ContactFilter2D filter;
                        filter = new ContactFilter2D();
                        // Trigger colliders are left out, so only solid colliders block placement;
                        // the client preview uses the same filter.
                        filter.useTriggers = false;
                        // A one-slot result array is enough, since only whether the count is zero
                        // matters.
                        if (Physics2D.OverlapCollider(buildingGameObject.GetComponent<Collider2D>(), filter, cols) == 0)
                        {
                            Building newBuilding = buildingGameObject.GetComponent<Building>();
                            // The structure value set here is the one copied into the XML
                            // "structure" attribute below.
                            newBuilding.Networkstructure = 1;
                            // This owner id is also written as the "cid" attribute.
                            newBuilding.Networkowner = character.Attributes["id"].Value;

                            XmlElement buildingXmlNode = netDoc.CreateElement("building");
                            XmlAttribute name = netDoc.CreateAttribute("name");
                            name.Value = building.schemeBuilding.title;
                            buildingXmlNode.Attributes.Append(name);
                            XmlAttribute structure = netDoc.CreateAttribute("structure");
                            structure.Value = newBuilding.structure.ToString();
                            buildingXmlNode.Attributes.Append(structure);
                            XmlAttribute structureMax = netDoc.CreateAttribute("structureMax");
                            structureMax.Value = newBuilding.structureMax.ToString();
                            buildingXmlNode.Attributes.Append(structureMax);
                            XmlAttribute _x = netDoc.CreateAttribute("x");
                            _x.Value = newBuilding.transform.position.x.ToString();
                            buildingXmlNode.Attributes.Append(_x);
                            XmlAttribute _y = netDoc.CreateAttribute("y");
                            _y.Value = newBuilding.transform.position.y.ToString();
                            buildingXmlNode.Attributes.Append(_y);

                            buildingXmlNode.SetAttribute("cid", newBuilding.owner);
                            // The new id is one more than the highest building id in the world
                            // document. With ids 3 and 7 it is 8; with no buildings DefaultIfEmpty
                            // gives 0, so the id is 1.
                            buildingXmlNode.SetAttribute("id", (Game.worldDocument.GetElementsByTagName("building").Cast<XmlNode>().Select(n => System.Convert.ToInt32(n.Attributes["id"].Value)).DefaultIfEmpty(0).Max() + 1).ToString());
                            // The player document holds the building under its first "buildings"
                            // element.
                            buildingsNode[0].AppendChild(buildingXmlNode);
                            // The world document holds it as World.LoadWorld's buildings, for Building.Start and World.SaveWorld.
                            XmlElement worldNode = (XmlElement)Game.worldDocument.ImportNode(buildingXmlNode, false);
                            // Only the world copy carries instanceId, taken from the character,
                            // and the NetworkEntity below gets the same number.
                            worldNode.SetAttribute("instanceId", character.Attributes["instanceId"].Value);
                            Game.worldDocument.GetElementsByTagName("buildings")[0].AppendChild(worldNode);
                            newBuilding.SetBuildingId(buildingXmlNode.GetAttribute("id"));
                            buildingGameObject.AddComponent<NetworkEntity>().instanceId = System.Convert.ToInt32(worldNode.GetAttribute("instanceId"));

                            msg.res = 1;

                            // update for all observers
                            NetworkServer.Spawn(buildingGameObject);
                        }
                        else
                        {
                            // The trial instance is removed at once, so nothing is left behind and
                            // res stays 0 in the reply.
                            GameObject.DestroyImmediate(buildingGameObject);
                        }
                    }

                    // response
                    NetworkServer.SendToClient(connectionId, 2500, msg);
                    // Stops after the first matching scheme item, so a request gets at most one
                    // reply.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Prefab this scheme builds; its title is the key used for the one-per-player check on both
    /// client and server.
    /// </summary>
    public Building schemeBuilding;
    /// <summary>
    /// Placement preview made by Use; it is null again after RemoveFloatingBuilding.
    /// </summary>
    private Building floatingBuilding;
    /// <summary>
    /// Collider of the preview, tested by BuildingCollides.
    /// </summary>
    private Collider2D buildingCollider;

    /// <summary>
    /// The ownership check here looks at scene objects tagged "Building" whose owner equals the
    /// character id as text; the server repeats the check against XML.
    /// </summary>
    public override void Use(UIInventoryItem inventoryItem)
    {
        foreach (GameObject building in GameObject.FindGameObjectsWithTag("Building"))
        {
            Building building_ = building.GetComponent<Building>();
            if (building_.owner == Game.characterId.ToString() && schemeBuilding.title == building_.title)
            {
                UITchat.instance.AddTchatMessage("Un bâtiment de ce type est déjà en votre possession. Détruisez-le pour en ajouter un nouveau.", "events");
                return;
            }
        }

        // SET BUILDING TO PLACE IN GAME
        UIGame.instance.ToggleInventory();
        // Any preview already open, from this or another scheme, is destroyed before the new one
        // is made.
        if (BuildingSchemeItem.current)
            BuildingSchemeItem.current.RemoveFloatingBuilding();
        // The preview starts at the origin and is moved and activated by SetFloatingBuilding.
        floatingBuilding = GameObject.Instantiate(schemeBuilding, Vector3.zero, Quaternion.identity);
        floatingBuilding.SetPlacing(true);
        buildingCollider = floatingBuilding.GetComponent<Collider2D>();
        BuildingSchemeItem.current = this;
    }

    /// <summary>
    /// Needs a preview from Use. The outline is green where the spot is free and red where it
    /// overlaps something.
    /// </summary>
    public void SetFloatingBuilding(float x, float y)
    {
        // update building transform
        floatingBuilding.gameObject.SetActive(true);
        floatingBuilding.transform.position = new Vector3(x, y, 0f);
        Targetable targ = floatingBuilding.GetComponent<Targetable>();
        if (!BuildingCollides())
        {
            targ.SetOutline(true, Color.green);
            return;
        }
        targ.SetOutline(true, Color.red);
    }

    /// <summary>
    /// With no collider the answer is true, so Pose refuses. After RemoveFloatingBuilding the
    /// destroyed collider counts as missing in Unity, which also gives true.
    /// </summary>
    public bool BuildingCollides()
    {
        if (!buildingCollider)
            return true;

        ContactFilter2D filter;
        filter = new ContactFilter2D();
        filter.useTriggers = false;

        Collider2D[] cols = new Collider2D[1];
        return Physics2D.OverlapCollider(buildingCollider, filter, cols) > 0;
    }

    public void RemoveFloatingBuilding()
    {
        GameObject.DestroyImmediate(floatingBuilding.gameObject);
        floatingBuilding = null;
    }

    /// <summary>
    /// Does nothing while the preview overlaps. Otherwise it removes the preview and clears current
    /// before sending, so the result only arrives in the server's reply on 2500, where the overlap
    /// is checked again.
    /// </summary>
    public void Pose(float wantedX, float wantedY)
    {
        if (BuildingCollides())
            return;

        // create new building
        RemoveFloatingBuilding();
        BuildingSchemeItem.current = null;
        BuildFromSchemeMessage msg = new BuildFromSchemeMessage
        {
            player = Player.current.netId,
            scheme = name,
            x = wantedX,
            y = wantedY,
            res = 0
        };
        NetworkHandler.instance.client.Send(2500, msg);
    }
}
