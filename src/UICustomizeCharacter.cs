/*
 * Character creation: a preview character is edited through a skin panel and a hair panel, each
 * holding one child per gender, and RegisterCharacter sends the choices to the server. The
 * server's WaitForCharacterRegister posts them to a web script and relays the XML reply under the
 * same message type. OnClientCreateCharacter reads the reply's res attribute and either moves to
 * character selection or logs a failure. lastPanel links panel switching, color picking and gender
 * changes, so a panel must be set before the gender.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Xml;
using UnityEngine.SceneManagement;

/// <summary>
/// Carries the character choices to the server, and in res carries the web reply back to the
/// client.
/// </summary>
public class CreateCharacterMessage : MessageBase
{
    public string uid;
    public string ivs;
    public string name;
    public string gender;
    public string skinColor;
    public string hair;
    public string hairColor;
    public string res;

    public CreateCharacterMessage()
    {
    }

    /// <summary>
    /// Deserialize reads the strings back by position, so this order must match it exactly.
    /// </summary>
    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(uid);
        writer.Write(ivs);
        writer.Write(name);
        writer.Write(gender);
        writer.Write(skinColor);
        writer.Write(hair);
        writer.Write(hairColor);
        writer.Write(res);
    }

    public override void Deserialize(NetworkReader reader)
    {
        uid = reader.ReadString();
        ivs = reader.ReadString();
        name = reader.ReadString();
        gender = reader.ReadString();
        skinColor = reader.ReadString();
        hair = reader.ReadString();
        hairColor = reader.ReadString();
        res = reader.ReadString();
    }
}

public class UICustomizeCharacter : MonoBehaviour
{
    /// <summary>
    /// Message type shared by the request and the server's reply.
    /// </summary>
    private const short CreateCharacterMsgType = 1003;

    public GameObject skinPanel;
    public GameObject hairPanel;
    public Button validateBtn;
    public BigCharacter playerBigCharacter;
    public InputField characterName;
    public string gender = "Male";
    /// <summary>
    /// Panel shown most recently; SelectColor and SetGender depend on it.
    /// </summary>
    GameObject lastPanel;

    void Start()
    {
        // The skin panel is selected first because SetGender reads lastPanel.
        SetActivePanel("skin");
        SetGender(gender);
        NetworkHandler.instance.client.RegisterHandler(CreateCharacterMsgType, OnClientCreateCharacter);
    }

    void Update()
    {

    }

    public void SelectHair(GameObject hairObj)
    {
        playerBigCharacter.SetHair(hairObj);
    }

    public void SelectColor(GameObject colorObj)
    {
        // A color swatch applies to skin or hair depending on which panel is open.
        if (lastPanel.GetInstanceID() == skinPanel.GetInstanceID())
        {
            playerBigCharacter.SetSkinColor(colorObj.GetComponent<Image>().color);
        }
        else if (lastPanel.GetInstanceID() == hairPanel.GetInstanceID())
        {
            playerBigCharacter.SetHairColor(colorObj.GetComponent<Image>().color);
        }
    }

    /// <summary>
    /// "skin" and "cheveux" map to their panels, null maps to the last panel, and any other name
    /// maps to null.
    /// </summary>
    GameObject GetPanelByName(string name)
    {
        GameObject panel = null;

        if (name == null)
            panel = this.lastPanel;
        else if (name.Equals("skin"))
            panel = this.skinPanel;
        else if (name.Equals("cheveux"))
            panel = this.hairPanel;

        return panel;
    }

    public void SetActivePanel(string name)
    {
        if (string.IsNullOrEmpty(name))
            return;

        var panel = GetPanelByName(name);
        SetActivePanel(panel);
    }

    public void SetActivePanel(GameObject panel = null)
    {
        if (panel == null)
            return;

        // Only the child named after the current gender is toggled, showing it in the chosen panel
        // and hiding it in the other.
        skinPanel.transform.Find(this.playerBigCharacter.gender).gameObject.SetActive(panel.GetInstanceID() == skinPanel.GetInstanceID());
        hairPanel.transform.Find(this.playerBigCharacter.gender).gameObject.SetActive(panel.GetInstanceID() == hairPanel.GetInstanceID());

        this.lastPanel = panel;
    }

    public void SetGender(string g)
    {
        string cg = this.playerBigCharacter.gender;
        // The old gender's child must be hidden before the gender changes, since SetActivePanel
        // afterwards looks up only the new gender's child.
        this.lastPanel.transform.Find(cg).gameObject.SetActive(false);

        this.playerBigCharacter.SetGender(g);
        // Switching gender resets skin color, hair color and hairstyle to fixed defaults.
        this.playerBigCharacter.SetSkinColor(new Color(1f, 0.81f, 0.56f));
        this.playerBigCharacter.SetHairColor(new Color(0.14f, 0.08f, 0f));
        this.playerBigCharacter.SetHair("");

        SetActivePanel(this.lastPanel);
    }

    public void GotoCharacterSelection()
    {
        SceneManager.LoadScene("selection du personnage");
    }

    public void RegisterCharacter()
    {
        playerBigCharacter.characterName = this.characterName.text;

        CreateCharacterMessage msg = new CreateCharacterMessage()
        {
            uid = Game.playerId,
            ivs = Util.ivs,
            name = this.playerBigCharacter.characterName,
            gender = this.playerBigCharacter.gender,
            skinColor = this.playerBigCharacter.skinColor.ToString(),
            hair = this.playerBigCharacter.hair,
            hairColor = this.playerBigCharacter.hairColor.ToString(),
        };

        // Hidden until the server replies, so the request can't be sent twice.
        this.validateBtn.gameObject.SetActive(false);
        NetworkHandler.instance.client.Send(CreateCharacterMsgType, msg);
    }

    /// <summary>
    /// Server coroutine; the form fields are the message's fields apart from res.
    /// </summary>
    public static IEnumerator WaitForCharacterRegister(CreateCharacterMessage msg, NetworkConnection client)
    {
        var form = new WWWForm();
        form.AddField("uid", msg.uid);
        form.AddField("ivs", msg.ivs);
        form.AddField("name", msg.name);
        form.AddField("gender", msg.gender);
        form.AddField("skin_color", msg.skinColor);
        form.AddField("hair", msg.hair);
        form.AddField("hair_color", msg.hairColor);

        var req = UnityEngine.Networking.UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "create_character.php", form);
        yield return req.SendWebRequest();
        // Network or HTTP failures become a res="0" reply, so the client always receives XML it
        // can parse.
        if (req.isNetworkError || req.isHttpError)
        {
            Debug.Log(req.error);
            msg.res = "<response res=\"0\"/>";
            NetworkServer.SendToClient(client.connectionId, CreateCharacterMsgType, msg);
        }
        else
        {
            string resp = Util.GetWithoutBom(req.downloadHandler.data);

            msg.res = resp;
            NetworkServer.SendToClient(client.connectionId, CreateCharacterMsgType, msg);
        }
        // The request is released after the reply is sent, in both branches.
        req.Dispose();
    }

    public void OnClientCreateCharacter(NetworkMessage netMsg)
    {
        // Re-enabled on every reply, whether or not it succeeded.
        this.validateBtn.gameObject.SetActive(true);

        var msg = netMsg.ReadMessage<CreateCharacterMessage>();
        Debug.Log(msg.res);

        var d = new XmlDocument();
        // With no resolver, external resources referenced by the reply are not fetched while
        // parsing.
        d.XmlResolver = null;
        d.LoadXml(msg.res);

        // Only res="1" counts as success; the res="0" reply from a failed request falls through to
        // the error log.
        if (d.DocumentElement.Attributes["res"].Value == "1")
        {
            GotoCharacterSelection();
        }
        else
        {
            Debug.LogError("Erreur à la création du personnage.");
        }
    }
}
