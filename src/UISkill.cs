/*
 * Handles skills on both server and client. Static server methods find a player's Skill components
 * in the active scene, apply a skill use, store bar slots and add new skills to the player's XML
 * document. The instance side fills the client's skill panel. ServerAddSkillToPlayer writes the
 * skill into the document, notifies the player object and sends message 4000 with an
 * AddSkillToPlayerMessage. AddSkill builds a panel slot and places a skill that has a saved bar
 * index on UISkillBar without resending that index.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Xml;

public class AddSkillToPlayerMessage : UnityEngine.Networking.MessageBase
{
    public uint cid;
    public string skill;

    /// <summary>
    /// Deserialize must read fields in the order they are written here: packed cid first, then
    /// skill.
    /// </summary>
    public override void Serialize(UnityEngine.Networking.NetworkWriter writer)
    {
        writer.WritePackedUInt32(cid);
        writer.Write(skill);
    }

    public override void Deserialize(UnityEngine.Networking.NetworkReader reader)
    {
        cid = reader.ReadPackedUInt32();
        skill = reader.ReadString();
    }
}

public class UISkill : MonoBehaviour
{
    public static UISkill instance;
    public Text title;
    public Image icon;
    public Text description;
    public GameObject skillSlotPrefab;
    public GameObject skillSlots;

    public UISkill()
    {
        // Assigned at construction, so instance points at the most recently built UISkill.
        instance = this;
    }

    /// <summary>
    /// Scans the active objects under every root of the active scene and returns the first Skill
    /// whose owner and title both match, or null.
    /// </summary>
    public static Skill ServerGetSkill(string title, NetworkInstanceId owner)
    {
        Scene scene = SceneManager.GetActiveScene();
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (Skill skill in root.GetComponentsInChildren<Skill>())
            {
                if (skill.owner == owner && skill.title == title)
                    return skill;
            }
        }
        return null;
    }

    /// <summary>
    /// When no skill is passed, it is looked up by title and user. The use is broadcast with id
    /// 4100 only when ServerCanUse and OnServerEffect both succeed; otherwise the method returns
    /// null.
    /// </summary>
    public static Skill ServerUseSkill(UseSkillMessage msg, Skill skill = null)
    {
        if (skill == null) skill = ServerGetSkill(msg.title, msg.user);
        if (skill && skill.ServerCanUse(msg))
        {
            if (skill.OnServerEffect(msg))
            {
                NetworkHandler.instance.SendToPlayers(NetworkServer.FindLocalObject(msg.user), 4100, msg);
                return skill;
            }
        }
        return null;
    }

    public static void OnServerSetSkillIndex(NetworkMessage netMsg)
    {
        SkillIndexMessage msg = netMsg.ReadMessage<SkillIndexMessage>();

        GameObject ownerObject = NetworkServer.FindLocalObject(msg.owner);
        if (ownerObject == null)
            return;
        NetworkIdentity ownerIdentity = ownerObject.GetComponent<NetworkIdentity>();
        // The request is ignored unless the owner object belongs to the connection that sent it,
        // so a client only moves its own skills.
        if (ownerIdentity == null || ownerIdentity.connectionToClient != netMsg.conn)
            return;
        
        Scene scene = SceneManager.GetActiveScene();
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (Skill skill in root.GetComponentsInChildren<Skill>())
            {
                // Only the first skill matching both title and owner gets the index; an index of
                // -1 means the skill is off the bar.
                if (skill.title == msg.skill && skill.owner == msg.owner)
                {
                    skill.NetworkbarIndex = msg.index;
                    return;
                }
            }
        }
        return;
    }

    public static void ServerAddSkillToPlayer(NetworkConnection conn, string skill)
    {
        int connId = conn.connectionId;
        // The player's document is looked up by connection id, and the new skill goes under the
        // first skills element.
        XmlDocument doc = (XmlDocument)Game.players[connId];
        XmlNodeList nodes = doc.GetElementsByTagName("skills"); // we get only get an element

        //Check wether le joueur possède déjà cette compétence
        foreach (XmlNode nodesSkills in doc.GetElementsByTagName("skill"))
        {
            // A skill already present by name is neither added again nor announced.
            if (nodesSkills.Attributes["name"].Value == skill)
                return;
        }

        //Enregistre cette compétence dans txt
        XmlNode nodeSkill = doc.CreateNode(XmlNodeType.Element, "skill", "");
        XmlAttribute newAttributeNodeSkill = doc.CreateAttribute("name");
        newAttributeNodeSkill.Value = skill;
        nodeSkill.Attributes.Append(newAttributeNodeSkill);

        newAttributeNodeSkill = doc.CreateAttribute("level");
        newAttributeNodeSkill.Value = "1";
        nodeSkill.Attributes.Append(newAttributeNodeSkill);

        newAttributeNodeSkill = doc.CreateAttribute("xp");
        newAttributeNodeSkill.Value = "0";
        nodeSkill.Attributes.Append(newAttributeNodeSkill);

        // A new skill starts off the bar, with level 1, xp 0 and bar index -1.
        newAttributeNodeSkill = doc.CreateAttribute("barIndex");
        newAttributeNodeSkill.Value = "-1";
        nodeSkill.Attributes.Append(newAttributeNodeSkill);
        nodes[0].AppendChild(nodeSkill);

        // notify all clients about the change, fill in skill UI.
        conn.playerControllers[0].gameObject.SendMessage("OnServerAddSkill",
                                                         skill,
                                                         SendMessageOptions.DontRequireReceiver);

        // send message to client
        AddSkillToPlayerMessage msg = new AddSkillToPlayerMessage()
        {
            skill = skill
        };

        NetworkServer.SendToClient(conn.connectionId, 4000, msg);
    }

    public Skill GetSkill(string title)
    {
        foreach (Transform t in skillSlots.transform)
        {
            UISkillItem itm = t.GetComponent<UISkillItem>();
            // Only direct children of skillSlots are searched, and the first title match wins.
            if (itm && itm.skill.title.Equals(title))
                return itm.skill;
        }
        return null;
    }

    public bool HasSkill(Skill skill)
    {
        // Inactive slots count too, because GetComponentsInChildren is called with true.
        foreach (UISkillItem slot in skillSlots.GetComponentsInChildren<UISkillItem>(true))
        {
            if (slot && slot.skill == skill) //Compare si les skills sont les mêmes
                return true;
        }
        return false;
    }

    public bool HasSkill(string title)
    {
        foreach (UISkillItem slot in skillSlots.GetComponentsInChildren<UISkillItem>(true))
        {
            if (slot && slot.skill.title == title)
                return true;
        }
        return false;
    }

    public void SetCurrentSkill(Skill skill)
    {
        title.text = skill.title;
        icon.sprite = skill.icon;
        // White leaves the sprite's own colours untinted.
        icon.color = Color.white;
        description.text = skill.description;
    }

    public void AddSkill(Skill skill)
    {
        // instantiate the prefab
        GameObject go = Instantiate(skillSlotPrefab, Vector3.zero, Quaternion.identity) as GameObject;
        go.transform.SetParent(skillSlots.transform, false);

        // fill in all UI values (including icon)
        go.GetComponent<UISkillItem>().skill = skill;
        // Index != -1
        if(skill.draggable && skill.barIndex != -1)
        {
            // Passing false for saveIndex restores the stored slot without sending its index back
            // to the server.
            UISkillBar.instance.AddSkill(skill, skill.barIndex,false);
        }
    }
}
