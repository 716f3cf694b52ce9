/*
 * Reports damage dealt by one networked object to another, with its amount and whether it was
 * critical. The fields are read back in the order they are written.
 */
using UnityEngine;
using UnityEngine.Networking;

public class DamagesMessage : MessageBase
{
    public NetworkInstanceId player;
    public NetworkInstanceId target;
    public float damages;
    public bool critical;

    public DamagesMessage() { }
    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(player);
        writer.Write(target);
        writer.Write(damages);
        writer.Write(critical);
    }
    public override void Deserialize(NetworkReader reader)
    {
        player = reader.ReadNetworkId();
        target = reader.ReadNetworkId();
        damages = reader.ReadSingle();
        critical = reader.ReadBoolean();
    }
}
