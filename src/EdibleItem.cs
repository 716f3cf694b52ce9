/*
 * Using a food item sends message 2030 to the server with the item title, the user's network id
 * and its inventory slot offset, unless the local player is dead.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;

public class EdibleItem : Item
{
    public override void Use(UIInventoryItem inventoryItem)
    {
        // check if is dead
        if (Player.current && Player.current.isDead)
            return;

        // send message to server
        UseItemMessage msg = new UseItemMessage();
        msg.item = title;
        msg.user = Player.current.netId;
        // The offset tells the server which inventory entry was used when several share the title.
        msg.offset = UIInventory.instance.GetUIInventoryItemOffset(inventoryItem);

        NetworkHandler.instance.client.Send(2030, msg);
    }
}
