using UnityEngine.Networking;

/// <summary>
/// A player asking to craft a recipe (the name of the recipe's product).
/// </summary>
public class PlayerCraftMessage : MessageBase
{
    public NetworkInstanceId player;
    public string recipe;
}
