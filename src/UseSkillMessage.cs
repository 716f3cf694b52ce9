using UnityEngine.Networking;

/// <summary>
/// A skill used by an entity on a target: sent by a client to use it, sent back by the server to
/// the players who see it so their client plays its effect.
/// </summary>
public class UseSkillMessage : MessageBase
{
    public NetworkInstanceId user;
    public NetworkInstanceId target;
    public string title;
}
