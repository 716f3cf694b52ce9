/*
 * Runs the character selection screen on the client, and its static coroutines run the matching
 * web requests on the server. Three message ids each pair a client send with a server coroutine
 * and a client handler: 1006 lists characters, 1005 selects one to play and 1004 deletes one. The
 * client builds one preview object per character node. characterIndex points into both the
 * characters array and characterNodes, which share the same order. Start registers the handlers
 * before LoadCharacters sends the first request, and the play button stays disabled while a list
 * or selection reply is pending.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UISelectCharacter : MonoBehaviour
{
    /// <summary>
    /// Set in Start, so it refers to the most recently started selection screen.
    /// </summary>
    public static UISelectCharacter instance;

    public Text characterName; // we are just showing the name of current character

    public GameObject background;
    public GameObject characterPrefab;

    /// <summary>
    /// Preview objects are built from characterNodes in the same order, so an index into one is an
    /// index into the other.
    /// </summary>
    public GameObject[] characters;
    public int characterIndex;


    // delete
    /// <summary>
    /// Panel de suppression
    /// </summary>
    public GameObject deletionPanel;
    /// <summary>
    /// Champ du panel de suppression dans lequel l'utilisateur écrira SUPPRIMER pour confirmer la suppression
    /// </summary>
    public InputField deletionField;
    public Button deletionButton;

    public Button playBtn;

    /// <summary>
    /// Holds the character nodes from the last list reply; PlayCharacter reads the map, position
    /// and id of the selected entry from here.
    /// </summary>
    private XmlNodeList characterNodes;

    /// <summary>
    /// Asks the web server for the characters of the player and sends them back to the client,
    /// without the characters that are already in use.
    /// </summary>
    /// <param name="msg">the message from the player</param>
    /// <param name="client">the connection of the player</param>
    public static IEnumerator WaitForCharacterList(CharacterListMessage msg, NetworkConnection client)
    {
        WWWForm form = new WWWForm();
        form.AddField("uid", msg.uid.ToString());
        form.AddField("ivs", msg.ivs);

        UnityWebRequest req = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "list_characters.php", form);
        yield return req.SendWebRequest();

        // On failure the error is only logged and no 1006 reply is sent back to the client.
        if (req.isNetworkError || req.isHttpError)
        {
            Debug.Log(req.error);
        }
        else
        {
            string txt = Util.GetWithoutBom(req.downloadHandler.data);
            XmlDocument doc = new XmlDocument();
            // With no resolver, parsing does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(txt);
            XmlNodeList nodes = doc.GetElementsByTagName("character");

            // characters that are already played
            List<XmlNode> inUse = new List<XmlNode>();
            // Each entry of Game.players holds the XML document of a character already being
            // played, and the id of its first character element is compared with every listed id.
            foreach (DictionaryEntry entry in Game.players)
            {
                XmlNode playing = ((XmlDocument)entry.Value).GetElementsByTagName("character").Item(0);
                foreach (XmlNode node in nodes)
                {
                    if (node.Attributes["id"].Value == playing.Attributes["id"].Value)
                    {
                        inUse.Add(node);
                    }
                }
            }

            // Removal waits until after the scan because the node list from GetElementsByTagName
            // follows the document as it changes. RemoveChild expects each character element to
            // sit directly under the last child of the document's last top-level node.
            foreach (XmlNode node in inUse)
            {
                doc.LastChild.LastChild.RemoveChild(node);
            }

            msg.res = doc.OuterXml;
            // The filtered XML travels back in res under the same 1006 id that the client listens
            // on.
            NetworkServer.SendToClient(client.connectionId, 1006, msg);
        }
        req.Dispose();
    }

    private void Start()
    {
        instance = this;
        // Handlers are registered before LoadCharacters sends its request, so the 1006 reply has a
        // receiver.
        NetworkHandler.instance.client.RegisterHandler(1004, OnClientDeleteCharacter);
        NetworkHandler.instance.client.RegisterHandler(1005, OnClientSelectCharacter);
        NetworkHandler.instance.client.RegisterHandler(1006, OnClientListCharacters);

        characterIndex = 0;
        // Playing stays impossible until a list arrives with at least one character.
        playBtn.enabled = false;
        LoadCharacters();
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Method that will send message to our server to get list of characters
    /// </summary>
    public void LoadCharacters()
    {
        CharacterListMessage listCharactersMsg = new CharacterListMessage() { uid = Game.playerId, ivs = Util.ivs };
        NetworkHandler.instance.client.Send(1006, listCharactersMsg);
    }

    /// <summary>
    /// This methode will recieve each character of author and show them into game
    /// </summary>
    /// <param name="netMsg">server message</param>
    public void OnClientListCharacters(NetworkMessage netMsg)
    {
        CharacterListMessage msg = netMsg.ReadMessage<CharacterListMessage>();
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(msg.res);

        // Also stored in Game.playerCharacterList; characterNodes and characters both follow the
        // reply's order.
        Game.playerCharacterList = doc.GetElementsByTagName("character"); // store the list of characters into our game class
        characterNodes = Game.playerCharacterList;
        characters = new GameObject[characterNodes.Count];

        for (int i = 0; i < characterNodes.Count; i++)
        {
            XmlNode node = characterNodes[i];
            characters[i] = Instantiate(characterPrefab);
            BigCharacter character = characters[i].GetComponent<BigCharacter>();

            // Each preview goes under the UI child, just after the background in sibling order, so
            // it draws above the background.
            character.transform.SetParent(transform.Find("UI"), false);
            character.transform.SetSiblingIndex(background.transform.GetSiblingIndex() + 1);

            character.characterName = node.Attributes["name"].Value;
            character.SetGender(node.Attributes["gender"].Value);
            character.SetSkinColor(Util.RGBAStringToColor(node.Attributes["skin_color"].Value));

            character.SetHair(node.Attributes["hair"].Value);
            character.SetHairColor(Util.RGBAStringToColor(node.Attributes["hair_color"].Value));

            character.UnsetWearableItems();
            // Only items whose equiped attribute is exactly "1" are worn. Each is loaded from
            // Resources under Items by its name, and a missing asset is logged and skipped.
            foreach (XmlNode item in node.SelectNodes("items//item"))
            {
                if (item.Attributes["equiped"].Value == "1")
                {
                    WearableItem wearableItem = Resources.Load<WearableItem>("Items/" + item.Attributes["name"].Value);
                    if (wearableItem)
                    {
                        character.SetWearableItem(wearableItem);
                    }
                    else
                    {
                        Debug.LogError("Could not load WearableItem " + item.Attributes["name"].Value);
                    }
                }
            }
        }

        // An empty reply leaves play disabled.
        playBtn.enabled = characters.Length > 0;

        UpdateCharacterView();


    }


    public void GotoPrevCharacter()
    {
        // Wraps around: with 3 characters, going back from index 0 gives 2.
        characterIndex -= 1;
        if (characterIndex < 0)
        {
            characterIndex = characters.Length - 1;
        }

        UpdateCharacterView();
    }

    public void GotoNextCharacter()
    {
        // Wraps forward: with 3 characters, index 2 moves to 0.
        characterIndex += 1;
        if (characterIndex >= characters.Length)
        {
            characterIndex = 0;
        }

        UpdateCharacterView();
    }


    public void UpdateCharacterView()
    {
        // Only the character at characterIndex stays active, and the name label takes its name;
        // with no characters the label is left as it was.
        for (int i = 0; i < characters.Length; i++)
        {
            characters[i].SetActive(i == characterIndex);
            if (i == characterIndex)
            {
                characterName.text = characters[i].GetComponent<BigCharacter>().characterName;
            }
        }
    }

    public void CreateCharacter()
    {
        SceneManager.LoadScene("creation du personnage");
    }

    public void PlayCharacter()
    {
        uint cid = 0;
        // Walks characterNodes to the current index; if no node matches, cid stays 0.
        for (int i = 0; i < characterNodes.Count; i++)
        {
            if (i == characterIndex)
            {
                XmlNode node = characterNodes[i];
                PlayerPrefs.SetString("cMap", node.Attributes["map"].Value);

                // Commas become dots and the value is parsed with the invariant culture, so "12,5"
                // and "12.5" both give 12.5 on any machine locale.
                PlayerPrefs.SetFloat("cInitX", float.Parse(node.Attributes["x"].Value.Replace(',', '.'), CultureInfo.InvariantCulture));
                PlayerPrefs.SetFloat("cInitY", float.Parse(node.Attributes["y"].Value.Replace(',', '.'), CultureInfo.InvariantCulture));
                PlayerPrefs.SetFloat("cInitZ", float.Parse(node.Attributes["z"].Value.Replace(',', '.'), CultureInfo.InvariantCulture));

                cid = System.Convert.ToUInt32(node.Attributes["id"].Value);
                break;
            }
        }

        characters[characterIndex].GetComponent<BigCharacter>().SaveCharacter();
        // The chained assignment also records the chosen id in Game.characterId before the request
        // goes out.
        SelectCharacterMessage msg = new SelectCharacterMessage() { uid = Game.playerId, ivs = Util.ivs, cid = Game.characterId = cid };
        NetworkHandler.instance.client.Send(1005, msg);

        // Stays disabled until the 1005 reply; OnClientSelectCharacter turns it back on if
        // selection fails.
        playBtn.enabled = false;
    }

    public static IEnumerator WaitForCharacterSelection(SelectCharacterMessage msg, NetworkConnection client)
    {
        WWWForm form = new WWWForm();
        form.AddField("uid", msg.uid);
        form.AddField("ivs", msg.ivs);
        form.AddField("cid", msg.cid.ToString());

        UnityWebRequest req = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "select_character.php", form);
        yield return req.SendWebRequest();

        // Any request failure answers "Error", so the client re-enables its play button.
        if (req.isNetworkError || req.isHttpError)
        {
            Debug.Log(req.error);
            req.Dispose();
            msg.res = "Error";
            NetworkServer.SendToClient(client.connectionId, 1005, msg);
            yield break;
        }

        msg.res = "";
        // An empty res means success; AddPlayerDoc returning false reports the character as
        // already in use.
        if (!NetworkHandler.instance.AddPlayerDoc(req, client, msg.cid))
        {
            msg.res = "AlreadyInUse";
        }
        req.Dispose();

        NetworkServer.SendToClient(client.connectionId, 1005, msg);
    }

    public void OnClientSelectCharacter(NetworkMessage netMsg)
    {
        SelectCharacterMessage msg = netMsg.ReadMessage<SelectCharacterMessage>();

        if (msg.res != "") // "AlreadyInUse" or "Error"
        {
            playBtn.enabled = true;
            return;
        }

        // The scene load is requested first, then the player prefab is registered and a player
        // with controller id 0 is added on the handler's connection.
        SceneManager.LoadScene("carte du jeu");

        ClientScene.RegisterPrefab(NetworkHandler.instance.playerPrefab);
        ClientScene.AddPlayer(NetworkHandler.instance.GetConnection(), 0);
    }

    public void GotoMainMenu()
    {
        // The object named "Son" is destroyed before returning to the login scene.
        Destroy(GameObject.Find("Son"));
        SceneManager.LoadScene("connexion au jeu");
    }

    /// <summary>
    /// Sends a message that tells the server to DELETE a character that is associated to the player.
    /// </summary>
    /// <remarks>
    /// This method <b>prepare the message</b> that we are going to send
    /// </remarks>
    public void DeleteCharacter()
    {
        // With no characters both values are 0, so nothing is sent. The server identifies the
        // character by name, not by id.
        if (characterIndex < characters.Length) // make sure we have a character
        {
            DeleteCharacterMessage deleteCharacterMessage = new DeleteCharacterMessage()
            {
                uid = Game.playerId,
                ivs = Util.ivs,
                cName = characters[characterIndex].GetComponent<BigCharacter>().characterName
            };

            // client sends a message
            NetworkHandler.instance.client.Send(1004, deleteCharacterMessage);
        }
    }

    public void OnDeleteCharacter()
    {
        // Opening the panel clears the field and locks the confirm button until the word is typed
        // again.
        deletionPanel.SetActive(true);
        deletionField.text = "";
        deletionButton.interactable = false;
    }

    public void OnDeletionFieldChanged()
    {
        // Only an exact, case-sensitive match unlocks the button: "supprimer" keeps it disabled.
        if (deletionField.text == "SUPPRIMER")
        {
            deletionButton.interactable = true;
        }
        else
        {
            deletionButton.interactable = false;
        }
    }

    /// <summary>
    /// Methods that connects to our web server and post player id and the character name that must be deleted.
    /// </summary>
    /// <param name="msg">the message from the player</param>
    /// <param name="client">the connection of the player</param>
    public static IEnumerator WaitForCharacterDeletion(DeleteCharacterMessage msg, NetworkConnection client)
    {
        WWWForm form = new WWWForm();
        form.AddField("uid", msg.uid);
        form.AddField("ivs", msg.ivs);
        form.AddField("cName", msg.cName);

        UnityWebRequest req = UnityWebRequest.Post(PlayerPrefs.GetString("web_path") + "delete_character.php", form);
        yield return req.SendWebRequest();

        if (req.isNetworkError || req.isHttpError)
        {
            Debug.Log(req.error);
            // A failed request is answered in the same XML shape with res 0, so
            // OnClientDeleteCharacter parses both outcomes the same way.
            msg.res = "<response res=\"0\"/>";
            NetworkServer.SendToClient(client.connectionId, 1004, msg);
        }
        else
        {
            string txt = req.downloadHandler.text;
            // The web server's body is passed to the client unchanged.
            msg.res = txt;
            NetworkServer.SendToClient(client.connectionId, 1004, msg);
        }
        req.Dispose();
    }

    /// <summary>
    /// Returns the first character with a matching name. When none matches it returns 0, the same
    /// answer as a match at index 0.
    /// </summary>
    public int GetIndexByCharacterName(string name)
    {
        for (int i = 0; i < characters.Length; i++)
        {
            if (name.Equals(characters[i].GetComponent<BigCharacter>().characterName))
            {
                return i;
            }
        }
        return 0;
    }


    /// <summary>
    /// This method check if we successfully deleted character or no
    /// </summary>
    /// <param name="netMsg">server message</param>
    public void OnClientDeleteCharacter(NetworkMessage netMsg)
    {
        DeleteCharacterMessage msg = netMsg.ReadMessage<DeleteCharacterMessage>();

        // Read xml
        XmlDocument xmlDom = new XmlDocument();
        xmlDom.XmlResolver = null;
        xmlDom.LoadXml(msg.res);

        // Reloading the selection scene runs Start again, which asks the server for the updated
        // list.
        if(xmlDom.DocumentElement.Attributes["res"].Value == "1") // successfully deleted char
        {
            // Reload characters
            SceneManager.LoadScene("selection du personnage");
        }
        else
        {
            Debug.LogError("Erreur à la suppression du personnage.");
        }

    }


}
