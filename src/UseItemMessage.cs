/*
 * Identifies an item use by the user's network id, the item title and its inventory offset. The
 * offset travels as a packed unsigned int and is cast back to int on reading.
 */
using UnityEngine;
using UnityEngine.Networking;

public class UseItemMessage : MessageBase
{
    public NetworkInstanceId user;
    public string item;
    public int offset;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(user);
        writer.Write(item);
        writer.WritePackedUInt32((uint)offset);
    }

    public override void Deserialize(NetworkReader reader)
    {
        user = reader.ReadNetworkId();
        item = reader.ReadString();
        offset = (int)reader.ReadPackedUInt32();
    }
}
