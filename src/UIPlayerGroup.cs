/*
 * Shows join requests for the local player's group one at a time and sends the answer. LoadRequest
 * stores the group and names its first requesting player. AcceptRequest and RejectRequest both
 * send message id 1100 with accepted set to 1 or 0, remove that first request and clear the
 * current group. Update keeps this object active only while the stored group still has pending
 * requests.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public class UIPlayerGroup : MonoBehaviour {

    public GameObject joinRequestWindow;

    public GameObject uiArrowsGroup;
    public GameObject arrowPrefab;

    public GameObject uiFlags;
    public GameObject flagPrefab;

    public PlayerGroup currentGroup;

    public static UIPlayerGroup instance;

    private UIPlayerGroup() {
        instance = this;
    }

    public void LoadRequest(PlayerGroup group) {
        currentGroup = group;
        joinRequestWindow.SetActive(true);
        Text joinText = joinRequestWindow.transform.Find("joinText").GetComponent<Text>();
        // Requires at least one pending request, and the requesting player's object must exist on
        // this client.
        Player reqPlayer = ClientScene.FindLocalObject(currentGroup.requestingPlayers[0].player).GetComponent<Player>();

        joinText.text = reqPlayer.title + " souhaite rejoindre le groupe.";
    }
    public void AcceptRequest() {
        JoinPlayerGroupMessage joinGroup = new JoinPlayerGroupMessage {
            accepted = 1,
            player = currentGroup.requestingPlayers[0].player,
            groupId = Player.current.groupId
        };
        NetworkHandler.instance.client.Send(1100, joinGroup);

        // Removing index 0 means the next LoadRequest names the following requester.
        currentGroup.requestingPlayers.RemoveAt(0);
        joinRequestWindow.SetActive(false);
        currentGroup = null;
    }
    public void RejectRequest() {
        JoinPlayerGroupMessage joinGroup = new JoinPlayerGroupMessage {
            accepted = 0,
            player = currentGroup.requestingPlayers[0].player,
            groupId = Player.current.groupId
        };
        NetworkHandler.instance.client.Send(1100, joinGroup);

        currentGroup.requestingPlayers.RemoveAt(0);
        joinRequestWindow.SetActive(false);
        currentGroup = null;
    }

    
    
    void Update() {
        // With no stored group the active state is left unchanged; both answers clear
        // currentGroup, so after an answer Update stops adjusting it.
        if (currentGroup == null) return;
        gameObject.SetActive(currentGroup.requestingPlayers.Count > 0);
    }
}
