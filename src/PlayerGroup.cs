/*
 * Keeps player groups on the server and mirrors them on clients. A group object holds two synced
 * lists: its members and the players asking to join. A player whose groupId equals his own netId
 * is in no group. Join requests, answers, leaves and map flags arrive as messages, change the
 * lists and the players' group ids on the server, and are relayed to members under ids 1100, 1101
 * and 1102. Each client's Update draws edge-of-screen arrows toward the other members, and the
 * server destroys a group that stays empty or alone for a minute.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Carries a join request or its answer: accepted is 1 to accept, 0 to refuse, and any other value,
/// such as -1, to request.
/// </summary>
public class JoinPlayerGroupMessage : MessageBase
{

	public NetworkInstanceId player;
	public NetworkInstanceId groupId;
	public int accepted;

	public JoinPlayerGroupMessage()
	{
	}

    public override void Serialize(NetworkWriter writer)
	{
		writer.Write(player);
		writer.Write(groupId);
		// accepted goes through a uint and back, so -1 is written as 4294967295 and read back as
		// -1.
		writer.WritePackedUInt32((uint)accepted);
	}

	public override void Deserialize(NetworkReader reader)
	{
		player = reader.ReadNetworkId();
		groupId = reader.ReadNetworkId();
		accepted = (int)reader.ReadPackedUInt32();
	}
	
};

/// <summary>
/// Names the player who is leaving and the group he leaves.
/// </summary>
public class LeavePlayerGroupMessage : MessageBase
{

	public NetworkInstanceId player;
	public NetworkInstanceId groupId;

	public LeavePlayerGroupMessage()
	{
	}

    public override void Serialize(NetworkWriter writer)
	{
		writer.Write(player);
		writer.Write(groupId);
	}

	public override void Deserialize(NetworkReader reader)
	{
		player = reader.ReadNetworkId();
		groupId = reader.ReadNetworkId();
	}
	
};

/// <summary>
/// Asks for a flag to be shown to the group at the world point (x, y).
/// </summary>
public class SetGroupFlagMessage : MessageBase
{

	public NetworkInstanceId player;
	public NetworkInstanceId groupId;
	public float x;
	public float y;

	public SetGroupFlagMessage()
	{
	}

    public override void Serialize(NetworkWriter writer)
	{
		writer.Write(player);
		writer.Write(groupId);
		writer.Write(x);
		writer.Write(y);
	}

	public override void Deserialize(NetworkReader reader)
	{
		player = reader.ReadNetworkId();
		groupId = reader.ReadNetworkId();
		x = reader.ReadSingle();
		y = reader.ReadSingle();
	}
};

public class PlayerGroup : NetworkBehaviour {

	//represents a struct for linking player gameanmes
	public struct PlayerGroupStruct {
		public NetworkInstanceId player;
	}

	/// <summary>
	/// The synced lists hold only the player id, and Contains and Remove compare the struct by that
	/// field.
	/// </summary>
	public class SyncListPlayerGroup : SyncListStruct<PlayerGroupStruct> {
		public override void SerializeItem (NetworkWriter writer, PlayerGroupStruct item){
			writer.Write(item.player);
		}

		public override PlayerGroupStruct DeserializeItem (NetworkReader reader){
			PlayerGroupStruct item = new PlayerGroupStruct();
			item.player = reader.ReadNetworkId ();
			return item;
		}
	}

	/// <summary>
	/// Players listed here are members; those in requestingPlayers are waiting for an answer. The
	/// server changes both lists, and clients only read them.
	/// </summary>
	public SyncListPlayerGroup players = new SyncListPlayerGroup();
	public SyncListPlayerGroup requestingPlayers = new SyncListPlayerGroup();

	private GameObject flag;
	private float timerFlagVisible = 0f;
	/// <summary>
	/// World position of the current flag; Update turns it into a screen position each frame.
	/// </summary>
	private Vector2 flagPos;
	/// <summary>
	/// One on-screen arrow per other member, keyed by the member's netId value.
	/// </summary>
	Hashtable arrows = new Hashtable();

	/// <summary>
	/// Seconds the group has spent empty, or with a lone member and no request; compared against
	/// destructAfter.
	/// </summary>
	float destroyTimer = 0f;
	float destructAfter = 60f;

	public static void OnServerJoinPlayerGroup(NetworkMessage netMsg)
	{

		JoinPlayerGroupMessage msg = netMsg.ReadMessage<JoinPlayerGroupMessage>();
		GameObject playerGroupObj = NetworkServer.FindLocalObject(msg.groupId);
		// A request may target a player who is in no group. In that case groupId is that player's
		// own netId, the object has no PlayerGroup, and group is null.
		PlayerGroup group = playerGroupObj.GetComponent<PlayerGroup>();
		bool answer = msg.accepted == 0 || msg.accepted == 1;
		GameObject requester = NetworkServer.FindLocalObject(msg.player);
		//a request comes from the requesting player himself; an answer from a member of the group, for a player who asked
		if (!answer && (!requester || requester.GetComponent<NetworkIdentity>().connectionToClient != netMsg.conn)) return;
		// An answer counts only if the sender's first player is in this group and msg.player
		// really is waiting in requestingPlayers.
		if (answer && (group == null || netMsg.conn.playerControllers[0].gameObject.GetComponent<Player>().groupId != msg.groupId || !group.requestingPlayers.Contains(new PlayerGroupStruct{ player = msg.player }))) return;

		// Reached only for a request. A group is spawned, the targeted player becomes its first
		// member, and msg.groupId is rewritten to the new group so clients can find it.
		if (group == null){
			//create new group
			GameObject groupObject = (GameObject)Object.Instantiate(Game.instance.playersGroupPrefab);
			group = groupObject.GetComponent<PlayerGroup>();
			NetworkServer.Spawn(groupObject);

			playerGroupObj.GetComponent<Player>().NetworkgroupId = group.netId;
			group.players.Add(new PlayerGroupStruct{ player = msg.groupId });
			msg.groupId = group.netId;
		}

        Debug.Log("msg.accepted : " + msg.accepted);
		if (msg.accepted == 0) {
			//refuse from the playergroup
			foreach (PlayerGroupStruct ps in group.requestingPlayers){
				if (ps.player == msg.player){
					group.requestingPlayers.Remove(ps);
					break;
				}
			}
			// The refused player is no longer in the lists below, so he is told here.
			NetworkServer.SendToClient(NetworkServer.FindLocalObject(msg.player).GetComponent<UnityEngine.Networking.NetworkIdentity>().connectionToClient.connectionId, 1100, msg);
		} else if (msg.accepted == 1) {
			//accept to the playergroup
			foreach (PlayerGroupStruct ps in group.requestingPlayers){
				if (ps.player == msg.player){
					group.requestingPlayers.Remove(ps);
					break;
				}
			}
			// Accepting moves the player from the waiting list to the members and points his group
			// id at this group.
			NetworkServer.FindLocalObject(msg.player).GetComponent<Player>().NetworkgroupId = group.netId;
			group.players.Add(new PlayerGroupStruct{ player = msg.player });

		} else {
			// A repeated request is added again; nothing here checks for duplicates.
			group.requestingPlayers.Add(new PlayerGroupStruct{ player = msg.player });
		}
        Debug.Log(group.requestingPlayers.Count);
		//fetch all players to send to them message

		List<PlayerGroup.PlayerGroupStruct> players = new List<PlayerGroup.PlayerGroupStruct>(group.players);
		players.AddRange(group.requestingPlayers);

		foreach (PlayerGroupStruct psr in players) {

			GameObject player = NetworkServer.FindLocalObject(psr.player);

			if (player) {
                Debug.Log("MSG " + msg.accepted + " sent to " + player.GetComponent<Player>().playerName);
				NetworkServer.SendToClient(player.GetComponent<UnityEngine.Networking.NetworkIdentity>().connectionToClient.connectionId, 1100, msg);
			} else {
                Debug.LogError(player + " not found !!");
				group.players.Remove(psr);
				group.requestingPlayers.Remove(psr);
			}
		}
	}
	
	public static void OnServerLeavePlayerGroup(NetworkMessage netMsg)
	{
		LeavePlayerGroupMessage msg = netMsg.ReadMessage<LeavePlayerGroupMessage>();
		GameObject leaver = NetworkServer.FindLocalObject(msg.player);
		// A client may only remove his own player, and only from the group that player is in.
		if (!leaver || leaver.GetComponent<NetworkIdentity>().connectionToClient != netMsg.conn || leaver.GetComponent<Player>().groupId != msg.groupId) return;
		LeavePlayerGroup(msg);
	}
	
	/// <summary>
	/// Every member, the leaver included, is told before the leaver is removed; his group id then
	/// points back at his own netId.
	/// </summary>
	public static void LeavePlayerGroup(LeavePlayerGroupMessage msg)
	{
		GameObject playerGroupObj = NetworkServer.FindLocalObject(msg.groupId);
		PlayerGroup group = playerGroupObj.GetComponent<PlayerGroup>();

		foreach (PlayerGroupStruct pgs in group.players){
			GameObject player = NetworkServer.FindLocalObject(pgs.player);
			if (player) {
				NetworkServer.SendToClient(player.GetComponent<UnityEngine.Networking.NetworkIdentity>().connectionToClient.connectionId, 1101, msg);
			}
		}

		foreach (PlayerGroupStruct pgs in group.players){
			if (pgs.player == msg.player) {
				GameObject playerObj = NetworkServer.FindLocalObject(msg.player);
				Player player = playerObj.GetComponent<Player>();

				player.NetworkgroupId = player.netId;
				group.players.Remove(pgs);
				break;
			}
		}

		// A lone remaining member leaves too. In a group of A and B, A's leave is sent to both and
		// A is removed; then B's leave goes to B alone, and the group ends empty.
		if (group.players.Count == 1) {
			msg.player = group.players[0].player;
			LeavePlayerGroup(msg);
		}

	}	

	public static void OnServerSetGroupFlag(NetworkMessage netMsg) {
		
		SetGroupFlagMessage msg = netMsg.ReadMessage<SetGroupFlagMessage>();
		GameObject playerGroupObj = NetworkServer.FindLocalObject(msg.groupId);
		PlayerGroup group = playerGroupObj.GetComponent<PlayerGroup>();
		if (!group) return;

		// The flag goes to every member found on the server, the sender included.
		foreach (PlayerGroupStruct pgs in group.players){
			GameObject player = NetworkServer.FindLocalObject(pgs.player);
			if (player) {
				NetworkServer.SendToClient(player.GetComponent<UnityEngine.Networking.NetworkIdentity>().connectionToClient.connectionId, 1102, msg);
			}
		}
		
	}
	
	/// <summary>
	/// Client handlers of 1100/1101/1102, registered once with the map's other handlers (UIGame); each finds its group by msg.groupId.
	/// </summary>
	public static void RegisterClientHandlers() {
		NetworkHandler.instance.client.RegisterHandler(1100, OnClientJoinPlayerGroup);
		NetworkHandler.instance.client.RegisterHandler(1101, OnClientLeavePlayerGroup);
		NetworkHandler.instance.client.RegisterHandler(1102, OnClientSetGroupFlag);
	}
	
	void Update () {

		if (NetworkHandler.instance.isServer){

			// A group with no member, or with one member and no waiting request, counts down.
			// After destructAfter seconds the lone member is set back to his own netId, and the
			// group object is destroyed on the server and its clients.
			if (players.Count == 0 || (players.Count == 1 && requestingPlayers.Count == 0)){
				destroyTimer+=Time.deltaTime;
				if (destroyTimer > destructAfter) {
					//the player left alone is no longer in a group
					foreach (PlayerGroupStruct ps in players) {
						GameObject playerObj = NetworkServer.FindLocalObject(ps.player);
						if (playerObj) playerObj.GetComponent<Player>().NetworkgroupId = ps.player;
					}
					NetworkServer.Destroy(gameObject);
				}
			}

		} else {

			// Clients only handle the group the local player belongs to, and do nothing while he
			// is in no group.
			if (this.netId != Player.current.groupId)
				return;

			if (Player.current.groupId == Player.current.netId)
				return;

			//Affichage de la demande pour rejoindre le groupe
			if (requestingPlayers.Count > 0){
				// A request is shown only when no group request is already loaded, and never to
				// the player who is asking.
				if (UIPlayerGroup.instance.currentGroup == null){
					if (Player.current.netId != requestingPlayers[0].player){
						UIPlayerGroup.instance.LoadRequest(this);
					}
				}
			}
			
			//GESTION DU FLECHAGE
			foreach (PlayerGroupStruct pgs in players){
				if (pgs.player != Player.current.netId) {
					GameObject playerObj = ClientScene.FindLocalObject(pgs.player);
					RectTransform cursor = (RectTransform)arrows[pgs.player.Value];
					// The cursor is created once per member and then reused; its label is the
					// member's title.
					if (cursor == null){
						
						GameObject newCursor = (GameObject)Instantiate(UIPlayerGroup.instance.arrowPrefab);
						newCursor.transform.SetParent(UIPlayerGroup.instance.uiArrowsGroup.transform, false);
						
						cursor = newCursor.GetComponent<RectTransform>();
						cursor.Find("Text").GetComponent<Text>().text = playerObj.GetComponent<Player>().title;
					
					}

					float angle = Util.getAngle(new Vector2(Player.current.transform.position.x, Player.current.transform.position.y), new Vector2(playerObj.transform.position.x, playerObj.transform.position.y));
					// Rotates the arrow by the angle from the local player to the member, plus 90
					// degrees.
					cursor.Find("Arrow").eulerAngles = new Vector3(0f,0f,angle+90f);
					Vector2 pos = RectTransformUtility.WorldToScreenPoint(Camera.main, playerObj.transform.position);

					// The arrow shows only while the member is off screen. Its position is
					// measured from the screen centre and clamped to the edges: on a 1920×1080
					// screen, a point at (2500, 300) gives (1540, -240), which clamps to (960,
					// -240).
					if (Screen.width - pos.x > 0 && pos.x > 0 && Screen.height - pos.y > 0 && pos.y > 0){
						cursor.gameObject.SetActive(false);
					} else {
						cursor.gameObject.SetActive(true);
						cursor.anchoredPosition = new Vector2(Mathf.Clamp(pos.x - Screen.width/2f, -Screen.width / 2f, Screen.width / 2f), Mathf.Clamp(pos.y - Screen.height/2f, -Screen.height / 2f, Screen.height / 2f));
					}

					arrows[pgs.player.Value] = cursor;

				}
			}

			//GESTION DES FLAGS
			if (flag) {

				// The flag is kept on screen by clamping to the screen bounds and is removed after
				// 120 seconds.
				Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(Camera.main, new Vector3(flagPos.x,flagPos.y,0f));
			
				flag.GetComponent<RectTransform>().anchoredPosition = new Vector2(Mathf.Clamp(screenPos.x, 0, Screen.width), Mathf.Clamp(screenPos.y, 0, Screen.height));
				Debug.Log(screenPos);

				timerFlagVisible+=Time.deltaTime;
				if (timerFlagVisible > 120f){
					Destroy(flag.gameObject);
					flag = null;
					timerFlagVisible = 0f;
				}

			}

		}
	}

	void ClearArrows() {
		arrows = new Hashtable();
	}
	
	static void OnClientSetGroupFlag(NetworkMessage netMsg) {

		SetGroupFlagMessage msg = netMsg.ReadMessage<SetGroupFlagMessage>();
		PlayerGroup group = ClientScene.FindLocalObject(msg.groupId).GetComponent<PlayerGroup>();

		// A new flag replaces the old one at once, so only one flag shows per group.
		if (group.flag != null) {
			DestroyImmediate(group.flag.gameObject);
		}
		
		group.flag = (GameObject)Instantiate(UIPlayerGroup.instance.flagPrefab);
		group.flag.transform.SetParent(UIPlayerGroup.instance.uiFlags.transform, false);
		group.flagPos = new Vector2(msg.x, msg.y);

	}

	static void OnClientJoinPlayerGroup(NetworkMessage netMsg) {

		JoinPlayerGroupMessage msg = netMsg.ReadMessage<JoinPlayerGroupMessage>();

		// The wording depends on whether the local player is the one concerned; a refused local
		// player also loses the group chat channel.
		if (Player.current.netId == msg.player){
			if (msg.accepted == 1){
				UITchat.instance.groupChannel.SetActive(true);
				UITchat.instance.AddTchatMessage("Vous rejoignez le groupe.", "events", "");
			} else if (msg.accepted == 0){
				UITchat.instance.groupChannel.SetActive(false);
				UITchat.instance.AddTchatMessage("Vous avez été refusé par le groupe.", "events", "");
			} else if (msg.accepted == -1){
				UITchat.instance.AddTchatMessage("Vous avez demandé à rejoindre le groupe.", "events", "");
			}
		} else {
			Player playerSend = ClientScene.FindLocalObject(msg.player).GetComponent<Player>();
			if (msg.accepted == 1){
				UITchat.instance.groupChannel.SetActive(true);
				UITchat.instance.AddTchatMessage(playerSend.title + " rejoint le groupe.", "events", "");
			} else if (msg.accepted == 0){
				UITchat.instance.AddTchatMessage(playerSend.title + " a été refusé par le groupe.", "events", "");
			} else if (msg.accepted == -1){
				UITchat.instance.AddTchatMessage(playerSend.title + " a demandé à rejoindre le groupe.", "events", "");
			}
		}
		
	}
	
	static void OnClientLeavePlayerGroup(NetworkMessage netMsg) {
		LeavePlayerGroupMessage msg = netMsg.ReadMessage<LeavePlayerGroupMessage>();
		Hashtable arrows = ClientScene.FindLocalObject(msg.groupId).GetComponent<PlayerGroup>().arrows;

		// The leaver's arrow is destroyed and its entry cleared; an entry that was never created
		// reads back as null and is skipped.
		RectTransform arrowObj = (RectTransform)arrows[msg.player.Value];
		if (arrowObj) {
			Destroy(arrowObj.gameObject);
		}
		arrows[msg.player.Value] = null;
		Debug.Log("group leaving player " + msg.player.Value);

		if (Player.current.netId == msg.player){
			UITchat.instance.groupChannel.SetActive(false);
			UITchat.instance.AddTchatMessage("Vous quittez le groupe.", "events", "");
		} else {
			Player playerLeave = ClientScene.FindLocalObject(msg.player).GetComponent<Player>();
			UITchat.instance.AddTchatMessage(playerLeave.title + " quitte le groupe.", "events", "");
		}
	}
    
    /// <summary>
    /// Server side: returns the first object tagged PlayerGroup that has a member whose cid
    /// matches, or null when none does.
    /// </summary>
    public static PlayerGroup FindPlayerGroup(uint cid) {
        
		GameObject[] groups = GameObject.FindGameObjectsWithTag("PlayerGroup");
		
		foreach (GameObject groupObj in groups){
            
            PlayerGroup group = groupObj.GetComponent<PlayerGroup>();

			foreach (PlayerGroupStruct ps in group.players){
				Player player = NetworkServer.FindLocalObject(ps.player).GetComponent<Player>();
				if (player.cid == cid) {
					return group;
				}
			}
		}
        return null;

    }

}
