/*
 * Runs the in-game chat on both client and server. On the client, OnEndTchat sends typed text
 * under message id 1000, tagged group while the group channel button is shown and global
 * otherwise. On the server, OnServerChatMessage stamps the sender, adjusts karma, masks
 * blacklisted words and relays the message under the same id. Received lines are appended to
 * per-channel strings through AddTchatMessage, and OnGUI shows the selected channel and scrolls to
 * the newest line whenever needScroll is set. Update limits how often releasing Enter can refocus
 * the input field.
 */
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
using UnityEngine.SceneManagement;

public class UITchat : MonoBehaviour {

    public static UITchat instance;
    public GameObject controls;
    public Text tchatText;
    public InputField tchatInput;
    public ScrollRect tchatArea;
    public GameObject groupChannel;
    private float chatTimer = 0.0f;
    private int maxChatSpeed = 1;
    private Hashtable channels = new Hashtable();
    private string currentChannel;
    private bool needScroll;
    private bool _ignoreNextActivation;

    public static void OnServerChatMessage(NetworkMessage netMsg){
        ChatMessage msg = netMsg.ReadMessage<ChatMessage>();
        Player currentPlayer = null;
        if(netMsg.conn.playerControllers.Count > 0 && netMsg.conn.playerControllers[0].gameObject != null){
            currentPlayer = netMsg.conn.playerControllers[0].gameObject.GetComponent<Player>();
        }
        if(currentPlayer == null){
            return;
        }
        // The sender is always replaced by the netId of the player owning the connection, so any
        // sender value set by the client is ignored.
        msg.sender = currentPlayer.netId;
        if(currentPlayer != null){
            // Each message raises karma by 0.1 divided by its magnitude, so the gain shrinks as
            // karma grows: at karma 2 it adds 0.05.
            currentPlayer.karma += 0.1f/Mathf.Abs(currentPlayer.karma); 
        }
        string[] words = Game.instance.wordsBlacklist.text.Replace("\r", "").Split('\n');
        foreach(string w in words){
            if(string.IsNullOrEmpty(w)){
                continue;
            }
            if(msg.message.ToLower().Contains(w)){                
                if(currentPlayer != null){
                    // A blacklisted word costs 2 divided by the karma magnitude, for example 0.5
                    // at karma 4. The word is then replaced, ignoring case, with as many asterisks
                    // as it has characters.
                    currentPlayer.karma -=  2/Mathf.Abs(currentPlayer.karma);        
                }
                string replace = new string('*', w.Length);
                msg.message = System.Text.RegularExpressions.Regex.Replace(msg.message, w, replace, RegexOptions.IgnoreCase);
            }
        }
        if(msg.channel == "group"){            
            GameObject groupObject = NetworkServer.FindLocalObject(currentPlayer.groupId);
            PlayerGroup group = groupObject ? groupObject.GetComponent<PlayerGroup>() : null;
            // If the player's group object cannot be found, the group message is dropped and
            // nobody receives it.
            if(group == null){
                return;
            }
            foreach(PlayerGroup.PlayerGroupStruct p in group.players){
                GameObject player = NetworkServer.FindLocalObject(p.player);
                if (player) {
                    NetworkServer.SendToClient (player.GetComponent<NetworkIdentity> ().connectionToClient.connectionId, 1000, msg);
                }
            }
        }else{
            NetworkHandler.instance.SendToPlayers(null, 1000, msg);
        }
    }

    UITchat(){
        instance = this;
    }
    public void SetChannel(string channel){
        currentChannel = channel;
        foreach(Text t in controls.GetComponentsInChildren<Text>()){
            t.fontStyle = FontStyle.Normal;
        }
        if(EventSystem.current.currentSelectedGameObject != null){
            EventSystem.current.currentSelectedGameObject.transform.Find("Text").GetComponent<Text>().fontStyle = FontStyle.Bold;
        }
        needScroll = true;
    }
    void Start(){
        channels["global"] = "";
        channels["fights"] = "";
        channels["events"] = "";
        channels["group"] = "";
        currentChannel = "global";
        SetChannel(currentChannel);
        groupChannel.SetActive(false);
    }
    public void AddTchatMessage(string msg, string channel, string pseudo = ""){
        // A channel not set up in Start reads as null, and the concatenation below then creates a
        // new entry for it.
        var chat = (string) channels[channel];
        if(channel == "global"){
            chat +=$"<color=green>{pseudo}</color> : {msg}\r\n";
        }else if(channel == "group"){
            chat +=$"<color=black>{pseudo}</color> : {msg}\r\n";
        }else{
            chat +=$"{msg}\r\n";
        }
        channels[channel] = chat;
        needScroll = true;
    }
    public void OnEndTchat(){
        if(Player.current && Player.current.isDead){
            return;
        }
        if(Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)){
            if(string.IsNullOrEmpty(tchatInput.text.Trim())){
                // An empty submit sets a flag, so the next Enter release handled in Update moves
                // the selection to the player instead of reopening the field.
                _ignoreNextActivation = true;
                return;
            }


            var message = new ChatMessage();
            message.message = tchatInput.text;
            message.sender = Player.current.netId;
            message.channel = groupChannel.activeSelf ? "group" : "global";

            NetworkHandler.instance.client.Send(1000, message);

            tchatInput.text = "";
            tchatInput.Select();
            tchatInput.ActivateInputField();
            if(groupChannel.activeSelf){
                SetChannel("group");
            }else{
                SetChannel("global");
            }
        }
    }

    void Update(){
        chatTimer+=Time.deltaTime;
        // maxChatSpeed is in seconds: after a refocus, Enter is ignored until a full second of
        // frame time has built up.
        if(chatTimer < maxChatSpeed){
            return;
        }
        if(Input.GetKeyUp(KeyCode.Return) && !tchatInput.isFocused){
            chatTimer = 0;
            if(_ignoreNextActivation){
                _ignoreNextActivation = false;
                EventSystem.current.SetSelectedGameObject(Player.current.gameObject);
                return;
            }
            tchatInput.Select();
            tchatInput.ActivateInputField();
        }
    }
    void OnGUI(){
        tchatText.text = (string) channels[currentChannel];
        if(needScroll){
            // Layout is rebuilt before and after moving the scrollbar so the value applies to the
            // text's new height. Value 0 is the bottom end of a vertical scrollbar with the
            // default bottom-to-top direction.
            Canvas.ForceUpdateCanvases();
            tchatArea.verticalScrollbar.value = 0f;
            Canvas.ForceUpdateCanvases();
            needScroll = false;
        }
    }
}
