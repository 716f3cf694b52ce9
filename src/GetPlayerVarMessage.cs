/*
 * Network message that pairs a player's network id with two strings, a variable name and its
 * value.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public class GetPlayerVarMessage: MessageBase {
	public NetworkInstanceId player;
	public string var;
	public string value;

	public override void Serialize(NetworkWriter writer) {
		writer.Write(player);
		writer.Write(var);
		writer.Write(value);
	}

	/// <summary>
	/// Reads fields in the same order Serialize writes them, or every later field shifts.
	/// </summary>
	public override void Deserialize(NetworkReader reader) {
		player = reader.ReadNetworkId();
		var = reader.ReadString();
		value = reader.ReadString();
	}
}
