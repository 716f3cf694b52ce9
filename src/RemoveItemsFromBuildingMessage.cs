using UnityEngine.Networking;

/// <summary>
/// Items taken back from a building's stock by its owner (2201): from the client, what to take; from the
/// server, what was taken. The arrays are parallel, one entry per item.
/// </summary>
public class RemoveItemsFromBuildingMessage : MessageBase
{
    public NetworkInstanceId building;
    public string[] items;
    public int[] qties;

    public RemoveItemsFromBuildingMessage() {}
}
