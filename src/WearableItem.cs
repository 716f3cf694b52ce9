/*
 * Makes an item that a player can equip, with gender limits, weapon and armour stats, and visuals.
 * On the client, Use toggles between sending an equip and an unequip request on message 2020. On
 * the server, OnServerEquip and OnServerUnequip start or stop the item's EntityEffects on the
 * player's Entity, so the two must stay paired. ToDescription adds the non-zero stats to the base
 * text.
 */
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Item you can equip to your player.   
/// </summary>
public class WearableItem : Item
{
    [Tooltip("Convient aux personnages masculins ?")]
    public bool genderMale = true;
    [Tooltip("Convient aux personnages féminins ?")]
    public bool genderFemale = true;
    [Tooltip("Visuel de l'équipement sur le grand personnage")]
    public Sprite gdSprite;
    [Tooltip("Animation (pt) utilisée par l'objet")]
    public RuntimeAnimatorController animatorController;
    [Tooltip("Force de l'arme")]
    [Range(0, 1000)]
    public float weaponStrength;
    [Range(0, 1000)]
    [Tooltip("Armure de l'équipement")]
    public float armor;
    [Range(0, 1000)]
    [Tooltip("Armure magique de l'équipement")]
    public float magicArmor;
    [Tooltip("Projectile utilisé par l'équipement")]
    public GameObject projectile;
    [Tooltip("Distance maximale de la cible")]
    public float maxTargetDistance = 1f;

    public override string ToDescription()
    {
        string plus = "";

        // Zero stats are left out, and shown values are floored, e.g. 12.7 shows as 12.
        if (!Mathf.Approximately(weaponStrength, 0)) { plus += "\n" + "<b>Force de l'arme</b> : <color=green>" + Mathf.FloorToInt(weaponStrength) + "</color>"; }
        if (!Mathf.Approximately(armor, 0)) { plus += "\n" + "<b>Armure</b> : <color=green>" + Mathf.FloorToInt(armor) + "</color>"; }
        if (!Mathf.Approximately(magicArmor, 0)) { plus += "\n" + "<b>Armure magique</b> : <color=green>" + Mathf.FloorToInt(magicArmor) + "</color>"; }

        // Each stat line already begins with a newline, so the extra one leaves a blank line
        // between the description and the stats.
        return base.ToDescription() + (string.IsNullOrEmpty(plus) ? "" : "\n" + plus);
    }

    /// <summary>
    /// Called when client uses this item.
    /// </summary>
    public override void Use(UIInventoryItem inventoryItem)
    {
        // The inventory entry's isEquiped flag decides whether this call equips or unequips.
        if (inventoryItem.isEquiped)
        {
            UnEquip();
        }
        else
        {
            Equip(inventoryItem);
        }
    }

    /// <summary>
    /// Called when this item (un)equiped on the server
    /// </summary>
    /// <param name="player">Network ID of the player.</param>
    public void OnServerEquip(NetworkInstanceId player)
    {
        // get player gameobject
        GameObject _player = NetworkServer.FindLocalObject(player);

        // apply effect(s) on player
        EntityEffect[] effects = GetComponents<EntityEffect>();
        foreach (EntityEffect effect in effects)
        {
            effect.ServerApplyEffect(_player.GetComponent<Entity>());
        }
    }

    /// <summary>
    /// Stops the same effects that OnServerEquip started, on the player found by network id.
    /// </summary>
    public void OnServerUnequip(NetworkInstanceId player)
    {
        // get player gameobject
        GameObject _player = NetworkServer.FindLocalObject(player);

        // remove effect(s) on player
        EntityEffect[] effects = GetComponents<EntityEffect>();
        foreach (EntityEffect effect in effects)
        {
            effect.ServerStopEffect(_player.GetComponent<Entity>());
        }
    }

    // Client sided methods
    public void Equip(UIInventoryItem item)
    {
        // A genre other than "Male" or "Female" passes, and a refused item returns without a
        // message to the player.
        if ((Player.current.genre == "Male" && !genderMale) || (Player.current.genre == "Female" && !genderFemale))
            return;
        // send message to server
        EquipItemMessage msg = new EquipItemMessage
        {
            player = Player.current.netId,
            item = title,
            equiped = true,
            offset = UIInventory.instance.GetUIInventoryItemOffset(item)
        };

        NetworkHandler.instance.client.Send(2020, msg);
    }

    public void UnEquip()
    {
        EquipItemMessage msg = new EquipItemMessage
        {
            player = Player.current.netId,
            item = title,
            equiped = false,
            offset = 0
        };

        NetworkHandler.instance.client.Send(2020, msg);
    }
}
