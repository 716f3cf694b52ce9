/*
 * An action that, when run on a client, opens the craft window with its title and button text for
 * the local player only, and closes it when cancelled.
 */
using UnityEngine;
using UnityEngine.Networking;

public class CraftAction : NetworkAction {
	
	public string title;
	public string btnText;
	
	public override void OnClientAction(NetworkInstanceId player) {

		base.OnClientAction(player);

		Player playerObj = ClientScene.FindLocalObject(player).GetComponent<Player>();
		
		if (playerObj && playerObj.isLocalPlayer) {
			UIGame.instance.SetActiveCraft(title, btnText);
		}
	}
	
	public override void OnCancelled() {
		UIGame.instance.CloseCraft();
	}

}
