using UnityEngine.Networking;

/// <summary>
/// Items put into a building's stock (2200), or the building's whole stock (2203).
/// From the client: the building, and for 2200 the items and quantities to put in (prices -1: keep the price
/// the stock has). From the server: what the stock received, or holds, with each item's sale price in Cornes.
/// The arrays are parallel, one entry per item.
/// </summary>
public class AddItemsToBuildingMessage : MessageBase
{
    public NetworkInstanceId building;
    public string[] items;
    public int[] qties;
    public int[] prices;

    public AddItemsToBuildingMessage() {}
}
