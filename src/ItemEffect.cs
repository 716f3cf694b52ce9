using UnityEngine;
using System.Xml;
using UnityEngine.Networking;

/// <summary>
/// Per-item behaviour attached next to an Item. Every hook does nothing by default.
/// </summary>
public class ItemEffect : MonoBehaviour {

    /// <summary>
    /// Called when a variable of the item is changed on client.
    /// </summary>
    /// <param name="variable">Changed variable.</param>
    public virtual void OnVariableChanged(UIInventoryItem item, string variable)
    {
        // for description
    }

    /// <summary>
    /// Called on the client when the item is used
    /// </summary>
    public virtual void ClientApplyEffect(UIInventoryItem item)
    {

    }

    /// <summary>
    /// Called on the server when the item is used
    /// </summary>
    /// <param name="user">Network ID of the item user.</param>
    /// <param name="item">Item xml node.</param>
    public virtual void ServerApplyEffect(NetworkInstanceId user, XmlNode item)
    {
    }
}
