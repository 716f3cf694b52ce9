/*
 * Drinking action. The server refills thirst and, for salt water, removes 30% of current life.
 * Clients print the matching chat lines for their own player only.
 */
using UnityEngine;
using UnityEngine.Networking;

public class DrinkAction : NetworkAction
{
    /// <summary>
    /// Compared by exact string in both methods. Any other value only restores thirst.
    /// </summary>
    public string drinkType = "eau salée";

    public static void DrinkOnServer(Player p, string drinkType)
    {
        p.Networkthirst = 100.0f;

        if (drinkType == "eau salée")
        {
            // For example, 80 life becomes 80 − 24 = 56.
            p.Networklife = p.life - p.life * 0.30f;
        }
    }

    public static void DrinkOnClient(string drinkType)
    {
        if (drinkType == "eau salée")
        {
            UITchat.instance.AddTchatMessage("Vous buvez un peu d'eau salée :", "events");
        }
        UITchat.instance.AddTchatMessage("Hydratation : <color=blue>regain total</color>", "events");
        if (drinkType == "eau salée")
        {
            UITchat.instance.AddTchatMessage("Vie : <color=red>-30%</color>", "events");
        }
    }

    /// <summary>
    /// Returns true whether or not the object carries a Player.
    /// </summary>
    public override bool OnServerAction(NetworkInstanceId player, Skill skill = null)
    {
        GameObject playerObj = NetworkServer.FindLocalObject(player);
        Player pl = playerObj.GetComponent<Player>();
        
        if (pl)
        {
            DrinkOnServer(pl, drinkType);
        }

        return true;
    }
    
    public override void OnClientAction(NetworkInstanceId player)
    {
        // The base call plays soundToPlay, if one is set.
        base.OnClientAction(player);

        GameObject playerObj = ClientScene.FindLocalObject(player);
        Player pl=playerObj.GetComponent<Player>();
        // Other clients receive the action but print nothing.
        if(pl.isLocalPlayer)
        {
            DrinkOnClient(this.drinkType);
        }
        
    }
}
