using System.Collections;
using System.Xml;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The game singleton: the data shared by the scenes (player saves, account and character of this
/// client, map and world documents) and the scene's references to prefabs and data files.
/// Each scene has its own Game object; the shared data are static, so they outlive scene loads.
/// </summary>
public class Game : MonoBehaviour
{
    /// <summary>
    /// Numbers of the quest messages
    /// </summary>
    public enum MessagesType : short
    {
        LoadQuest = 3001,
        AddQuest = 3002
    }

    /// <summary>
    /// Pointer to the game singleton of the current scene
    /// </summary>
    public static Game instance;
    /// <summary>
    /// Server: the character save (XmlDocument) of each connected player, by connection id
    /// </summary>
    public static Hashtable players = new Hashtable();
    /// <summary>
    /// Client: the id of the selected character
    /// </summary>
    public static uint characterId;
    /// <summary>
    /// Client: the encrypted account id, given at login and sent as "uid" to the web API
    /// </summary>
    public static string playerId;
    /// <summary>
    /// The maps document (carte nodes), read from resourceFile
    /// </summary>
    public static XmlDocument mapDocument;
    /// <summary>
    /// Server: the world document (buildings, player groups) given by the web API
    /// </summary>
    public static XmlDocument worldDocument;
    /// <summary>
    /// Client: the character nodes of the account
    /// </summary>
    public static XmlNodeList playerCharacterList;

    [Tooltip("Objet posé au sol (AreaItem)")]
    public GameObject mapItemPrefab;
    [Tooltip("Groupe de joueurs (PlayerGroup)")]
    public GameObject playersGroupPrefab;
    [Tooltip("Recettes d'artisanat")]
    public Recipe[] recipes;
    [Tooltip("Mots interdits dans la discussion (un par ligne)")]
    public TextAsset wordsBlacklist;
    [Tooltip("Liste des cartes (XML)")]
    public TextAsset resourceFile;

    /// <summary>
    /// Init singleton
    /// </summary>
    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Client handler of dropped items: the server spawned them (mapItems) without the item they show,
    /// so each one gets its item, quantity, map sprite and label here. Drops that are not items have
    /// no entry in items and qties.
    /// </summary>
    /// <param name="netMsg">Net message.</param>
    public void OnClientDropItem(NetworkMessage netMsg)
    {
        DropItemsMessage msg = netMsg.ReadMessage<DropItemsMessage>();
        if (msg.mapItems == null || msg.items == null || msg.qties == null)
            return;
        int itemIndex = 0;
        foreach (NetworkInstanceId id in msg.mapItems)
        {
            GameObject mapItemObject = ClientScene.FindLocalObject(id);
            AreaItem areaItem = mapItemObject ? mapItemObject.GetComponent<AreaItem>() : null;
            if (mapItemObject && !areaItem)
                continue;
            if (itemIndex >= msg.items.Length || itemIndex >= msg.qties.Length)
                break;
            Item item = Resources.Load<Item>("Items/" + msg.items[itemIndex]);
            int quantity = msg.qties[itemIndex];
            itemIndex++;
            if (!areaItem || !item)
                continue;
            // Same look as Item.ToAreaItem gave it on the server
            areaItem.itemPrefab = item;
            areaItem.quantity = quantity;
            areaItem.GetComponent<SpriteRenderer>().sprite = item.mapIcon != null ? item.mapIcon : item.icon;
            if (item.mapIcon == null)
                areaItem.transform.localScale = new Vector3(0.5f, 0.5f, 1);
            areaItem.Init();
        }
    }
}
