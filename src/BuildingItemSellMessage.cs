using UnityEngine.Networking;

/// <summary>
/// The price a building owner sets for an item of the building's stock.
/// </summary>
public class BuildingItemSellMessage : MessageBase
{
    public NetworkInstanceId building;
    public string item;
    public int sellPrice;
}
