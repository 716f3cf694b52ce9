/*
 * Carries a repair request from client to server and each step's result back, with res true while
 * the repair continues.
 */
using UnityEngine.Networking;

public class RepairBuildingMessage : MessageBase
{
    public NetworkInstanceId building;
    public NetworkInstanceId player;
    public bool res = false;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(building);
        writer.Write(player);
        writer.Write(res);
    }

    public override void Deserialize(NetworkReader reader)
    {
        building = reader.ReadNetworkId();
        player = reader.ReadNetworkId();
        res = reader.ReadBoolean();
    }
}
