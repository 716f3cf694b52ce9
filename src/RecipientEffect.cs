/*
 * Turns an item into a drink container whose state is the item variable "filledWith". On the
 * server, using a full container drinks its contents and clears the variable, while using an empty
 * one fills it from the first nearby DrinkAction. The client reacts to the change by renaming the
 * item and posting a chat line. It keeps lastFilledWith because by the time the container is
 * emptied, the variable no longer says what was drunk.
 */
using System.Xml;
using UnityEngine;
using UnityEngine.Networking;

public class RecipientEffect : ItemEffect
{
    /// <summary>
    /// Remembered from the last fill so the empty branch can pass the drink type to DrinkOnClient.
    /// </summary>
    private string lastFilledWith = "";

    public override void OnVariableChanged(UIInventoryItem item, string variable)
    {
        if (variable == "filledWith") // Name (Quantity)
        {
            string variableValue = UIInventory.GetItemVariable(item, "filledWith");
            if (!string.IsNullOrEmpty(variableValue))
            {
                // The shown name carries the contents, e.g. a title "Gourde" filled with "Eau"
                // becomes "Gourde (Eau)".
                item.name = item.item.title + " (" + variableValue + ")";

                UITchat.instance.AddTchatMessage("Récipient rempli (" + variableValue + ")", "events");
                lastFilledWith = variableValue;
            } else
            {
                item.name = item.item.title;
                DrinkAction.DrinkOnClient(lastFilledWith);

                UITchat.instance.AddTchatMessage("Récipient (" + item.name + ") vidé.", "events");
            }

            if (UIItem.instance.gameObject.activeSelf)
            {
                // The mouse position is made relative to the screen centre before the open item
                // tooltip is refreshed with the new name.
                Vector2 mousePos = new Vector2(Input.mousePosition.x - (Screen.width / 2f), Input.mousePosition.y - (Screen.height / 2f));
                UIItem.instance.SetItem(item, mousePos);
            }
        }
    }

    public override void ServerApplyEffect(NetworkInstanceId user, XmlNode item)
    {
        // get player gameobject
        GameObject player = NetworkServer.FindLocalObject(user);

        string filledWith = UIInventory.GetItemVariable(item, "filledWith");
        if (!string.IsNullOrEmpty(filledWith))
        {
            // drink action
            DrinkAction.DrinkOnServer(player.GetComponent<Player>(), filledWith);
            UIInventory.SetItemVariable(user, item, "filledWith", "");
        }
        else // it's empty, refill
        {
            // get actions next to using player
            NetworkAction[] actions = ActionManager.instance.GetActionsNextTo(player);

            bool success = false;

            foreach (NetworkAction action in actions)
            {
                try
                {
                    // The cast throws for actions that are not DrinkAction, and the catch moves on
                    // to the next action; break ends the loop at the first DrinkAction.
                    DrinkAction drinkAction = (DrinkAction)action;

                    if (string.IsNullOrEmpty(filledWith))
                    {
                        // fill with drinkAction type
                        UIInventory.SetItemVariable(user, item, "filledWith", drinkAction.drinkType);
                        success = true;
                    }
                }
                catch (System.Exception)
                {
                    // error, not good action type
                    continue;
                }
                break;
            }

            // Item.OnServerUse runs this effect first and then adds one to "usages", so lowering
            // it here keeps a failed refill from using up the container. For example, usages 4
            // becomes 3 here and goes back to 4 afterwards.
            if (!success)
            {
                // decrease usage
                int newUsage = System.Convert.ToInt32(UIInventory.GetItemVariable(item, "usages")) - 1;
                UIInventory.SetItemVariable(user, item, "usages", newUsage.ToString(), false); // do not apply item effects
            }
        }
    }
}
