/*
 * Carries one player's appearance strings and a visibility flag over the network; Serialize writes
 * the id, four strings and flag, and Deserialize reads them back.
 */
using UnityEngine;
using UnityEngine.Networking;

public class SetPlayerAppearanceMessage : MessageBase
{
    public NetworkInstanceId player;
    public string genre;
    public string skinColor;
    public string hair;
    public string hairColor;

	public bool visibility;

	public override void Serialize(NetworkWriter writer)
	{
		writer.Write(this.player);
		writer.Write(this.genre);
		writer.Write(this.skinColor);
		writer.Write(this.hair);
		writer.Write(this.hairColor);
		writer.Write(this.visibility);
	}

    /// <summary>
    /// Reads must follow Serialize's exact order; reordering either side shifts every later field.
    /// </summary>
    public override void Deserialize(NetworkReader reader)
    {
        this.player = reader.ReadNetworkId();
        this.genre = reader.ReadString();
        this.skinColor = reader.ReadString();
        this.hair = reader.ReadString();
        this.hairColor = reader.ReadString();
        this.visibility = reader.ReadBoolean();
    }
}
