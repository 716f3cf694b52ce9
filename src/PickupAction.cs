/*
 * Gathering action. On the server it rolls drops from the parallel arrays items, dropsRate,
 * dropsMinQty and dropsMaxQty, either for one randomly chosen item or for every item. It sends the
 * successes to the player's inventory, adds the karma bonus and returns whether anything dropped.
 * PickupItemMessage is the payload of message 2004.
 */
using UnityEngine;
using UnityEngine.Networking;


public class PickupItemMessage : MessageBase
{
    public NetworkInstanceId player;
    public NetworkInstanceId item;
    public int quantity;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(player);
        writer.Write(item);
        // The quantity is sent as a packed uint and cast back to int on read.
        writer.WritePackedUInt32((uint)quantity);
    }

    public override void Deserialize(NetworkReader reader)
    {
        player = reader.ReadNetworkId();
        item = reader.ReadNetworkId();
        quantity = (int)reader.ReadPackedUInt32();
    }
}


public class PickupAction : NetworkAction {

    [Tooltip("Quantités minimales ramassable")]
    public int[] dropsMinQty = { 1 };
    [Tooltip("Quantités maximales ramassable")]
    public int[] dropsMaxQty = { 1 };
    [Tooltip("Objets à récupérer")]
    public Item[] items;
    [Tooltip("Taux de réussite de l'action")]
    public float[] dropsRate = { 50f };
    [Tooltip("Option pour récupérer un seul des objets listés")]
    public bool onlyOneItem = false;
    [Tooltip("Bonus de karma , peut être négatif")]
    public float karmaBonus = 0f;

    /// <summary>
    /// The drop rate is a percentage scaled by ln(level + 1) when a skill is given. A rate of 50
    /// becomes about 34.7 at level 1 and about 54.9 at level 2. At level 0 the factor is 0, so the
    /// roll cannot succeed.
    /// </summary>
    public bool TestPickupForSuccess(Skill skill, float dropRate)
    {
        float finalDropRate = skill ? dropRate * Mathf.Log(skill.level + 1) : dropRate;
        // The float roll lies between 1 and 100, so a final rate above 100 always succeeds.
        return Random.Range(1f, 100f) < finalDropRate;
    }
    
    public override bool OnServerAction(NetworkInstanceId netid, Skill skill = null)
    {
        GameObject playerObj = NetworkServer.FindLocalObject(netid);
        Player p = playerObj.GetComponent<Player>();
        if (p)
        {
            AddItemsToPlayerMessage msg = new AddItemsToPlayerMessage();

            int i = 0;
            System.Collections.Generic.List<string> items_title = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<int> items_qty = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<bool> items_equip = new System.Collections.Generic.List<bool>();
            if (onlyOneItem)
            {
                // The integer Range excludes its maximum, so the index runs from 0 to items.Length
                // − 1.
                int oneIndex = Random.Range(0, items.Length);
                Item item = items[oneIndex];

                if (TestPickupForSuccess(skill, dropsRate[oneIndex]))
                {
                    // The + 1 makes the maximum reachable: with min 1 and max 3, the result is 1,
                    // 2 or 3.
                    int qty = Random.Range(dropsMinQty[oneIndex], dropsMaxQty[oneIndex] + 1);
                    // A rolled quantity of 0 adds nothing for that item.
                    if (qty > 0)
                    {
                        items_title.Add(item.title);
                        items_qty.Add(qty);
                        items_equip.Add(false);
                    }
                }
            }
            else
            {
                foreach (Item item in items)
                {
                    // Test pickup
                    if (TestPickupForSuccess(skill, dropsRate[i]))
                    {
                        int qty = Random.Range(dropsMinQty[i], dropsMaxQty[i] + 1);
                        if (qty > 0)
                        {
                            items_title.Add(item.title);
                            items_qty.Add(qty);
                            items_equip.Add(false);
                        }
                    }
                    i++;
                }
            }

            msg.items = items_title.ToArray();
            msg.qties = items_qty.ToArray();
            msg.equiped = items_equip.ToArray();

            // The message is sent even when nothing dropped, and the karma bonus is applied
            // whatever the outcome.
            UIInventory.AddItemsToPlayer(p.connectionToClient, msg);
            p.karma += karmaBonus;

            return items_title.Count > 0;
        }

        return false;
    }
}
