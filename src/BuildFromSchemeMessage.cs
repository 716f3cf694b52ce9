using UnityEngine.Networking;

/// <summary>
/// A player asking to build the building of a scheme item at a position, and the server's answer
/// in res: 0 = asked, -1 = the player already owns this building, 1 = built.
/// </summary>
public class BuildFromSchemeMessage : MessageBase
{
    public NetworkInstanceId player;
    public string scheme;
    public float x;
    public float y;
    public int res;
}
