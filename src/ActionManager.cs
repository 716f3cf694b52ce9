/*
 * Lets a player trigger context actions on nearby tagged objects and carries them out on the
 * server. On the client, Update gathers the actions usable next to the local player when the
 * context-menu button is released and lists them in the context menu. On the server, message 5000
 * is checked against its sending connection, the action is found by id, and ActionDo runs as a
 * coroutine: it waits, rechecks range, uses the required skill and item, then runs the action and
 * passes the message on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class ActionManager : MonoBehaviour {

    /// <summary>
    /// Set in the constructor, so the static ActionDo and the registered handler can reach the
    /// action list through it.
    /// </summary>
    public static ActionManager instance;

    /// <summary>
    /// Filled in Start from child components; a lookup by id returns the first match.
    /// </summary>
    NetworkAction[] actions;

    ActionManager()
    {
        instance = this;
    }

    public void OnServerDoAction(NetworkMessage netMsg) {
        
        NetworkActionMessage msg = netMsg.ReadMessage<NetworkActionMessage>();
        GameObject playerObj = NetworkServer.FindLocalObject(msg.player);
        // A client may only act for the player object owned by its own connection. A message with
        // an unknown player id, or one naming another connection's player, is dropped.
        if (!playerObj || playerObj.GetComponent<NetworkIdentity>().connectionToClient != netMsg.conn) return;
        ServerDoAction(msg);
    
    }

    public void ServerDoAction(NetworkActionMessage msg) {
        
        // An unknown action id finds nothing, and the message is dropped.
        NetworkAction action = instance.GetNetworkAction(msg.actionId);
        
        if (action) {
            StartCoroutine(ActionDo(action, msg));
        }

    }

    // Fonction executée coté serveur : le NetworkAction est par défaut autorisé à réaliser l'action
    public static IEnumerator ActionDo(NetworkAction action, NetworkActionMessage msg) {

        // The range check below runs after the delay, so a player who walked away in the meantime
        // gets nothing.
        yield return new WaitForSeconds(action.timeBeforeAction);

        GameObject playerObj = NetworkServer.FindLocalObject(msg.player);

        if (instance.ServerCheckAction(action, playerObj)){
     
            Skill skill = null;

            if (action.requiredSkill) {
                
                UseSkillMessage usMsg = new UseSkillMessage();                
                usMsg.target = msg.player;
                usMsg.title = action.requiredSkill.title;
                usMsg.user = msg.player;

                skill = UISkill.ServerGetSkill(usMsg.title, usMsg.user);

                // With autoAddSkill, a missing skill is granted to the owning connection and then
                // fetched again.
                if (action.autoAddSkill){
                    if (!skill){
                        UISkill.ServerAddSkillToPlayer(playerObj.GetComponent<NetworkIdentity>().connectionToClient, usMsg.title);
                        skill = UISkill.ServerGetSkill(usMsg.title, usMsg.user);
                    }
                }

                // If there is still no skill, the action stops before any item is used.
                if (!skill)
                    yield break;
                
                //use skill
                UISkill.ServerUseSkill(usMsg, null);

            }

            Item item = null;
            if (action.requiredItem) {

                UseItemMessage uimsg = new UseItemMessage();                
                uimsg.item = action.requiredItem.title;
                uimsg.user = msg.player;  
                uimsg.offset = 0;              

                //use item
                item = UIInventory.ServerUseItem(playerObj.GetComponent<NetworkIdentity>().connectionToClient, uimsg);
            }
                        
            // The action runs only when every required skill and item was found. The same message
            // is then sent on through SendToPlayers under id 5000.
            if ((skill && action.requiredSkill) || !action.requiredSkill){
                if ((item && action.requiredItem) || !action.requiredItem){
                    action.OnServerAction(msg.player, skill);
                    NetworkHandler.instance.SendToPlayers(playerObj, 5000, msg);
                }

            }

            
        }
        
    }

    void Start()
    {
        actions = GetComponentsInChildren<NetworkAction>();

        // Only the server registers the 5000 handler.
        if (NetworkHandler.instance.isServer){	
		    NetworkServer.RegisterHandler(5000, instance.OnServerDoAction);
        }
    }

    //Coté client
    public void DoClientAction(NetworkInstanceId player, string actionId) {

        // Unlike GetNetworkAction, this runs every action sharing the id, not just the first.
        foreach (NetworkAction action in actions){
            if (actionId == action.actionId){
                action.OnClientAction(player);
            }
        }

    }

    public NetworkAction GetNetworkAction(string actionId) {
        foreach (NetworkAction action in actions){
            if (actionId == action.actionId){
                return action;
            }
        }
        return null;
    }

    public NetworkAction[] GetActionsNextTo(GameObject playerObj) {

        List<NetworkAction> actionsAvailables = new List<NetworkAction>();

        GameObject[] actionsObjects = GameObject.FindGameObjectsWithTag("Actionable");

        foreach (GameObject actionableObj in actionsObjects){
            SpriteRenderer rend = actionableObj.GetComponent<SpriteRenderer>();
            if (rend == null || rend.sprite == null)
                continue;

            // Distance runs from the player to the centre of the sprite's bounds, shifted by the
            // object's position. An object at (2,3) with a bounds centre of (0.5,0.5) gives
            // (2.5,3.5). A player at (2.5,0.5) is then 3 away and fails a maxDistance of 3,
            // because the test is strict.
            float distance = Vector2.Distance(new Vector2(playerObj.transform.position.x, playerObj.transform.position.y),
                    new Vector2(actionableObj.transform.position.x + rend.sprite.bounds.center.x, actionableObj.transform.position.y + rend.sprite.bounds.center.y));

            foreach (NetworkAction action in actions){
                if (distance < action.maxDistance) {

                    // The skill and item checks use the local UI state, so this list belongs to
                    // the local player. With autoAddSkill, a missing skill does not hide the
                    // action.
                    if (action.requiredSkill && !UISkill.instance.HasSkill(action.requiredSkill.title) && !action.autoAddSkill)
                        continue;

                    if (action.requiredItem && !UIInventory.instance.HasItem(action.requiredItem))
                        continue;

                    // An action is added once per matching object in range, so it can appear
                    // several times.
                    foreach (Sprite actionSprite in action.actionSprites){
                        if (rend.sprite == actionSprite){

                            actionsAvailables.Add(action);

                        }
                    }
                }
            }
        }

        return actionsAvailables.ToArray();
    }

    public bool ServerCheckAction(NetworkAction action, GameObject player) {
        return GetActionObject(action, player) != null;
    }

    /// <summary>
    /// Returns the nearest Actionable object in range whose sprite is one of the action's sprites,
    /// or null if there is none.
    /// </summary>
    public GameObject GetActionObject(NetworkAction action, GameObject player) {
        GameObject res = null;
        float resdist = 0f;
        GameObject[] actionsObjects = GameObject.FindGameObjectsWithTag("Actionable");

        foreach (GameObject actionableObj in actionsObjects){
            SpriteRenderer rend = actionableObj.GetComponent<SpriteRenderer>();
            if (rend == null)
                continue;

            foreach (Sprite s in action.actionSprites){
                if (rend.sprite == s){

                    float distance = Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.y),
                        new Vector2(actionableObj.transform.position.x + rend.sprite.bounds.center.x, actionableObj.transform.position.y + rend.sprite.bounds.center.y));

                    if (distance < action.maxDistance){
                        // Because of res == null, the first object in range wins even though
                        // resdist starts at 0; later objects replace it only when strictly closer.
                        // The break leaves the sprite loop once the object has matched.
                        if (distance < resdist || res == null){
                            resdist = distance;
                            res = actionableObj;
                            break;
                        }
                    }
                }
            }
        }

        return res;
    }

    void Update() {

        // Skipped while a text input has focus, so typing does not open the menu.
        if (Input.GetButtonUp("ContextualMenu") && !UIGame.instance.InputHasFocus()){
            
            // The menu is hidden and emptied before it is refilled, so actions from an earlier
            // position never remain.
            UIGame.instance.contextMenu.gameObject.SetActive(false);
            UIGame.instance.contextMenu.ClearActions();
            
            foreach (NetworkAction action in GetActionsNextTo(Player.current.gameObject)){
                AddAction(action);
            }

        }

    }

    void AddAction(NetworkAction action) {
        UIGame.instance.contextMenu.AddAction(action.actionTitle, action.OnSelected);
    }

}
